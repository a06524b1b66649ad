using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Drawing;

namespace PptWinAgent {
    public sealed partial class PowerPointController : IDisposable {
        public bool MediaToggle() {
            EnsureActiveShow();

            object view = _showWindow.View;
            try {
                object currentSlide = ((dynamic)view).Slide;
                try {
                    int shapeCount = (int)((dynamic)currentSlide).Shapes.Count;
                    // PowerPoint collections are 1-based, so the loop runs from 1 to Count
                    // inclusive.
                    for (int i = 1; i <= shapeCount; i++) {
                        object shape = ((dynamic)currentSlide).Shapes[i];
                        try {
                            if ((int)((dynamic)shape).Type == MsoMedia) {
                                int shapeId = (int)((dynamic)shape).Id;
                                object player = ((dynamic)view).Player(shapeId);
                                try {
                                    int state = (int)((dynamic)player).State;
                                    if (state == 0) {
                                        ((dynamic)player).Pause();
                                    } else {
                                        ((dynamic)player).Play();
                                    }
                                    // Returning here still runs every enclosing finally, so the
                                    // player, shape, slide and view are all released. Only the
                                    // first media shape on the slide is toggled.
                                    return true;
                                } finally {
                                    ReleaseComQuietly(ref player);
                                }
                            }
                        } finally {
                            ReleaseComQuietly(ref shape);
                        }
                    }
                } finally {
                    ReleaseComQuietly(ref currentSlide);
                }
            } catch (Exception ex) {
                JsonCodec.Log("MediaToggle warning: " + ex.Message);
            } finally {
                ReleaseComQuietly(ref view);
            }
            // Reached when the slide has no media shape or a COM call threw. Exceptions from
            // EnsureActiveShow are outside the try and propagate to the caller.
            return false;
        }

        public void StopShow(string reason) {
            StopShowInternal(reason, true);
        }

        private void StopShowInternal(string reason, bool emitEndedEvent, bool skipViewExit = false) {
            // Atomically claim the showing state before tearing down any COM
            // references, so only one caller emits SHOW_ENDED.
            bool wasShowing = ClearShowingStateAtomic();


            // Stop the poller
            _pollTimer.Stop();

            // Clear state
            _activeFilePath = null;
            _activeShowHwnd = IntPtr.Zero; // Reset cached HWND
            _activePinBounds = Rectangle.Empty;
            _activePinTopmost = false;
            _lastVisibleSlideIndex = 0;
            _lastReportedSlide = -1;
            _lastReportedSlideIndex = -1;
            _lastReportedClick = -1;
            _consecutiveBusyTicks = 0;
            _lastBusyEventMs = 0L;

            // Close show window if active
            if (_showWindow != null) {
                // Callers that know the view is already gone can skip Exit, but the window
                // reference is still released.
                if (!skipViewExit) {
                    try {
                        _showWindow.View.Exit();
                    } catch {
                        // Best-effort: window might already be closed / PPT severed
                    }
                }
                ReleaseComQuietly(ref _showWindow);
            }

            // Close current presentation if active
            CloseAndReleasePresentation(ref _currentPres);

            // Release the cursor lock after PowerPoint releases
            SystemGuard.LockCursorToScreen(false);

            // Emit SHOW_ENDED last, after all COM teardown, using the
            // wasShowing snapshot taken at the top of StopShowInternal.
            if (emitEndedEvent && wasShowing) {
                Dictionary<string, object> data = new Dictionary<string, object>();
                // A null or empty reason is reported as CMD_STOP.
                data["reason"] = String.IsNullOrEmpty(reason) ? "CMD_STOP" : reason;
                JsonCodec.WriteEvent("SHOW_ENDED", data);
            }
        }

        // Kills PowerPoint and, if a show was running, emits SHOW_ENDED with
        // reason CRASH. COM cleanup is left to CleanupAfterForceKill.
        public int ForceKillImmediate() {
            // Bump the kill generation first so an in-flight poll can notice.
            Interlocked.Increment(ref _killGeneration);

            // Claiming the showing state before the kill means that a racing StopShow sees false
            // and does not emit a second SHOW_ENDED.
            bool wasShowing = ClearShowingStateAtomic();
            _pptAliveCached = false;

            int killed = SystemGuard.ForceKillPowerPoint();
            // Wrapped so that a failing cursor unlock cannot prevent the CRASH event below.
            try { SystemGuard.LockCursorToScreen(false); } catch { }

            if (wasShowing) {
                Dictionary<string, object> data = new Dictionary<string, object>();
                data["reason"] = "CRASH";
                JsonCodec.WriteEvent("SHOW_ENDED", data);
            }
            return killed;
        }

        // Resets state and releases cached COM references after
        // ForceKillImmediate. Does nothing while a show is still marked active.
        public void CleanupAfterForceKill() {
            if (_isShowing) return;
            try { _pollTimer.Stop(); } catch { }

            _activeFilePath = null;
            _activeShowHwnd = IntPtr.Zero;
            _activePinBounds = Rectangle.Empty;
            _activePinTopmost = false;
            _totalSlides = 0;
            _lastVisibleSlideIndex = 0;
            _lastReportedSlide = -1;
            _lastReportedSlideIndex = -1;
            _lastReportedClick = -1;
            _consecutiveBusyTicks = 0;
            _lastBusyEventMs = 0L;

            ReleaseComQuietly(ref _showWindow);
            ReleaseComQuietly(ref _currentPres);
            ReleaseComQuietly(ref _preloadedPres);
            _preloadedPath = null;
            ReleaseComQuietly(ref _pptApp);
            _pptAliveCached = false;
            try { SystemGuard.LockCursorToScreen(false); } catch { }
        }

        public int ForceKill() {
            // CleanupAfterForceKill returns early if a show became active again between these two
            // calls.
            int killed = ForceKillImmediate();
            CleanupAfterForceKill();
            return killed;
        }

        // Unwrap nested exceptions looking for a COM exception, following
        // TargetInvocationException and InnerException chains up to six levels.
        private static COMException ExtractComException(Exception ex) {
            Exception current = ex;
            int depth = 0;
            // Examines at most six exceptions, which also bounds a pathological InnerException
            // cycle, and returns null if none is a COMException.
            while (current != null && depth++ < 6) {
                COMException comEx = current as COMException;
                if (comEx != null) return comEx;
                TargetInvocationException tie = current as TargetInvocationException;
                if (tie != null) {
                    current = tie.InnerException;
                    continue;
                }
                current = current.InnerException;
            }
            return null;
        }

        // Single point of emission for the PPT_BUSY event. The first busy
        // tick always emits; subsequent ticks are rate-limited to one event
        // per 3 seconds.
        private void EmitPptBusyWarning(int hr, string detail) {
            _consecutiveBusyTicks++;
            long now = JsonCodec.NowMs();
            // With busy ticks one second apart, ticks at 0 ms and 3000 ms emit and those at 1000
            // and 2000 ms only count. Resetting the counter to 0 makes the next busy episode emit
            // at once.
            if (_consecutiveBusyTicks == 1 || (now - _lastBusyEventMs) >= 3000L) {
                _lastBusyEventMs = now;
                JsonCodec.Log(string.Format(
                    "Poll detected PowerPoint busy (hr=0x{0:X8}, ticks={1}): {2}",
                    hr, _consecutiveBusyTicks, (detail ?? "")));
                Dictionary<string, object> data = new Dictionary<string, object>();
                // The hresult is printed as eight hex digits of the int's bit pattern, so -1
                // becomes 0xFFFFFFFF.
                data["hresult"] = string.Format("0x{0:X8}", hr);
                data["consecutiveTicks"] = _consecutiveBusyTicks;
                // An empty detail is replaced by a default message in the event, while the log
                // line above uses an empty string.
                data["detail"] = String.IsNullOrEmpty(detail) ? "PowerPoint 暂时繁忙" : detail;
                JsonCodec.WriteEvent("PPT_BUSY", data);
            }
        }
    }
}
