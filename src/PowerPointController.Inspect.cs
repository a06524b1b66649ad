/*
 * Inspects a local presentation and reports its format, encryption, macros, fonts, linked and
 * video media, slide geometry, notes and visible text, and can export one JPG thumbnail per slide.
 * It also opens a file ahead of time and keeps it in controller state. InspectPpt first runs a
 * fast encryption check; for encrypted files it returns a fixed placeholder result without opening
 * the file. Otherwise it runs a static package scan, then opens the presentation silently through
 * COM and walks the slides. The opened presentation is closed in a finally block, and each slide's
 * COM object is released after its iteration.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace PptWinAgent
{
    public sealed partial class PowerPointController : IDisposable
    {
        /// <summary>
        /// 体检：连接启动 PPT COM，导出幻灯/页面缩略图，覆盖检测各类风险资产。
        /// </summary>
        public Dictionary<string,object> InspectPpt(string filePath, string exportThumbsDir, string correlationId)
        {
            ValidateLocalFile(filePath);
            // Inspection does not wait for a running show; it fails at once with COM_BUSY.
            if (_isShowing)
                throw new AgentCommandException("COM_BUSY", "当前正在放映 PPT，请等待空闲时再执行体检与缩略图导出");
            SystemGuard.UnblockFile(filePath);

            bool encrypted = IsFileEncryptedFast(filePath);
            string ext = Path.GetExtension(filePath) ?? "";
            string fileFormat = ext.TrimStart('.').ToLowerInvariant();

            // The placeholder reports zero slides, a 0x0 size and a "16:9" ratio whatever the real
            // file holds, and it has no slideTexts key, so consumers must allow that key to be
            // absent.
            if (encrypted)
            {
                return new Dictionary<string,object>
                {
                    {"filePath", filePath},
                    {"fileFormat", fileFormat},
                    {"isEncrypted", true},
                    {"hasMacros", false},
                    {"aspectRatio", "16:9"},
                    {"slideCount", 0},
                    {"slideSizePx", new Dictionary<string,object>{{"w",0},{"h",0}}},
                    {"missingFonts", new List<string>()},
                    {"mediaCount", 0},
                    {"linkedMediaMissing", new List<string>()},
                    {"videoCodecWarnings", new List<Dictionary<string,object>>()},
                    {"notes", new List<Dictionary<string,object>>()}
                };
            }

            bool hasMacros;
            List<string> missingFonts;
            List<string> linkedMissing;
            List<Dictionary<string,object>> videoWarnings;
            // The static scan runs before COM is started, and its four outputs go into the result
            // unchanged.
            InspectOoxmlStatic(filePath, out hasMacros, out missingFonts, out linkedMissing, out videoWarnings);

            // 体检尽量静默打开。
            EnsureApp();
            dynamic objPres = null;
            try
            {
                objPres = OpenPresentationSilent(filePath);
                int n = (int)objPres.Slides.Count;
                float w = (float)objPres.PageSetup.SlideWidth;
                float h = (float)objPres.PageSetup.SlideHeight;
                string aspectRatio = ClassifyAspectRatio(w, h);

                int thumbW = 640;
                // Thumbnail height follows the slide's aspect with a floor of 200. For example,
                // 960x540 points gives 640*540/960 = 360. Zero or negative dimensions fall back to
                // 360.
                int thumbH = (w > 0 && h > 0) ? Math.Max(200, (int)Math.Round(thumbW * (h / w))) : 360;
                if (!string.IsNullOrEmpty(exportThumbsDir)) Directory.CreateDirectory(exportThumbsDir);

                int mediaCount = 0;
                var notes = new List<Dictionary<string, object>>();
                var slideTexts = new List<Dictionary<string, object>>();
                for (int i = 1; i <= n; i++)
                {
                    dynamic slide = objPres.Slides[i];
                    try
                    {
                        // A notes entry is added for every slide, even when its text is empty. A
                        // slideTexts entry is added only for non-empty text, so its indexes can
                        // skip slides.
                        string noteText = ExtractSlideNotes(slide);
                        notes.Add(new Dictionary<string, object>
                        {
                            {"index", i},
                            {"text", noteText}
                        });
                        string visible = ExtractSlideVisibleText(slide, 300);
                        if (!string.IsNullOrEmpty(visible))
                        {
                            slideTexts.Add(new Dictionary<string, object>
                            {
                                {"index", i},
                                {"text", visible}
                            });
                        }
                        if (SlideHasMedia(slide)) mediaCount++;
                        if (!string.IsNullOrEmpty(exportThumbsDir))
                        {
                            // Thumbnails are named by 1-based slide index and replace same-named
                            // files already in the folder.
                            string outPath = Path.Combine(exportThumbsDir, i + ".jpg");
                            slide.Export(outPath, "JPG", thumbW, thumbH);
                            // Progress is sent only while exporting, on every fifth slide and on
                            // the last. For example, 12 slides emit events at 5, 10 and 12.
                            if (i == n || (i % 5) == 0)
                            {
                                JsonCodec.WriteEvent("INSPECT_PROGRESS", new Dictionary<string, object>
                                {
                                    {"filePath", filePath},
                                    {"done", i},
                                    {"total", n}
                                }, correlationId);
                            }
                        }
                    }
                    finally { ReleaseComQuietly(ref slide); }
                }

                // Slide size in points is converted to pixels at 96 DPI, so 960x540 points becomes
                // 1280x720.
                var slideSizePx = new Dictionary<string,object>
                {
                    {"w", (int)Math.Round(w * 96.0 / 72.0)},
                    {"h", (int)Math.Round(h * 96.0 / 72.0)}
                };

                return new Dictionary<string,object>
                {
                    {"filePath", filePath},
                    {"fileFormat", fileFormat},
                    {"isEncrypted", false},
                    {"hasMacros", hasMacros},
                    {"aspectRatio", aspectRatio},
                    {"slideCount", n},
                    {"slideSizePx", slideSizePx},
                    {"missingFonts", missingFonts},
                    {"mediaCount", mediaCount},
                    {"linkedMediaMissing", linkedMissing},
                    {"videoCodecWarnings", videoWarnings},
                    {"notes", notes},
                    {"slideTexts", slideTexts}
                };
            }
            finally
            {
                // Runs even when a slide export throws, so the presentation is closed on every
                // exit path.
                CloseAndReleasePresentation(ref objPres);
            }
        }

        public void Preload(string filePath)
        {
            ValidateLocalFile(filePath);
            // Unlike InspectPpt, preloading silently does nothing during a show or for an
            // encrypted file.
            if (_isShowing) return;
            if (IsFileEncryptedFast(filePath)) return;
            // If the same path is already preloaded (case-insensitive match), it is kept.
            // Otherwise the old presentation is closed and its path cleared first, so a failed
            // open leaves no stale path.
            if (_preloadedPres != null && string.Equals(_preloadedPath, filePath, StringComparison.OrdinalIgnoreCase)) return;
            CloseAndReleasePresentation(ref _preloadedPres);
            _preloadedPath = null;
            SystemGuard.UnblockFile(filePath);
            EnsureApp();
            _preloadedPres = OpenPresentationSilent(filePath);
            // The path is recorded only after the open succeeds.
            _preloadedPath = filePath;
        }
    }
}
