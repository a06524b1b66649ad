/*
 * Navigates a running PowerPoint slide show through late-bound COM calls. Each public method
 * checks that a show is active, takes the show window's View, makes one move, and releases the
 * View in a finally block, then re-checks window layering and reports the slide if it changed.
 * NextSlide alone stops at the last visible slide once its clicks are used up, writing a
 * LAST_SLIDE_REACHED event instead of advancing.
 */
using System;
using System.Collections.Generic;

namespace PptWinAgent {
    public sealed partial class PowerPointController : IDisposable {
        public void NextSlide() {
            EnsureActiveShow();
            dynamic view = _showWindow.View;
            try {
                int before = (int)view.CurrentShowPosition;
                int slideIdx;
                dynamic slide = null;
                // If the slide cannot be read, the show position stands in as the slide index.
                try {
                    slide = view.Slide;
                    if (slide != null) {
                        slideIdx = (int)slide.SlideIndex;
                    } else {
                        slideIdx = before;
                    }
                } catch { slideIdx = before; } finally { ReleaseComQuietly(ref slide); }
                // A non-positive last-visible index falls back to the total slide count.
                int lastVisible = _lastVisibleSlideIndex > 0 ? _lastVisibleSlideIndex : _totalSlides;
                if (slideIdx >= lastVisible) {
                    bool lastReached = true;
                    try {
                        int click = (int)view.GetClickIndex();
                        int clickTotal = (int)view.GetClickCount();
                        // With 3 clicks and the click index at 1, animations remain, so Next plays
                        // a click rather than ending.
                        if (clickTotal > 0 && click < clickTotal) {
                            lastReached = false;
                        }
                    } catch {
                        // If the click queries throw, the slide is treated as finished.
                        lastReached = true;
                    }
                    if (lastReached) {
                        var payload = new Dictionary<string, object>();
                        payload["currentSlide"] = before;
                        payload["slideIndex"] = slideIdx;
                        payload["totalSlides"] = _totalSlides;
                        payload["lastVisibleSlideIndex"] = lastVisible;
                        JsonCodec.WriteEvent("LAST_SLIDE_REACHED", payload);
                        // Returning here skips the layering check and slide report, since nothing
                        // moved.
                        return;
                    }
                }
                view.Next();
            }
            finally {
                ReleaseComQuietly(ref view);
            }
            EnsureLayeringIfDrifted();
            ReportCurrentSlideIfChanged();
        }

        public void PrevSlide() {
            EnsureActiveShow();
            dynamic view = _showWindow.View;
            try {
                view.Previous();
            }
            finally {
                ReleaseComQuietly(ref view);
            }
            EnsureLayeringIfDrifted();
            ReportCurrentSlideIfChanged();
        }

        public void GotoSlide(int index) {
            EnsureActiveShow();
            // Clamps the target to 1..total: with 12 slides, 0 becomes 1 and 50 becomes 12.
            int target = Math.Max(1, Math.Min(index, _totalSlides));
            dynamic view = _showWindow.View;
            try {
                view.GotoSlide(target);
            }
            finally {
                ReleaseComQuietly(ref view);
            }
            EnsureLayeringIfDrifted();
            ReportCurrentSlideIfChanged();
        }
    }
}
