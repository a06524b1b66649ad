/*
 * Opens a presentation file and starts a slide show on a chosen display, then announces the show
 * as started. It validates the file, refuses encrypted ones and picks the target screen. It then
 * stops any earlier show and either reuses a preloaded presentation for the same path or opens the
 * file fresh. After running the show it resolves the show window handle, enforces the stacking
 * order against the backdrop and HUD handles, and records per-show state before starting the poll
 * timer. The returned dictionary is also emitted as a SHOW_STARTED event.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace PptWinAgent
{
    public sealed partial class PowerPointController : IDisposable
    {
        public Dictionary<string, object> OpenAndShow(string filePath, string displayDeviceName, int startSlide, Rectangle? previewBoundsPx = null, IntPtr backdropHwnd = default(IntPtr), IntPtr hudHwnd = default(IntPtr), object launchId = null)
        {
            ValidateLocalFile(filePath);

            // Checked before PowerPoint touches the file, so a password-protected deck fails with
            // FILE_ENCRYPTED instead of raising a password prompt on the shared display.
            if (IsFileEncryptedFast(filePath))
            {
                throw new AgentCommandException("FILE_ENCRYPTED", "PPT 已设置打开密码，已拦截以防大屏弹出密码框");
            }

            var screen = SystemGuard.FindScreen(displayDeviceName, true);
            if (screen == null)
            {
                throw new AgentCommandException("DISPLAY_NOT_FOUND", "未找到可用显示设备");
            }

            // Preview bounds are used only on a single-monitor machine. With one screen and bounds
            // given, the show is pinned to those bounds and not made topmost. With two screens the
            // preview is ignored and the show fills the target screen as topmost.
            var pinBounds = previewBoundsPx.HasValue && Screen.AllScreens.Length == 1
                ? previewBoundsPx.Value
                : screen.Bounds;
            var pinTopmost = !(previewBoundsPx.HasValue && Screen.AllScreens.Length == 1);

            SystemGuard.UnblockFile(filePath);

            StopShowInternal(null, false, false);

            SystemGuard.SetPowerPointDisplayMonitor(screen.DeviceName);
            EnsureApp();
            // A preload is reused only when its path matches ignoring case. Its reference moves to
            // _currentPres and the preload fields are nulled so the same object is not released
            // later. Any non-matching preload is released before the fresh open.
            if (_preloadedPres != null && _preloadedPath != null && string.Equals(_preloadedPath, filePath, StringComparison.OrdinalIgnoreCase))
            {
                _currentPres = _preloadedPres;
                _preloadedPres = null;
                _preloadedPath = null;
            }
            else
            {
                CloseAndReleasePresentation(ref _preloadedPres);
                _preloadedPath = null;
                _currentPres = OpenPresentationSilent(filePath);
            }

            Dictionary<string, object> layerDiag;
            try
            {
                // A slide count of zero throws FILE_CORRUPT, which the catch below turns into a
                // stopped show.
                _totalSlides = (int)_currentPres.Slides.Count;
                if (_totalSlides <= 0)
                {
                    throw new AgentCommandException("FILE_CORRUPT", "PPT 幻灯片页数为 0");
                }
                _lastVisibleSlideIndex = ComputeLastVisibleSlideIndex(_currentPres, _totalSlides);
                // Clamps the requested start into 1.._totalSlides. For example, 0 becomes 1, and
                // 50 on a 12-slide deck becomes 12.
                var safeStart = Math.Max(1, Math.Min(startSlide, _totalSlides));

                float slideW = (float)_currentPres.PageSetup.SlideWidth;
                float slideH = (float)_currentPres.PageSetup.SlideHeight;
                _lastAspectRatio = ClassifyAspectRatio(slideW, slideH);
                _backdropHwnd = backdropHwnd;
                _hudHwnd = hudHwnd;
                _activePinBounds = pinBounds;
                _activePinTopmost = pinTopmost;

                // The settings COM object is released in finally even if Run throws.
                dynamic settings = _currentPres.SlideShowSettings;
                try
                {
                    settings.ShowType = PpShowTypeSpeaker;
                    settings.ShowPresenterView = MsoFalse;
                    settings.LoopUntilStopped = MsoFalse;
                    settings.RangeType = 1;
                    _showWindow = settings.Run();
                }
                finally
                {
                    ReleaseComQuietly(ref settings);
                }

                _activeShowHwnd = ResolveShowHwnd(_showWindow);

                layerDiag = SystemGuard.EnforceStageZOrder(_activeShowHwnd, pinBounds, pinTopmost, _backdropHwnd, _hudHwnd);

                // After GotoSlide the show handle is re-resolved if it is zero or no longer a
                // window, and the stacking order is enforced again.
                if (safeStart > 1)
                {
                    dynamic view = _showWindow.View;
                    try
                    {
                        view.GotoSlide(safeStart);
                    }
                    finally
                    {
                        ReleaseComQuietly(ref view);
                    }
                    if (_activeShowHwnd == IntPtr.Zero || !SystemGuard.IsWindow(_activeShowHwnd))
                        _activeShowHwnd = ResolveShowHwnd(_showWindow);
                    layerDiag = SystemGuard.EnforceStageZOrder(_activeShowHwnd, pinBounds, pinTopmost, _backdropHwnd, _hudHwnd);
                }
                if (_activeShowHwnd == IntPtr.Zero)
                {
                    JsonCodec.Log("OpenAndShow warning: unable to resolve screenClass HWND for " + filePath);
                }
                else
                {
                    // One retry when the diagnostics report the show below the backdrop. The
                    // retry's result is not rechecked.
                    if (layerDiag.ContainsKey("pptAboveBackdrop") && !Convert.ToBoolean(layerDiag["pptAboveBackdrop"]))
                    {
                        JsonCodec.Log("OpenAndShow warning: pptAboveBackdrop=false after EnforceStageZOrder, retrying...");
                        layerDiag = SystemGuard.EnforceStageZOrder(_activeShowHwnd, pinBounds, pinTopmost, _backdropHwnd, _hudHwnd);
                    }
                }
                // The cursor is moved only in full-screen topmost mode, not in preview mode.
                if (pinTopmost)
                {
                    SystemGuard.MoveCursorToPrimaryCenter();
                }
                _activeFilePath = filePath;
                SetShowingState(true);
                _pptAliveCached = true;
                // Resetting these to -1 makes the next report treat the current slide and click as
                // changed.
                _lastReportedSlide = -1;
                _lastReportedSlideIndex = -1;
                _lastReportedClick = -1;
                _consecutiveBusyTicks = 0;
                _lastBusyEventMs = 0;
                _pollTimer.Start();
            }
            catch
            {
                // Any failure from the slide count through timer start stops the show, so no
                // half-started state remains. The original exception is rethrown.
                StopShowInternal(null, false, false);
                throw;
            }

            var result = new Dictionary<string, object>();
            result["filePath"] = filePath;
            result["totalSlides"] = _totalSlides;
            result["lastVisibleSlideIndex"] = _lastVisibleSlideIndex;
            result["aspectRatio"] = _lastAspectRatio;
            result["displayDeviceName"] = screen.DeviceName;
            result["layerDiag"] = layerDiag;
            // launchId is echoed only when it is non-null and not an empty string.
            if (launchId != null && !(launchId is string && string.IsNullOrEmpty((string)launchId)))
            {
                result["launchId"] = launchId;
            }
            JsonCodec.WriteEvent("SHOW_STARTED", result);

            try
            {
                // By this point the show is running and SHOW_STARTED has been sent, so a failed
                // initial slide report is only logged.
                ReportCurrentSlideIfChanged(true);
            }
            catch (Exception stateEx)
            {
                JsonCodec.Log("OpenAndShow initial slide report warning: " + stateEx.Message);
            }

            return result;
        }
    }
}
