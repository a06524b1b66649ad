/*
 * Reconnects the controller to a PowerPoint slideshow that is already running and rebuilds the
 * controller's cached show state from it, using late-bound COM calls throughout. ReattachShow
 * finds or connects to the Application object and takes the first slideshow window. With the poll
 * timer stopped, it swaps that window and its presentation into the shared fields and reads the
 * file path, slide count and aspect ratio. It then picks pin bounds for the stage, reorders
 * windows through SystemGuard, and restarts polling with cleared report markers. The outcome comes
 * back as a dictionary, and failures appear as a "reason" code instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Forms;
using System.Drawing;

namespace PptWinAgent
{
    public sealed partial class PowerPointController : IDisposable
    {
        /// <summary>
        /// "ok" stays true even when nothing is reattached, so callers must check "reattached" and
        /// "reason". A zero handle leaves the stored backdrop or HUD handle unchanged.
        /// </summary>
        public Dictionary<string, object> ReattachShow(string displayDeviceName = "", Rectangle? previewBoundsPx = null, IntPtr backdropHwnd = default(IntPtr), IntPtr hudHwnd = default(IntPtr))
        {
            var result = new Dictionary<string, object>();
            result["ok"] = true;
            result["reattached"] = false;
            // Returns before any COM call when no PowerPoint process exists, and marks the cached
            // liveness flag false.
            if (SystemGuard.CountPowerPointProcesses() <= 0)
            {
                _pptAliveCached = false;
                result["reason"] = "NO_POWERPOINT_PROCESS";
                return result;
            }
            if (_pptApp == null)
            {
                // An already-running instance is preferred; EnsureApp runs only when that lookup
                // yields null, and its exception becomes COM_CONNECT_FAILED.
                var live = TryGetActiveComObject("PowerPoint.Application");
                if (live != null)
                {
                    _pptApp = live;
                }
                else
                {
                    try { EnsureApp(); }
                    catch (Exception ex)
                    {
                        result["reason"] = "COM_CONNECT_FAILED";
                        result["detail"] = ex.Message;
                        return result;
                    }
                }
            }
            // These locals hold COM references owned by this call. The outer finally releases
            // whatever is still in them, so nulling a local marks ownership as handed to a field.
            object showWindows = null;
            object showWindow = null;
            object pres = null;
            try
            {
                string appVer = _pptApp == null ? null : Convert.ToString(_pptApp.GetType().InvokeMember("Version", BindingFlags.GetProperty, null, _pptApp, null));
                _pptAliveCached = !string.IsNullOrEmpty(appVer);
                showWindows = _pptApp.GetType().InvokeMember("SlideShowWindows", BindingFlags.GetProperty, null, _pptApp, null);
                int showWindowCount = (int)showWindows.GetType().InvokeMember("Count", BindingFlags.GetProperty, null, showWindows, null);
                if (showWindowCount <= 0)
                {
                    result["reason"] = "NO_ACTIVE_SLIDESHOW";
                    return result;
                }
                // COM collections are 1-based, so Item(1) is the first slideshow window; when
                // several shows run, only that one is attached.
                showWindow = showWindows.GetType().InvokeMember("Item", BindingFlags.GetProperty, null, showWindows, new object[] { 1 });
                // If Presentation cannot be read, pres stays null and the show is still attached,
                // with empty path, zero slides and the default ratio.
                try { pres = showWindow.GetType().InvokeMember("Presentation", BindingFlags.GetProperty, null, showWindow, null); } catch { }
                _pollTimer.Stop();
                // An old reference is released only when it is a different object, since releasing
                // the same object would invalidate the one about to be stored.
                if (_showWindow != null && !ReferenceEquals(_showWindow, showWindow)) ReleaseComQuietly(ref _showWindow);
                if (_currentPres != null && !ReferenceEquals(_currentPres, pres)) ReleaseComQuietly(ref _currentPres);
                _showWindow = showWindow;
                // Clearing the local keeps the finally block from releasing the reference now
                // owned by _showWindow.
                showWindow = null;
                _currentPres = pres;
                pres = null;
                string filePath = "";
                int totalSlides = 0;
                // These defaults are reported whenever the presentation or PageSetup reads fail.
                string ratio = "16:9";
                if (_currentPres != null)
                {
                    try { filePath = Convert.ToString(_currentPres.GetType().InvokeMember("FullName", BindingFlags.GetProperty, null, _currentPres, null)) ?? ""; } catch { }
                    object slidesObj = null;
                    try
                    {
                        slidesObj = _currentPres.GetType().InvokeMember("Slides", BindingFlags.GetProperty, null, _currentPres, null);
                        totalSlides = (int)slidesObj.GetType().InvokeMember("Count", BindingFlags.GetProperty, null, slidesObj, null);
                    }
                    catch { }
                    finally { ReleaseComQuietly(ref slidesObj); }
                    object pageSetup = null;
                    try
                    {
                        pageSetup = _currentPres.GetType().InvokeMember("PageSetup", BindingFlags.GetProperty, null, _currentPres, null);
                        float slideW = (float)pageSetup.GetType().InvokeMember("SlideWidth", BindingFlags.GetProperty, null, pageSetup, null);
                        float slideH = (float)pageSetup.GetType().InvokeMember("SlideHeight", BindingFlags.GetProperty, null, pageSetup, null);
                        // Slide width and height, read as floats, are passed to
                        // ClassifyAspectRatio to get the ratio label.
                        ratio = ClassifyAspectRatio(slideW, slideH);
                    }
                    catch { }
                    finally { ReleaseComQuietly(ref pageSetup); }
                }
                _totalSlides = totalSlides;
                _lastVisibleSlideIndex = ComputeLastVisibleSlideIndex(_currentPres, _totalSlides);
                _lastAspectRatio = ratio;
                _activeFilePath = filePath;
                _activeShowHwnd = ResolveShowHwnd(_showWindow);
                if (backdropHwnd != IntPtr.Zero) _backdropHwnd = backdropHwnd;
                if (hudHwnd != IntPtr.Zero) _hudHwnd = hudHwnd;
                string preferredDevice = displayDeviceName ?? "";
                // On a single monitor, the caller's preview rectangle is used without topmost.
                // Otherwise the resolved screen's full bounds are used with topmost. Failing that,
                // the show window's current rectangle is used, with topmost on only when more than
                // one monitor exists. Example: two monitors and no matching screen give the show
                // window's rectangle with topmost true.
                if (previewBoundsPx != null && Screen.AllScreens.Length == 1)
                {
                    _activePinBounds = previewBoundsPx.Value;
                    _activePinTopmost = false;
                }
                else
                {
                    Screen resolved = SystemGuard.FindScreen(displayDeviceName, true);
                    if (resolved != null)
                    {
                        _activePinBounds = resolved.Bounds;
                        _activePinTopmost = true;
                        // The reported device name becomes the resolved screen's name, not the raw
                        // argument.
                        preferredDevice = resolved.DeviceName;
                    }
                    else
                    {
                        Rectangle showBounds;
                        // When the window bounds cannot be read, _activePinBounds keeps its
                        // earlier value.
                        if (SystemGuard.TryGetWindowBounds(_activeShowHwnd, out showBounds)) _activePinBounds = showBounds;
                        _activePinTopmost = Screen.AllScreens.Length > 1;
                    }
                }
                Dictionary<string, object> layerDiag = SystemGuard.EnforceStageZOrder(_activeShowHwnd, _activePinBounds, _activePinTopmost, _backdropHwnd, _hudHwnd);
                SetShowingState(true);
                // Setting the markers to -1 means no slide has been reported yet, so the next
                // report treats the current slide as changed.
                _lastReportedSlide = -1;
                _lastReportedSlideIndex = -1;
                _lastReportedClick = -1;
                _consecutiveBusyTicks = 0;
                _lastBusyEventMs = 0;
                _pollTimer.Start();
                // Both values fall back to 1 if the View cannot be read. CurrentShowPosition is
                // the position within the running show, while SlideIndex is the slide's index in
                // the presentation, so the two differ when the show skips slides.
                int liveSlide = 1, liveSlideIndex = 1;
                object liveView = null, slideObj = null;
                try
                {
                    liveView = _showWindow.GetType().InvokeMember("View", BindingFlags.GetProperty, null, _showWindow, null);
                    liveSlide = (int)liveView.GetType().InvokeMember("CurrentShowPosition", BindingFlags.GetProperty, null, liveView, null);
                    liveSlideIndex = liveSlide;
                    try
                    {
                        slideObj = liveView.GetType().InvokeMember("Slide", BindingFlags.GetProperty, null, liveView, null);
                        if (slideObj != null) liveSlideIndex = (int)slideObj.GetType().InvokeMember("SlideIndex", BindingFlags.GetProperty, null, slideObj, null);
                    }
                    catch { }
                }
                catch { }
                finally { ReleaseComQuietly(ref slideObj); ReleaseComQuietly(ref liveView); }
                result["reattached"] = true;
                result["filePath"] = filePath;
                result["currentSlide"] = liveSlide;
                result["slideIndex"] = liveSlideIndex;
                result["totalSlides"] = _totalSlides;
                result["lastVisibleSlideIndex"] = _lastVisibleSlideIndex;
                result["aspectRatio"] = _lastAspectRatio;
                result["displayDeviceName"] = preferredDevice;
                result["layerDiag"] = layerDiag;
                // Reports the current slide right away. A failure here is only logged, so the
                // reattach still counts as successful.
                try { ReportCurrentSlideIfChanged(true); }
                catch (Exception ex) { JsonCodec.Log("ReattachShow initial slide report warning: " + ex.Message); }
                return result;
            }
            catch (Exception ex)
            {
                JsonCodec.Log("ReattachShow warning: " + ex.Message);
                // Any COM failure after connecting lands here, with the exception text returned as
                // detail.
                result["reattached"] = false;
                result["reason"] = "REATTACH_ERROR";
                result["detail"] = ex.Message;
                return result;
            }
            finally
            {
                // Only references not handed over to fields are still non-null here, so only those
                // are released.
                ReleaseComQuietly(ref pres);
                ReleaseComQuietly(ref showWindow);
                ReleaseComQuietly(ref showWindows);
            }
        }
    }
}
