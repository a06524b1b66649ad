/*
 * Opens presentations without a window and turns open failures into agent error codes, checks that
 * a slide show is running or a local file exists, labels a slide size with an aspect ratio, and
 * reads a slide's speaker notes. The helpers share the controller's PowerPoint application object
 * and its show state. Notes reading goes from NotesPage to Shapes to each shape, releases each COM
 * reference in nested finally blocks, and returns an empty string on any failure.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace PptWinAgent
{
    /// <summary>
    /// PowerPoint 幻灯片浏览与导航控制器。
    /// </summary>
    public sealed partial class PowerPointController : IDisposable
    {
        /// <summary>
        /// Opens the file read-only with no window. The error code is chosen only from the COM
        /// message text: English or Chinese "password" wording gives FILE_ENCRYPTED, and any other
        /// COMException gives FILE_CORRUPT.
        /// </summary>
        private object OpenPresentationSilent(string filePath)
        {
            try
            {
                // Open(FileName, ReadOnly, Untitled, WithWindow)
                return _pptApp.Presentations.Open(filePath, MsoTrue, MsoFalse, MsoFalse);
            }
            catch (COMException ex)
            {
                // PowerPoint 拒绝打开（密码或损坏）时映射为合同定义的错误码。
                string msg = ex.Message ?? "";
                if (msg.IndexOf("password", StringComparison.OrdinalIgnoreCase) >= 0
                    || msg.IndexOf("密码", StringComparison.OrdinalIgnoreCase) >= 0)
                    throw new AgentCommandException("FILE_ENCRYPTED", "PPT 受密码保护，无法静默打开", ex);
                throw new AgentCommandException("FILE_CORRUPT", "PowerPoint 无法打开该文件: " + msg, ex);
            }
        }

        /// <summary>
        /// 确认当前存在正在放映的幻灯片窗口，否则抛出 SHOW_NOT_RUNNING。
        /// </summary>
        private void EnsureActiveShow()
        {
            // Both the flag and the window reference must be set, so a show whose window was
            // cleared also counts as not running.
            if (!_isShowing || _showWindow == null)
                throw new AgentCommandException("SHOW_NOT_RUNNING", "当前没有正在放映的 PPT");
        }

        private static void ValidateLocalFile(string filePath)
        {
            // A null, empty or whitespace path is reported as FILE_NOT_FOUND rather than as a
            // separate argument error.
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
                throw new AgentCommandException("FILE_NOT_FOUND", "课件文件不存在: " + filePath);
        }

        private static string ClassifyAspectRatio(float w, float h)
        {
            // Zero or negative dimensions fall back to the default 16:9 label.
            if (w <= 0 || h <= 0) return "16:9";
            double r = w / h;
            // The checks run in order with tolerances. 1280x720 gives 1.778, so 16:9, and 1024x768
            // gives 1.333, so 4:3. 3:2 gives 1.5: it misses 16:9 by 0.278, 4:3 by 0.167 and 16:10
            // by 0.1, so it falls through to 16:9.
            if (Math.Abs(r - 16.0 / 9.0) < 0.12) return "16:9";
            if (Math.Abs(r - 4.0 / 3.0) < 0.12) return "4:3";
            if (Math.Abs(r - 1.6) < 0.08) return "16:10";
            // Every portrait ratio, whatever its exact value, is labelled 9:16.
            if (r < 1) return "9:16";
            return "16:9";
        }

        /// <summary>
        /// 从 NotesPage 中第一个带文本的正文占位符提取备注纯文本。
        /// 备注形状可能为空或因版式而异；任何枚举异常均降级为空串而非整体失败。
        /// </summary>
        private static string ExtractSlideNotes(object slide)
        {
            try
            {
                object notesPage = ((dynamic)slide).NotesPage;
                try
                {
                    object shapes = ((dynamic)notesPage).Shapes;
                    try
                    {
                        int shapeCount = (int)((dynamic)shapes).Count;
                        // The COM Shapes collection is indexed from 1.
                        for (int i = 1; i <= shapeCount; i++)
                        {
                            object notesShape = ((dynamic)shapes)[i];
                            try
                            {
                                bool isBody = false;
                                // Reading PlaceholderFormat on a shape that is not a placeholder
                                // can throw. The empty catch leaves such shapes treated as not
                                // being the body.
                                try
                                {
                                    if ((int)((dynamic)notesShape).PlaceholderFormat.Type == 2) // ppPlaceholderBody
                                        isBody = true;
                                }
                                catch { }
                                if (isBody)
                                {
                                    // The first body placeholder that has text
                                    // wins, and the finally blocks still release every COM object
                                    // on return.
                                    if ((int)((dynamic)notesShape).HasTextFrame == MsoTrue
                                        && (int)((dynamic)notesShape).TextFrame.HasText == MsoTrue)
                                    {
                                        string text = Convert.ToString(((dynamic)notesShape).TextFrame.TextRange.Text);
                                        return text ?? "";
                                    }
                                }
                            }
                            finally { ReleaseComQuietly(ref notesShape); }
                        }
                    }
                    finally { ReleaseComQuietly(ref shapes); }
                }
                finally { ReleaseComQuietly(ref notesPage); }
            }
            catch { /* 备注形状缺失或 COM 异常时静默降级为空，不阻塞 catalog 主流程 */ }
            // Reached when no body placeholder holds text or when any COM call above fails.
            return "";
        }
    }
}
