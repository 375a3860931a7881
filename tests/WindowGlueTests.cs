/*
 * Tests the window helpers. The shortcut parser turns text or key events into Win32 hot-key
 * modifier flags and virtual-key codes. The layered-window controller is driven through a fake
 * ILayeredWindowOps that records each call in order. The opacity policy clamps values and maps
 * them to alpha bytes, and the geometry policy picks a display.
 */
using System.Windows.Input;
using FloatingBrowser.Windows.Browser;
using FloatingBrowser.Windows.Data;
using FloatingBrowser.Windows.Hotkeys;
using Xunit;

namespace FloatingBrowser.Windows.Tests;

public class ShortcutParserTests
{
    [Fact]
    public void ParsesModifiersAndKeysIntoHotKeyFlagsAndCanonicalText()
    {
        // Case and spaces are ignored. The flags use the RegisterHotKey values MOD_ALT 0x1 and
        // MOD_CONTROL 0x2, so Ctrl+Alt is 0x3, and 'H' is virtual key 0x48.
        var boss = ShortcutParser.Parse(" ctrl + alt + h ");
        Assert.Equal("Ctrl+Alt+H", boss.Display);
        Assert.Equal(0x3u, boss.Modifiers);
        Assert.Equal(0x48u, boss.VirtualKey);

        var next = ShortcutParser.Parse("Win+Shift+Right");
        // The display text is reordered to Ctrl, Alt, Shift, Win, then the key. Shift 0x4 with Win
        // 0x8 gives 0xC, and VK_RIGHT is 0x27.
        Assert.Equal("Shift+Win+Right", next.Display);
        Assert.Equal(0xCu, next.Modifiers);
        Assert.Equal(0x27u, next.VirtualKey);

        // "Control" is taken as Ctrl, and the digit 7 maps to its character code 0x37. F12 is 0x7B
        // and NumPad5 is 0x65.
        Assert.Equal(0x37u, ShortcutParser.Parse("Control+7").VirtualKey);
        Assert.Equal(0x7Bu, ShortcutParser.Parse("Alt+F12").VirtualKey);
        Assert.Equal(0x65u, ShortcutParser.Parse("Alt+NumPad5").VirtualKey);
    }

    [Theory]
    [InlineData("")]
    [InlineData("H")]
    [InlineData("Ctrl+Alt")]
    [InlineData("Ctrl+H+J")]
    [InlineData("Ctrl+Nope")]
    [InlineData("Ctrl+65")]
    [InlineData("Ctrl+Escape")]
    public void RejectsTextItCannotRegister(string text) => Assert.Throws<FormatException>(() => ShortcutParser.Parse(text));

    [Fact]
    public void KeyEventsGiveTextThatParsesBackAndLoneOrBareKeysAreRejected()
    {
        // Key.D3 becomes "3", and the text it produces parses back to the same display form.
        var text = ShortcutParser.FromKeyEvent(Key.D3, ModifierKeys.Control | ModifierKeys.Shift);
        Assert.Equal("Ctrl+Shift+3", text);
        Assert.Equal(text, ShortcutParser.Parse(text).Display);
        Assert.Equal("Alt+Left", ShortcutParser.Parse(ShortcutParser.FromKeyEvent(Key.Left, ModifierKeys.Alt)).Display);

        // A modifier key pressed alone, a key with no modifier, and Escape even with a modifier
        // are all rejected.
        Assert.Throws<FormatException>(() => ShortcutParser.FromKeyEvent(Key.LeftCtrl, ModifierKeys.Control));
        Assert.Throws<FormatException>(() => ShortcutParser.FromKeyEvent(Key.H, ModifierKeys.None));
        Assert.Throws<FormatException>(() => ShortcutParser.FromKeyEvent(Key.Escape, ModifierKeys.Alt));
    }
}

public class LayeredWindowOpacityControllerTests
{
    /// <summary>
    /// This is the WS_EX_LAYERED extended style bit.
    /// </summary>
    private const long Layered = 0x80000;
    private static readonly IntPtr Window = new(42);

    /// <summary>
    /// A fake window. SetExStyle fails with error 5 when StyleRefused blocks adding the layered
    /// bit, or when StyleSticks blocks a style without it. SetAlpha fails with error 8 for any
    /// alpha listed in FailingAlpha.
    /// </summary>
    private sealed class TestOps : ILayeredWindowOps
    {
        internal long Style;
        internal bool StyleSticks, StyleRefused;
        internal readonly HashSet<byte> FailingAlpha = [];
        internal readonly List<string> Calls = [];

        public long GetExStyle(IntPtr handle) => Style;

        public void SetExStyle(IntPtr handle, long style, out int win32Error)
        {
            Calls.Add("style");
            // The error is set first and only cleared once the style is actually stored.
            win32Error = 5;
            var adding = (style & Layered) != 0;
            // Which flag blocks the change depends on whether the new style sets or clears the
            // layered bit.
            if (adding ? StyleRefused : StyleSticks) return;
            Style = style;
            win32Error = 0;
        }

        public bool SetAlpha(IntPtr handle, byte alpha, out int win32Error)
        {
            Calls.Add("alpha " + alpha);
            win32Error = FailingAlpha.Contains(alpha) ? 8 : 0;
            return win32Error == 0;
        }

        public void RefreshFrame(IntPtr handle) => Calls.Add("refresh");
    }

    [Fact]
    public void TranslucentAddsTheStyleOnceSkipsAnUnchangedAlphaAndOpaqueClearsIt()
    {
        var ops = new TestOps { Style = 0x10 };
        var controller = new LayeredWindowOpacityController(Layered, ops);

        // A zero handle counts as success and touches nothing.
        Assert.True(controller.Apply(IntPtr.Zero, 0.5, out _, out _));
        Assert.Empty(ops.Calls);

        // 0.5 becomes alpha 128, and the existing 0x10 bit is kept when the layered bit is ORed
        // in.
        Assert.True(controller.Apply(Window, 0.5, out _, out _));
        Assert.Equal(0x10 | Layered, ops.Style);
        Assert.Equal((byte)128, controller.AppliedAlpha);
        Assert.True(controller.Apply(Window, 0.5, out _, out _));
        // The second identical Apply made no calls, because the alpha already applied is
        // remembered.
        Assert.Equal(new[] { "style", "alpha 128" }, ops.Calls);
        // forceReapply sends the alpha again without touching the style, which is already layered.
        Assert.True(controller.Apply(Window, 0.5, out _, out _, forceReapply: true));
        Assert.Equal("alpha 128", ops.Calls.Last());

        ops.Calls.Clear();
        Assert.True(controller.Apply(Window, 1.0, out _, out _));
        // Going opaque sets alpha 255 first, then clears the style, then refreshes the frame.
        Assert.Equal(new[] { "alpha 255", "style", "refresh" }, ops.Calls);
        Assert.Equal(0x10, ops.Style);
        Assert.False(controller.IsLayeredActive);
    }

    [Fact]
    public void AStyleThatWillNotChangeIsReportedWithItsError()
    {
        var refused = new TestOps { StyleRefused = true };
        // When the style cannot be added, the call fails with error 5 and no alpha is sent.
        Assert.False(new LayeredWindowOpacityController(Layered, refused).Apply(Window, 0.5, out var reason, out var error));
        Assert.Contains("设置", reason);
        Assert.Equal(5, error);
        Assert.DoesNotContain("alpha 128", refused.Calls);

        // The window is already layered and the style cannot be cleared. The 255 alpha was sent
        // before that failure, so it is still recorded as applied.
        var sticky = new TestOps { Style = Layered, StyleSticks = true };
        var controller = new LayeredWindowOpacityController(Layered, sticky);
        Assert.False(controller.Apply(Window, 1.0, out reason, out error));
        Assert.Contains("清除", reason);
        Assert.Equal(5, error);
        Assert.Equal((byte)255, controller.AppliedAlpha);
    }

    [Fact]
    public void AFailedAlphaRollsBackOnlyTheStyleThisCallAdded()
    {
        // This call adds the style and then the alpha fails, so the style is removed again, the
        // frame is refreshed, and no alpha is recorded.
        var added = new TestOps();
        added.FailingAlpha.Add(128);
        var controller = new LayeredWindowOpacityController(Layered, added);
        Assert.False(controller.Apply(Window, 0.5, out var reason, out var error));
        Assert.Equal(8, error);
        Assert.Equal("设置窗口透明度 SetLayeredWindowAttributes 失败", reason);
        Assert.Equal(0, added.Style);
        Assert.Equal("refresh", added.Calls.Last());
        Assert.Null(controller.AppliedAlpha);

        // A style that was already there before the call is left alone when the alpha fails.
        var kept = new TestOps { Style = Layered };
        kept.FailingAlpha.Add(128);
        Assert.False(new LayeredWindowOpacityController(Layered, kept).Apply(Window, 0.5, out _, out _));
        Assert.Equal(Layered, kept.Style);
        Assert.DoesNotContain("style", kept.Calls);

        // Here the rollback itself is blocked. As a fallback the controller sends alpha 255, and
        // 255 is recorded as applied.
        var stuck = new TestOps { StyleSticks = true };
        stuck.FailingAlpha.Add(128);
        controller = new LayeredWindowOpacityController(Layered, stuck);
        Assert.False(controller.Apply(Window, 0.5, out reason, out _));
        Assert.Contains("回滚", reason);
        Assert.Equal("alpha 255", stuck.Calls.Last());
        Assert.Equal((byte)255, controller.AppliedAlpha);
    }
}

public class WindowOpacityPolicyTests
{
    [Fact]
    public void ClampsToTheRangeAndDocumentModeIsAlwaysOpaque()
    {
        // Values below 0.1 are raised to 0.1, and NaN or anything above 1 becomes 1.
        Assert.Equal(0.1, WindowOpacityPolicy.Normalize(0.02));
        Assert.Equal(1.0, WindowOpacityPolicy.Normalize(double.NaN));
        Assert.Equal(1.0, WindowOpacityPolicy.Normalize(3));
        // 0 is first clamped to 0.1; 0.1 × 255 = 25.5 rounds to 26, and 0.5 × 255 = 127.5 rounds
        // to 128.
        Assert.Equal((byte)26, WindowOpacityPolicy.ToAlphaByte(0));
        Assert.Equal((byte)128, WindowOpacityPolicy.ToAlphaByte(0.5));
        // Only a full 255 can drop the layered style; 0.99 gives about 252 and still needs it.
        Assert.False(WindowOpacityPolicy.RequiresLayeredStyle(WindowOpacityPolicy.ToAlphaByte(1)));
        Assert.True(WindowOpacityPolicy.RequiresLayeredStyle(WindowOpacityPolicy.ToAlphaByte(0.99)));
        // In window mode a percentage of 85 becomes 0.85, while document mode is opaque whatever
        // percentage is given.
        Assert.Equal(0.85, WindowOpacityPolicy.ResolveWindowOpacity(BrowserWindowMode.Window, 85), 6);
        Assert.Equal(1.0, WindowOpacityPolicy.ResolveWindowOpacity(BrowserWindowMode.Document, 30));
    }
}

public class WindowGeometryPolicyTests
{
    private static WindowBounds Rect(double left, double top, double width, double height, double scale = 1) =>
        new() { Left = left, Top = top, Width = width, Height = height, DpiScaleX = scale, DpiScaleY = scale };

    [Fact]
    public void PicksTheDisplayWithTheLargestScaledOverlapOrNone()
    {
        // Display 0 spans x 0–40 and display 1 spans x 100–300, both 200 high.
        var displays = new[] { Rect(0, 0, 40, 200), Rect(100, 0, 200, 200) };
        // Scaled by 1.5, the window is 150×150. It overlaps display 0 by 40×150 = 6000 and display
        // 1 by 50×150 = 7500, so index 1 wins. Unscaled, it only touches display 0.
        Assert.Equal(1, WindowGeometryPolicy.FindDisplay(Rect(0, 0, 100, 100, 1.5), displays));
        Assert.Equal(0, WindowGeometryPolicy.FindDisplay(Rect(0, 0, 100, 100), displays));
        // A window that overlaps no display gives -1.
        Assert.Equal(-1, WindowGeometryPolicy.FindDisplay(Rect(500, 500, 10, 10), displays));
    }
}
