/*
 * Allows one pending reveal at a time. Begin issues a new revision, and only a completion that
 * carries the latest revision while the reveal is still pending succeeds, so Cancel or a newer
 * Begin invalidates earlier completions.
 */
namespace FloatingBrowser.Windows.Browser
{
    internal sealed class WindowRevealState
    {
        internal long Revision { get; private set; }
        internal bool Pending { get; private set; }

        internal long Begin()
        {
            Pending = true;
            return ++Revision;
        }

        internal void Cancel()
        {
            Revision++;
            Pending = false;
        }

        internal bool TryComplete(long revision)
        {
            if (!Pending || revision != Revision) return false;
            Pending = false;
            return true;
        }
    }
}
