/*
 * Applies a window opacity through the layered extended style plus a per-window alpha, using the
 * injected operations for every native step. A fully opaque value removes the style, while any
 * other value adds it when it is missing and then sets the alpha. AppliedAlpha remembers the alpha
 * last known to be in effect, so a repeated call with the same value makes no alpha call. Each
 * style write is checked by reading the style back, not by its reported error.
 */
using System;

namespace FloatingBrowser.Windows.Browser
{
    internal sealed class LayeredWindowOpacityController
    {
        private readonly long _layeredBit;
        private readonly ILayeredWindowOps _ops;

        internal bool IsLayeredActive => AppliedAlpha != null;
        internal byte? AppliedAlpha { get; private set; }

        internal LayeredWindowOpacityController(long layeredBit, ILayeredWindowOps ops)
        {
            _layeredBit = layeredBit;
            _ops = ops;
        }

        /// <summary>
        /// A zero handle returns true and does nothing. On failure the method returns false with a
        /// reason and the error from the step that failed, and forceReapply bypasses the
        /// unchanged-alpha shortcut.
        /// </summary>
        internal bool Apply(IntPtr handle, double opacity, out string failureReason, out int win32Error, bool forceReapply = false)
        {
            failureReason = null;
            win32Error = 0;
            if (handle == IntPtr.Zero) return true;

            var alpha = WindowOpacityPolicy.ToAlphaByte(opacity);
            var wantsLayered = WindowOpacityPolicy.RequiresLayeredStyle(alpha);
            var current = _ops.GetExStyle(handle);
            var hasBit = (current & _layeredBit) != 0;

            // Example: opacity 1.0 gives alpha 255 and needs no layered style, while 0.99 rounds
            // to 252 and stays layered.
            if (!wantsLayered)
            {
                if (hasBit)
                {
                    // 恢复 Alpha = 255、清除 WS_EX_LAYERED，避免长期不透明窗口保留分层样式。
                    if (_ops.SetAlpha(handle, WindowOpacityPolicy.OpaqueAlpha, out _))
                    {
                        // Setting 255 before the clear means that if the clear fails below,
                        // AppliedAlpha still matches the alpha left on the window that is still
                        // layered.
                        AppliedAlpha = WindowOpacityPolicy.OpaqueAlpha;
                    }
                    _ops.SetExStyle(handle, current & ~_layeredBit, out var clearError);
                    var updated = _ops.GetExStyle(handle);
                    if ((updated & _layeredBit) != 0)
                    {
                        win32Error = clearError;
                        failureReason = "清除窗口 WS_EX_LAYERED 样式失败";
                        return false;
                    }
                    _ops.RefreshFrame(handle);
                    AppliedAlpha = null;
                }
                else
                {
                    AppliedAlpha = null;
                }
                return true;
            }

            // The shortcut needs both the cached alpha and the style, and hasBit is read fresh on
            // each call, so a style removed elsewhere forces a full reapply.
            if (!forceReapply && hasBit && AppliedAlpha == alpha)
            {
                return true;
            }

            var stylePreviouslyAbsent = false;
            if (!hasBit)
            {
                _ops.SetExStyle(handle, current | _layeredBit, out var styleError);
                var updated = _ops.GetExStyle(handle);
                if ((updated & _layeredBit) == 0)
                {
                    win32Error = styleError;
                    failureReason = "设置窗口 WS_EX_LAYERED 样式失败";
                    return false;
                }
                stylePreviouslyAbsent = true;
            }

            if (!_ops.SetAlpha(handle, alpha, out var alphaError))
            {
                win32Error = alphaError;
                if (stylePreviouslyAbsent)
                {
                    // 仅当此次调用新增的分层样式导致透明度失败才回滚；否则保持原状。
                    var styleNow = _ops.GetExStyle(handle);
                    _ops.SetExStyle(handle, styleNow & ~_layeredBit, out _);
                    // If the style cannot be removed, the window is forced to alpha 255 so it
                    // stays layered but shows fully opaque.
                    if ((_ops.GetExStyle(handle) & _layeredBit) != 0)
                    {
                        if (_ops.SetAlpha(handle, WindowOpacityPolicy.OpaqueAlpha, out _))
                        {
                            AppliedAlpha = WindowOpacityPolicy.OpaqueAlpha;
                        }
                        failureReason = "设置窗口透明度 SetLayeredWindowAttributes 失败且回滚 WS_EX_LAYERED 失败";
                        return false;
                    }
                    _ops.RefreshFrame(handle);
                    AppliedAlpha = null;
                }
                failureReason = "设置窗口透明度 SetLayeredWindowAttributes 失败";
                return false;
            }
            AppliedAlpha = alpha;
            return true;
        }
    }
}
