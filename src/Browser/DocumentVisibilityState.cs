/*
 * Numbers each open or close request and accepts a layout report only when it acknowledges the
 * newest request with the requested state, so reports carrying an older id are rejected.
 */
namespace FloatingBrowser.Windows.Browser
{
    internal sealed class DocumentVisibilityState
    {
        private int _requestId;

        internal bool RequestedOpen { get; private set; } = true;
        internal int? PendingRequest { get; private set; }

        internal int Request(bool open)
        {
            RequestedOpen = open;
            PendingRequest = ++_requestId;
            return _requestId;
        }

        /// <summary>
        /// With nothing pending, only reports without an acknowledgement pass, and they then
        /// overwrite RequestedOpen.
        /// </summary>
        internal bool AcceptLayout(bool open, int? acknowledgement)
        {
            if (PendingRequest is int pending)
            {
                if (pending != acknowledgement || open != RequestedOpen) return false;
                PendingRequest = null;
            }
            else if (acknowledgement.HasValue)
            {
                return false;
            }
            RequestedOpen = open;
            return true;
        }
    }
}
