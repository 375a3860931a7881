/*
 * Holds the flags behind hover-based auto hide and restore, and most changes bump Revision so a
 * caller holding an earlier revision can tell that state moved on. A window drag or resize turns
 * auto hide off until the interaction ends and the pointer is seen inside again. Restore needs
 * restore enabled, a hide marked as automatic, and the pointer inside.
 */
namespace FloatingBrowser.Windows.Browser
{
    internal sealed class HoverVisibilityState
    {
        private bool _hiddenAutomatically;

        internal bool AutoRestoreEnabled { get; private set; }
        internal long Revision { get; private set; }
        internal bool HiddenAutomatically => _hiddenAutomatically;
        internal bool WindowInteractionActive { get; private set; }
        internal bool WaitingForPointerReentry { get; private set; }
        internal bool CanAutoHide => !WindowInteractionActive && !WaitingForPointerReentry;

        internal void SetAutoRestoreEnabled(bool value)
        {
            AutoRestoreEnabled = value;
            Revision++;
        }

        /// <summary>
        /// The reentry wait is also set here, so auto hide stays off after EndWindowInteraction
        /// until ObservePointer reports the pointer inside.
        /// </summary>
        internal void BeginWindowInteraction()
        {
            Revision++;
            WindowInteractionActive = true;
            WaitingForPointerReentry = true;
        }

        internal void EndWindowInteraction()
        {
            Revision++;
            WindowInteractionActive = false;
        }

        internal void ObservePointer(bool inside)
        {
            if (!WindowInteractionActive && inside) WaitingForPointerReentry = false;
        }

        internal void InvalidatePendingHide() => Revision++;

        internal void CancelAutomaticRestore()
        {
            Revision++;
            _hiddenAutomatically = false;
        }

        internal void MarkAutomaticHide() => _hiddenAutomatically = true;
        internal bool ShouldRestore(bool inside) => AutoRestoreEnabled && _hiddenAutomatically && inside;
    }
}
