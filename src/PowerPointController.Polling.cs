/*
 * Polls a running slideshow on a timer tick, reports slide or click changes as SLIDE_CHANGED
 * events, and sorts any failure into one of three outcomes. A busy PowerPoint only gets a warning.
 * A dead connection or a missing process stops the show as CRASH, releases _pptApp and emits
 * POWERPOINT_LOST. A missing show window while PowerPoint still runs stops the show as USER_END.
 * Both methods read the shared _isShowing and _showWindow. The tick also compares _killGeneration
 * before and after its work to drop stale results.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace PptWinAgent
{
    public sealed partial class PowerPointController : IDisposable
    {
        private void OnPollTick(object sender, EventArgs e)
        {
            // With no show or no show window, the timer stops itself so ticks don't keep firing
            // after the show has ended.
            if (!_isShowing || _showWindow == null)
            {
                _pollTimer.Stop();
                return;
            }

            // CompareExchange with 0 and 0 never changes the value, so this is an atomic read, and
            // the snapshot is compared again in the catch.
            int generation = Interlocked.CompareExchange(ref _killGeneration, 0, 0);
            // Enabled only for the COM calls of this tick; the finally clears it on every path,
            // early returns included.
            OleMessageFilter.FastFailMode = true;
            try
            {
                ReportCurrentSlideIfChanged(false);
                if (_isShowing)
                {
                    EnsureLayeringIfDrifted();
                }
                // Reset only when the whole tick finishes without throwing.
                _consecutiveBusyTicks = 0;
            }
            catch (Exception ex)
            {
                // A stop or restart happened while this tick was running; its result is stale.
                if (!_isShowing || Interlocked.CompareExchange(ref _killGeneration, 0, 0) != generation)
                {
                    return;
                }

                COMException comEx = ExtractComException(ex);
                if (comEx != null)
                {
                    int hr = comEx.ErrorCode;

                    // PowerPoint is temporarily busy serving the slideshow: warn, don't stop.
                    if (hr == HR_RPC_E_CALL_REJECTED || hr == HR_RPC_E_SERVERCALL_RETRYLATER)
                    {
                        EmitPptBusyWarning(hr, comEx.Message);
                        return;
                    }

                    // These codes mean the connection to PowerPoint is gone, so the show stops as
                    // CRASH and the app reference is released before POWERPOINT_LOST is written;
                    // an hr of -1, for example, is reported as "0xFFFFFFFF".
                    if (hr == HR_RPC_E_DISCONNECTED || hr == HR_RPC_S_SERVER_UNAVAILABLE)
                    {
                        JsonCodec.Log(string.Format("Poll detected PowerPoint lost (hr=0x{0:X8}): {1}", hr, comEx.Message));
                        _pptAliveCached = false;
                        StopShowInternal("CRASH", true, true);
                        ReleaseComQuietly(ref _pptApp);
                        var lost = new Dictionary<string, object>();
                        lost["hresult"] = string.Format("0x{0:X8}", hr);
                        lost["detail"] = comEx.Message;
                        JsonCodec.WriteEvent("POWERPOINT_LOST", lost, null);
                        return;
                    }

                    // For any other HRESULT, a count of zero PowerPoint processes is treated as an
                    // exit and follows the same crash path.
                    bool pptRunning = SystemGuard.CountPowerPointProcesses() > 0;
                    if (!pptRunning)
                    {
                        JsonCodec.Log(string.Format("Poll detected PowerPoint process exit (hr=0x{0:X8}): {1}", hr, comEx.Message));
                        _pptAliveCached = false;
                        StopShowInternal("CRASH", true, true);
                        ReleaseComQuietly(ref _pptApp);
                        var exited = new Dictionary<string, object>();
                        exited["hresult"] = string.Format("0x{0:X8}", hr);
                        exited["detail"] = comEx.Message;
                        JsonCodec.WriteEvent("POWERPOINT_LOST", exited, null);
                        return;
                    }

                    // PowerPoint still runs here, so the show counts as present if the cached
                    // handle is a live, visible window or a search finds a slideshow window.
                    bool showWindowPresent =
                        (_activeShowHwnd != IntPtr.Zero && SystemGuard.IsWindow(_activeShowHwnd) && SystemGuard.IsWindowVisible(_activeShowHwnd))
                        || SystemGuard.FindPowerPointSlideShowWindow() != IntPtr.Zero;
                    if (showWindowPresent)
                    {
                        EmitPptBusyWarning(hr, comEx.Message);
                        return;
                    }

                    // PowerPoint is alive but no show window exists, so the user closed the show;
                    // unlike the crash paths, _pptApp is kept.
                    JsonCodec.Log(string.Format("Poll detected user ended show (hr=0x{0:X8}): {1}", hr, comEx.Message));
                    StopShowInternal("USER_END", true, true);
                    return;
                }

                // Non-COM errors are only logged unless no PowerPoint process remains.
                JsonCodec.Log("Poll non-COM warning: " + ex.Message);
                if (SystemGuard.CountPowerPointProcesses() <= 0)
                {
                    _pptAliveCached = false;
                    StopShowInternal("CRASH", true, true);
                    ReleaseComQuietly(ref _pptApp);
                    var gone = new Dictionary<string, object>();
                    gone["detail"] = ex.Message;
                    JsonCodec.WriteEvent("POWERPOINT_LOST", gone, null);
                }
            }
            finally
            {
                OleMessageFilter.FastFailMode = false;
            }
        }

        private void ReportCurrentSlideIfChanged(bool force = false)
        {
            if (!_isShowing || _showWindow == null)
            {
                return;
            }

            dynamic view = _showWindow.View;
            try
            {
                // If reading State throws, state stays 0 and the method goes on to read the
                // position.
                int state = 0;
                try
                {
                    state = (int)view.State;
                }
                catch
                {
                }
                if (state == PpSlideShowDone)
                {
                    StopShowInternal("USER_END", true, true);
                    return;
                }

                // Not guarded, so a failure here reaches OnPollTick's catch to be classified.
                int currentSlide = (int)view.CurrentShowPosition;
                // Both stay 0 when the click calls fail.
                int clickIndex = 0;
                int clickCount = 0;
                try
                {
                    clickIndex = (int)view.GetClickIndex();
                    clickCount = (int)view.GetClickCount();
                }
                catch
                {
                }

                // Starts as the show position and is replaced by the slide's own SlideIndex when
                // that can be read; the two are reported separately.
                int slideIndex = currentSlide;
                bool hasMedia = false;
                dynamic slide = null;
                try
                {
                    try
                    {
                        slide = view.Slide;
                        if (slide != null)
                        {
                            try
                            {
                                slideIndex = (int)slide.SlideIndex;
                            }
                            catch
                            {
                                slideIndex = currentSlide;
                            }
                            hasMedia = SlideHasMedia(slide);
                        }
                    }
                    catch
                    {
                    }
                }
                finally
                {
                    // Runs even when reading the slide or its media fails, so the slide object is
                    // always released.
                    ReleaseComQuietly(ref slide);
                }

                // Only a change in position, slide index or click triggers an event; changes in
                // clickCount or media alone do not. Going from slide 3 click 0 to slide 3 click 1
                // emits an event, while a repeat tick on the same values emits nothing.
                if (!force
                    && currentSlide == _lastReportedSlide
                    && slideIndex == _lastReportedSlideIndex
                    && clickIndex == _lastReportedClick)
                {
                    return;
                }

                // Stored before writing, so the next tick compares against what this event
                // reports.
                _lastReportedSlide = currentSlide;
                _lastReportedSlideIndex = slideIndex;
                _lastReportedClick = clickIndex;

                var payload = new Dictionary<string, object>();
                payload["currentSlide"] = currentSlide;
                payload["slideIndex"] = slideIndex;
                payload["totalSlides"] = _totalSlides;
                // Falls back to the total when no last visible slide is known; for example, 0 with
                // 12 slides reports 12.
                payload["lastVisibleSlideIndex"] = _lastVisibleSlideIndex > 0 ? _lastVisibleSlideIndex : _totalSlides;
                payload["clickIndex"] = clickIndex;
                payload["clickCount"] = clickCount;
                payload["hasMediaOnSlide"] = hasMedia;
                JsonCodec.WriteEvent("SLIDE_CHANGED", payload, null);
            }
            finally
            {
                ReleaseComQuietly(ref view);
            }
        }
    }
}
