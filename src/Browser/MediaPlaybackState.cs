/*
 * Tracks whether the page is hidden, closed, or allowed to resume media, and stamps each relevant
 * change with Revision so a pause or resume decided earlier can be checked against the current
 * revision before it runs. Once Close has run, no check passes again.
 */
namespace FloatingBrowser.Windows.Browser
{
    internal sealed class MediaPlaybackState
    {
        internal long Revision { get; private set; }
        internal bool Hidden { get; private set; }
        internal bool ResumeEnabled { get; private set; }
        internal bool Closed { get; private set; }

        internal void SetEnabled(bool enabled)
        {
            if (ResumeEnabled == enabled) return;
            ResumeEnabled = enabled;
            Revision++;
        }

        internal long Hide()
        {
            if (!Hidden)
            {
                Hidden = true;
                Revision++;
            }
            return Revision;
        }

        internal long Show()
        {
            // Returns -1 when the page is already shown, a value Revision never takes because it
            // starts at 0 and only grows, so every later check with it fails.
            if (!Hidden) return -1;
            Hidden = false;
            return ++Revision;
        }

        internal void Navigate() => Revision++;
        internal void Close()
        {
            Closed = true;
            Revision++;
        }

        internal bool CanPause(long revision) => !Closed && Hidden && Revision == revision;
        internal bool CanPresent(long revision, bool visible, bool allowed) => !Closed && !Hidden && visible && allowed && revision == Revision;
        internal bool CanResume(long revision, bool visible, bool allowed) => ResumeEnabled && CanPresent(revision, visible, allowed);
    }
}
