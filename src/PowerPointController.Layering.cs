/*
 * Keeps the slide-show window, backdrop, HUD and pinned preview in their intended topmost stacking
 * order during a show, handing the actual inspection and enforcement to SystemGuard.
 * EnsureShowLayering stores the backdrop and HUD handles and pin bounds in fields that the other
 * methods then read. It enforces the order while showing and only inspects otherwise.
 * GetStageLayerDiag only inspects, and EnsureLayeringIfDrifted enforces only when SystemGuard
 * reports drift. Each path re-resolves the cached show handle when it is zero or no longer a
 * window.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace PptWinAgent
{
    public sealed partial class PowerPointController : IDisposable
    {
        /// <summary>
        /// 放映期间维护 topmost 分层（放映窗 / Backdrop / HUD / pin），未放映时仅返回诊断。
        /// </summary>
        public Dictionary<string, object> EnsureShowLayering(IntPtr backdropHwnd, IntPtr hudHwnd, Rectangle? previewBoundsPx = null)
        {
            // A zero backdrop keeps the previously stored handle, but the HUD handle is
            // overwritten unconditionally, zero included.
            if (backdropHwnd != IntPtr.Zero)
            {
                _backdropHwnd = backdropHwnd;
            }
            _hudHwnd = hudHwnd;
            // Bounds change only while the pin is not topmost, so a pinned preview keeps its
            // recorded position.
            if (previewBoundsPx.HasValue && !_activePinTopmost)
            {
                _activePinBounds = previewBoundsPx.Value;
            }

            if (!_isShowing || _showWindow == null)
            {
                // Inspection uses a zero show handle because no show window is available.
                var idle = SystemGuard.InspectStageZOrder(
                    IntPtr.Zero,
                    _activePinBounds,
                    _activePinTopmost,
                    _backdropHwnd,
                    _hudHwnd);
                idle["showing"] = false;
                return idle;
            }

            if (_activeShowHwnd == IntPtr.Zero || !SystemGuard.IsWindow(_activeShowHwnd))
            {
                _activeShowHwnd = ResolveShowHwnd(_showWindow);
            }

            var diag = SystemGuard.EnforceStageZOrder(
                _activeShowHwnd,
                _activePinBounds,
                _activePinTopmost,
                _backdropHwnd,
                _hudHwnd);
            diag["showing"] = true;
            return diag;
        }

        public Dictionary<string, object> GetStageLayerDiag(IntPtr backdropHwnd, IntPtr hudHwnd)
        {
            // Zero arguments fall back to the stored handles; unlike EnsureShowLayering, nothing
            // passed here is stored.
            var backdrop = backdropHwnd != IntPtr.Zero ? backdropHwnd : _backdropHwnd;
            var hud = hudHwnd != IntPtr.Zero ? hudHwnd : _hudHwnd;

            if (_isShowing)
            {
                if (_activeShowHwnd == IntPtr.Zero || !SystemGuard.IsWindow(_activeShowHwnd))
                {
                    _activeShowHwnd = ResolveShowHwnd(_showWindow);
                }
            }

            var root = SystemGuard.InspectStageZOrder(
                _isShowing ? _activeShowHwnd : IntPtr.Zero,
                _activePinBounds,
                _activePinTopmost,
                backdrop,
                hud);
            root["showing"] = _isShowing;
            return root;
        }

        private static IntPtr ResolveShowHwnd(object showWindow)
        {
            if (showWindow != null)
            {
                try
                {
                    // HWND is read late-bound; any failure in reading or converting it drops to
                    // the window search below.
                    dynamic sw = showWindow;
                    long ptr = Convert.ToInt64(sw.HWND);
                    if (ptr != 0)
                    {
                        // Values in 32-bit range are reinterpreted as unsigned, so -2 becomes
                        // 4294967294 instead of being sign-extended.
                        IntPtr hwnd = ptr < int.MaxValue && ptr >= int.MinValue
                            ? new IntPtr((uint)(int)ptr)
                            : new IntPtr(ptr);
                        if (SystemGuard.IsWindow(hwnd))
                        {
                            return hwnd;
                        }
                    }
                }
                catch
                {
                    // ignore
                }
            }

            // Reached when there is no object, HWND is zero, the handle is not a window, or
            // reading it threw.
            return SystemGuard.FindPowerPointSlideShowWindow();
        }

        /// <summary>
        /// 按需治理：仅在舞台 Z 序偏离预期时重新修正分层。
        /// </summary>
        private void EnsureLayeringIfDrifted()
        {
            if (!_isShowing || _showWindow == null)
            {
                return;
            }

            if (_activeShowHwnd == IntPtr.Zero || !SystemGuard.IsWindow(_activeShowHwnd))
            {
                _activeShowHwnd = ResolveShowHwnd(_showWindow);
            }

            // A zero handle means no show window was found, so both the drift check and the repair
            // are skipped.
            if (_activeShowHwnd != IntPtr.Zero
                && SystemGuard.NeedsStageZOrderRepair(
                    _activeShowHwnd,
                    _activePinBounds,
                    _activePinTopmost,
                    _backdropHwnd,
                    _hudHwnd))
            {
                SystemGuard.EnforceStageZOrder(
                    _activeShowHwnd,
                    _activePinBounds,
                    _activePinTopmost,
                    _backdropHwnd,
                    _hudHwnd);
            }
        }

    }
}
