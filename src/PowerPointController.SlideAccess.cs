/*
 * Reads slide content through late-bound COM calls: it joins the text of text-bearing shapes into
 * one capped string, reports whether any shape has the media type, and closes and releases
 * presentations. Each Shapes collection and shape it fetches is released in a finally block
 * through ReleaseComQuietly. Exceptions are swallowed, so callers get partial text or false
 * instead of an error.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace PptWinAgent
{
    public sealed partial class PowerPointController : IDisposable
    {
        /// <summary>
        /// Builds a single-line string with one space between shape texts, never longer than
        /// maxLen; with maxLen 5 and shapes "Hello" and "World", the loop breaks before the second
        /// shape and returns "Hello".
        /// </summary>
        private static string ExtractSlideVisibleText(dynamic slide, int maxLen)
        {
            var sb = new StringBuilder();
            try
            {
                dynamic shapes = slide.Shapes;
                try
                {
                    int n = (int)shapes.Count;
                    // COM collections are indexed from 1, so the loop runs from 1 through Count.
                    for (int i = 1; i <= n; i++)
                    {
                        // The limit is checked only before reading a shape, so one long part can
                        // overshoot; the Substring at the end trims it to maxLen.
                        if (sb.Length >= maxLen)
                            break;
                        dynamic sh = shapes[i];
                        try
                        {
                            try
                            {
                                // The Office tri-state uses MsoTrue for true, so a shape is read
                                // only when each flag is exactly MsoTrue.
                                if ((int)sh.HasTextFrame != MsoTrue)
                                    continue;
                                if ((int)sh.TextFrame.HasText != MsoTrue)
                                    continue;
                                string part = Convert.ToString(sh.TextFrame.TextRange.Text);
                                if (!string.IsNullOrWhiteSpace(part))
                                {
                                    if (sb.Length > 0)
                                        sb.Append(' ');
                                    // Line breaks become spaces so that text from several
                                    // paragraphs stays on one line.
                                    sb.Append(part.Replace('\r', ' ').Replace('\n', ' ').Trim());
                                }
                            }
                            catch
                            {
                                /* shape has no text or is unsupported */
                            }
                        }
                        finally
                        {
                            // The finally also runs on the continue paths above, so every shape is
                            // released on each iteration.
                            ReleaseComQuietly(ref sh);
                        }
                    }
                }
                finally
                {
                    ReleaseComQuietly(ref shapes);
                }
            }
            catch
            {
                /* ignore */
            }

            var s = sb.ToString();
            return s.Length <= maxLen ? s : s.Substring(0, maxLen);
        }

        /// <summary>
        /// The finally blocks still release the shape and the collection when it returns early, and
        /// any COM failure yields false.
        /// </summary>
        private static bool SlideHasMedia(dynamic slide)
        {
            try
            {
                dynamic shapes = slide.Shapes;
                try
                {
                    int n = (int)shapes.Count;
                    for (int i = 1; i <= n; i++)
                    {
                        dynamic sh = shapes[i];
                        try
                        {
                            if ((int)sh.Type == MsoMedia)
                                return true;
                        }
                        finally
                        {
                            ReleaseComQuietly(ref sh);
                        }
                    }
                }
                finally
                {
                    ReleaseComQuietly(ref shapes);
                }
            }
            catch
            {
                /* ignore */
            }

            return false;
        }

        private static void CloseAndReleasePresentation(ref dynamic pres)
        {
            if (pres != null)
            {
                try
                {
                    // Close errors are ignored so that the reference is still released below.
                    pres.Close();
                }
                catch
                {
                }

                ReleaseComQuietly(ref pres);
            }
        }

        /// <summary>
        /// FinalReleaseComObject drops every runtime wrapper reference at once, and the caller's
        /// variable is set to null through ref, so a second call does nothing.
        /// </summary>
        private static void ReleaseComQuietly(ref dynamic obj)
        {
            if (obj != null)
            {
                try
                {
                    if (Marshal.IsComObject(obj))
                        Marshal.FinalReleaseComObject(obj);
                }
                catch
                {
                }

                obj = null;
            }
        }
    }
}
