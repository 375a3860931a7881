namespace FloatingBrowser.Windows.Browser;

internal static class WindowGeometryPolicy
{
    /// <summary>
    /// Returns the index of the display with the largest overlap with the window, or -1 when it
    /// touches none; on equal overlap the first display wins.
    /// </summary>
    internal static int FindDisplay(Data.WindowBounds bounds, Data.WindowBounds[] displays)
    {
        var match = -1;
        var area = 0.0;
        for (var index = 0; index < displays.Length; index++)
        {
            var display = displays[index];
            // Window bounds are scaled by their DPI factors into the displays' coordinate space
            // before intersecting; e.g. Left 100 at scale 1.5 compares as 150.
            var left = Math.Max(bounds.Left * bounds.DpiScaleX, display.Left);
            var top = Math.Max(bounds.Top * bounds.DpiScaleY, display.Top);
            var right = Math.Min((bounds.Left + bounds.Width) * bounds.DpiScaleX, display.Left + display.Width);
            var bottom = Math.Min((bounds.Top + bounds.Height) * bounds.DpiScaleY, display.Top + display.Height);
            var overlap = Math.Max(0, right - left) * Math.Max(0, bottom - top);
            if (overlap > area)
            {
                match = index;
                area = overlap;
            }
        }
        return match;
    }
}

/// <summary>
/// Revision is bumped on every change that should invalidate a pending delayed hide or restore; a
/// callback holding an older revision must drop its work.
/// </summary>
internal sealed class HoverVisibilityState
{
    internal long Revision { get; private set; }
    private bool _hiddenAutomatically;
    internal bool HiddenAutomatically => _hiddenAutomatically;
    internal bool WindowInteractionActive { get; private set; }
    internal bool WaitingForPointerReentry { get; private set; }
    internal bool CanAutoHide => !WindowInteractionActive && !WaitingForPointerReentry;

    internal void BeginWindowInteraction()
    {
        Revision++;
        WindowInteractionActive = true;
        // After a move or resize the pointer must re-enter the window before auto-hide is allowed
        // again.
        WaitingForPointerReentry = true;
    }

    internal void EndWindowInteraction()
    {
        Revision++;
        WindowInteractionActive = false;
    }

    internal void ObservePointer(bool inside)
    {
        // Re-entry only counts once the interaction has ended, so pointer positions during a drag
        // never clear the wait.
        if (!WindowInteractionActive && inside) WaitingForPointerReentry = false;
    }
    internal bool AutoRestoreEnabled { get; private set; }
    internal void InvalidatePendingHide() => Revision++;
    internal void SetAutoRestoreEnabled(bool value)
    {
        AutoRestoreEnabled = value;
        Revision++;
    }

    internal void CancelAutomaticRestore()
    {
        Revision++;
        _hiddenAutomatically = false;
    }

    internal void MarkAutomaticHide() => _hiddenAutomatically = true;
    internal bool ShouldRestore(bool inside) => AutoRestoreEnabled && _hiddenAutomatically && inside;
}

internal static class ToolbarHoverPolicy
{
    internal const double CollapsedHeight = 24;

    internal static bool Contains(double x, double y, double width, double height)
        => x >= 0 && x < width && y >= 0 && y < height;
}

/// <summary>
/// Only the most recent Begin can complete; Cancel or a later Begin makes earlier revision tokens
/// fail TryComplete.
/// </summary>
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

/// <summary>
/// Each pause, present or resume callback is gated by the revision captured when it was scheduled,
/// so a later hide, show, navigation or close voids it.
/// </summary>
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

    /// <summary>
    /// Repeated hides keep the same revision, so a pause scheduled by the first hide stays valid.
    /// </summary>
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
        // -1 means the window was not hidden; no live revision can equal it since the counter
        // starts at 0 and only grows.
        if (!Hidden) return -1;
        Hidden = false;
        return ++Revision;
    }

    /// <summary>
    /// A navigation only voids pending callbacks and leaves Hidden unchanged.
    /// </summary>
    internal void Navigate() => Revision++;

    internal void Close()
    {
        Closed = true;
        Revision++;
    }

    internal bool CanPause(long revision) => !Closed && Hidden && Revision == revision;

    internal bool CanPresent(long revision, bool visible, bool allowed) =>
        !Closed && !Hidden && visible && allowed && revision == Revision;

    internal bool CanResume(long revision, bool visible, bool allowed) =>
        ResumeEnabled && CanPresent(revision, visible, allowed);
}
