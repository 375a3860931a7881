/*
 * xUnit tests fix the behaviour of the small state types behind the floating browser windows: the
 * queue of opens waiting for a decision, visibility and reveal tokens, hover auto-hide and restore
 * rules, the toolbar hit test, media pause and resume revisions, the composition frame wait, and
 * the embedded document page. Each test builds a fresh object, walks it through a sequence of
 * calls and asserts after the steps that matter.
 */
using FloatingBrowser.Windows.Browser;
using Xunit;

namespace FloatingBrowser.Windows.Tests;

public class PendingWindowOpensTests
{
    [Fact]
    public async Task QueuesUpToTheLimitUntilTheDecisionThenRunsInOrderAndAtOnce()
    {
        // With a limit of 2, the third open made before the decision is dropped, so only 1 and 2
        // ever run.
        var opens = new PendingWindowOpens(2);
        var ran = new List<int>();
        var decision = new TaskCompletionSource<bool>();
        opens.OpenWhenReady(() => ran.Add(1));
        opens.OpenWhenReady(() => ran.Add(2));
        opens.OpenWhenReady(() => ran.Add(3));
        Assert.Empty(ran);

        // The wait starts before the decision completes, so the queued opens run on its
        // completion, not on WaitAsync itself.
        var waiting = opens.WaitAsync(decision.Task);
        decision.SetResult(true);
        await waiting;
        Assert.Equal(new[] { 1, 2 }, ran);

        // Once the decision has passed, OpenWhenReady runs the action at once, with nothing left
        // to wait for.
        opens.OpenWhenReady(() => ran.Add(4));
        Assert.Equal(new[] { 1, 2, 4 }, ran);
    }

    [Fact]
    public async Task CancelDropsTheQueueAndStopIgnoresLaterOpens()
    {
        var opens = new PendingWindowOpens(5);
        var ran = 0;
        opens.OpenWhenReady(() => ran++);
        // Cancel empties the queue, so even an already completed decision then runs nothing.
        opens.Cancel();
        await opens.WaitAsync(Task.CompletedTask);
        Assert.Equal(0, ran);

        // After Stop, new opens are neither run nor queued, and Stopped reports true.
        opens.Stop();
        opens.OpenWhenReady(() => ran++);
        Assert.Equal(0, ran);
        Assert.True(opens.Stopped);
    }

    [Fact]
    public async Task AFaultedDecisionKeepsOpensQueued()
    {
        var opens = new PendingWindowOpens(5);
        var ran = 0;
        // The decision's own exception type comes back out of WaitAsync, and the queue stays
        // closed, so the next open does not run.
        await Assert.ThrowsAsync<InvalidOperationException>(() => opens.WaitAsync(Task.FromException(new InvalidOperationException())));
        opens.OpenWhenReady(() => ran++);
        Assert.Equal(0, ran);
    }
}

public class DocumentVisibilityStateTests
{
    [Fact]
    public void AcceptsOnlyTheNewestRequestWithItsState()
    {
        var state = new DocumentVisibilityState();
        // Each Request returns a new id. Only the newest id, reported together with the state it
        // asked for, is accepted, and acceptance clears PendingRequest.
        var first = state.Request(false);
        var second = state.Request(true);
        Assert.False(state.AcceptLayout(true, first));
        Assert.False(state.AcceptLayout(false, second));
        Assert.True(state.AcceptLayout(true, second));
        Assert.Null(state.PendingRequest);
    }

    [Fact]
    public void WithNothingPendingOnlyUnacknowledgedReportsPass()
    {
        var state = new DocumentVisibilityState();
        // A fresh state has RequestedOpen set. With no request pending, a report carrying an id is
        // refused, while one without an id passes and clears RequestedOpen.
        Assert.False(state.AcceptLayout(false, 7));
        Assert.True(state.RequestedOpen);
        Assert.True(state.AcceptLayout(false, null));
        Assert.False(state.RequestedOpen);
    }
}

public class HoverVisibilityStateTests
{
    [Fact]
    public void WindowInteractionBlocksAutoHideUntilThePointerReentersAfterIt()
    {
        var state = new HoverVisibilityState();
        Assert.True(state.CanAutoHide);
        var before = state.Revision;
        // Beginning an interaction raises Revision. During the interaction and after it, a pointer
        // that is already inside does not unlock auto-hide; the pointer has to leave and enter
        // again.
        state.BeginWindowInteraction();
        Assert.True(state.Revision > before);
        state.ObservePointer(true);
        Assert.False(state.CanAutoHide);
        state.EndWindowInteraction();
        Assert.False(state.CanAutoHide);
        state.ObservePointer(false);
        Assert.False(state.CanAutoHide);
        state.ObservePointer(true);
        Assert.True(state.CanAutoHide);
    }

    [Fact]
    public void RestoresOnlyAnAutomaticHideWithRestoreOnAndThePointerInside()
    {
        var state = new HoverVisibilityState();
        // A restore needs all three: an automatic hide, restore enabled and the pointer inside.
        // CancelAutomaticRestore withdraws the pending one.
        state.MarkAutomaticHide();
        Assert.False(state.ShouldRestore(true));
        state.SetAutoRestoreEnabled(true);
        Assert.False(state.ShouldRestore(false));
        Assert.True(state.ShouldRestore(true));
        state.CancelAutomaticRestore();
        Assert.False(state.ShouldRestore(true));
    }
}

public class ToolbarHoverPolicyTests
{
    [Fact]
    public void ContainsIsHalfOpen()
    {
        // Read as (x, y, width, height): x must lie in [0, width) and y in [0, CollapsedHeight),
        // so 100, CollapsedHeight and -1 all fall outside.
        Assert.True(ToolbarHoverPolicy.Contains(0, 0, 100, ToolbarHoverPolicy.CollapsedHeight));
        Assert.False(ToolbarHoverPolicy.Contains(100, 10, 100, ToolbarHoverPolicy.CollapsedHeight));
        Assert.False(ToolbarHoverPolicy.Contains(10, ToolbarHoverPolicy.CollapsedHeight, 100, ToolbarHoverPolicy.CollapsedHeight));
        Assert.False(ToolbarHoverPolicy.Contains(-1, 10, 100, ToolbarHoverPolicy.CollapsedHeight));
    }
}

public class MediaPlaybackStateTests
{
    [Fact]
    public void APauseScheduledOnHideSurvivesRepeatedHidesButNotAShowOrNavigation()
    {
        var state = new MediaPlaybackState();
        // A repeated Hide keeps the same revision, Navigate invalidates it, and Show on a state
        // that was never hidden returns -1.
        var hidden = state.Hide();
        Assert.Equal(hidden, state.Hide());
        Assert.True(state.CanPause(hidden));
        state.Navigate();
        Assert.False(state.CanPause(hidden));
        Assert.Equal(-1, new MediaPlaybackState().Show());
    }

    [Fact]
    public void ResumeNeedsTheSettingVisibilityPermissionAndAnOpenWindow()
    {
        var state = new MediaPlaybackState();
        state.Hide();
        var shown = state.Show();
        // Presenting needs no setting. Enabling resume after the hide is not enough: only a hide
        // made while enabled makes the following Show resumable, and either false flag blocks it.
        Assert.True(state.CanPresent(shown, true, true));
        Assert.False(state.CanResume(shown, true, true));
        state.SetEnabled(true);
        Assert.False(state.CanResume(shown, true, true));
        state.Hide();
        shown = state.Show();
        Assert.True(state.CanResume(shown, true, true));
        Assert.False(state.CanResume(shown, false, true));
        Assert.False(state.CanResume(shown, true, false));
        state.Close();
        Assert.False(state.CanPresent(state.Revision, true, true));
    }
}

public class WindowRevealStateTests
{
    [Fact]
    public void OnlyTheLatestPendingRevealCompletesOnce()
    {
        var state = new WindowRevealState();
        // Each Begin supersedes the previous token. Only the latest completes, only once, and
        // Cancel voids a pending one.
        var first = state.Begin();
        var second = state.Begin();
        Assert.False(state.TryComplete(first));
        Assert.True(state.TryComplete(second));
        Assert.False(state.TryComplete(second));
        var third = state.Begin();
        state.Cancel();
        Assert.False(state.TryComplete(third));
    }
}

public class CompositionFrameWaitTests
{
    [Fact]
    public async Task ReportsAFlushThatFinishesInTime()
    {
        var flushed = 0;
        var wait = new CompositionFrameWait(() => flushed++);
        Assert.True(await wait.WaitAsync(TimeSpan.FromSeconds(5)));
        Assert.Equal(1, flushed);
    }

    [Fact]
    public async Task TimesOutOnASlowFlushAndHoldsTheSlotUntilItEnds()
    {
        using var release = new ManualResetEventSlim();
        var calls = 0;
        // While the first flush still blocks, a second wait times out without calling the flush
        // again (calls stays 1). After the release, the next wait runs a new flush and reports
        // success.
        var wait = new CompositionFrameWait(() => { Interlocked.Increment(ref calls); release.Wait(); });
        Assert.False(await wait.WaitAsync(TimeSpan.FromMilliseconds(100)));
        Assert.False(await wait.WaitAsync(TimeSpan.FromMilliseconds(100)));
        Assert.Equal(1, calls);
        release.Set();
        Assert.True(await wait.WaitAsync(TimeSpan.FromSeconds(5)));
        Assert.Equal(2, calls);
    }
}

public class DocumentShellResourceTests
{
    [Fact]
    public void TheFourFilesDocumentSurfaceServesAreEmbeddedAndThePageDefinesItsNativeApi()
    {
        var assembly = typeof(DocumentVisibilityState).Assembly;
        // Every file is looked up under the "DocumentShell." resource prefix. The page must
        // contain each of the listed script and markup markers.
        foreach (var name in new[] { "index.html", "word-shell.css", "word-ribbon-icons.svg", "word-font-group.png" })
            Assert.NotNull(assembly.GetManifestResourceStream("DocumentShell." + name));
        using var reader = new StreamReader(assembly.GetManifestResourceStream("DocumentShell.index.html")!);
        var page = reader.ReadToEnd();
        foreach (var part in new[] { "window.floatingDocumentNative", "setWebOpen(open, x, y, visibilityAck)", "id=\"shortcut-label\"", "__floatingDocumentShortcut", "kind: 'layout'", "kind: 'browserAction'" })
            Assert.Contains(part, page);
    }
}
