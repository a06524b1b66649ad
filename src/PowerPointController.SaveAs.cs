/*
 * Exports a presentation to PDF or saves it as .pptx by opening it silently in the shared
 * PowerPoint instance and calling SaveAs with a format constant, and also finds the last slide not
 * marked hidden. Both save methods refuse to run while a show is running or when the file looks
 * encrypted, then unblock the source, create the output folder and make sure the app exists before
 * opening the file.
 */
using System;
using System.IO;

namespace PptWinAgent
{
    public sealed partial class PowerPointController : IDisposable
    {
        public string ExportPdfBackup(string filePath, string outPath)
        {
            ValidateLocalFile(filePath);
            if (_isShowing) throw new AgentCommandException("COM_BUSY", "正在放映期间禁止并发导出 PDF 备份");
            if (IsFileEncryptedFast(filePath)) throw new AgentCommandException("FILE_ENCRYPTED", "文件已加密，无法自动导出 PDF 备份");

            SystemGuard.UnblockFile(filePath);
            var dir = Path.GetDirectoryName(outPath);
            // A bare name such as "out.pdf" gives an empty directory, so no folder is created.
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

            EnsureApp();
            object pres = null;
            try
            {
                pres = OpenPresentationSilent(filePath);
                ((dynamic)pres).SaveAs(outPath, PpSaveAsPDF);
                return outPath;
            }
            finally
            {
                // Runs whether SaveAs succeeds or throws, so a failed save still closes and
                // releases the presentation.
                CloseAndReleasePresentation(ref pres);
            }
        }

        public string ConvertPptToPptx(string filePath, string outPath)
        {
            ValidateLocalFile(filePath);
            if (_isShowing) throw new AgentCommandException("COM_BUSY", "正在放映期间禁止转换旧版 PPT");
            if (IsFileEncryptedFast(filePath)) throw new AgentCommandException("FILE_ENCRYPTED", "文件已加密，无法自动转换为 .pptx");

            SystemGuard.UnblockFile(filePath);
            var dir = Path.GetDirectoryName(outPath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

            EnsureApp();
            object pres = null;
            try
            {
                pres = OpenPresentationSilent(filePath);
                ((dynamic)pres).SaveAs(outPath, PpSaveAsOpenXMLPresentation);
                return outPath;
            }
            finally
            {
                // Same cleanup as the PDF path, so a failed conversion still closes and releases
                // the presentation.
                CloseAndReleasePresentation(ref pres);
            }
        }

        /// <summary>
        /// Scans from the last slide backwards and returns the 1-based index of the first
        /// non-hidden one, for example 3 when five slides have 4 and 5 hidden. If every slide is
        /// hidden, totalSlides is returned, and a count of zero or less gives 0.
        /// </summary>
        private static int ComputeLastVisibleSlideIndex(object pres, int totalSlides)
        {
            if (pres == null || totalSlides <= 0) return Math.Max(0, totalSlides);

            object slidesCollection = null;
            try
            {
                // If the Slides collection cannot be read, the outer catch returns totalSlides.
                slidesCollection = ((dynamic)pres).Slides;
                for (int i = totalSlides; i >= 1; i--)
                {
                    object item = null;
                    object trans = null;
                    try
                    {
                        // An error reading slide i or its transition is caught below and returns
                        // i, so that slide counts as visible.
                        item = ((dynamic)slidesCollection)[i];
                        trans = ((dynamic)item).SlideShowTransition;
                        // Hidden is MsoTrue only on a hidden slide; any other value counts as
                        // visible, so the first such slide from the end is returned.
                        if ((int)((dynamic)trans).Hidden != MsoTrue) return i;
                    }
                    catch { return i; }
                    finally
                    {
                        // Both objects are released on every path, including the early returns.
                        ReleaseComQuietly(ref trans);
                        ReleaseComQuietly(ref item);
                    }
                }
            }
            catch { return totalSlides; }
            finally
            {
                ReleaseComQuietly(ref slidesCollection);
            }

            return totalSlides;
        }
    }
}
