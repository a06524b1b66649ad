/*
 * Checks a PowerPoint OOXML package for risks that show up when it is played on another Windows
 * machine: a VBA project, fonts named in slide and theme XML that are not installed here, external
 * media links whose local target is absent, and embedded videos whose codec or container is
 * flagged. InspectOoxmlStatic opens the zip once and sends each entry, by its path, to the
 * matching check. Entries under ppt/media go to InspectEmbeddedVideoEntry, which reads the entry's
 * bytes looking for codec tokens and returns either a warning dictionary or null. Font names are
 * collected during the scan and compared with the installed set only after the archive is closed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Xml;

namespace PptWinAgent
{
    public sealed partial class PowerPointController : IDisposable
    {
        /// <summary>
        /// Compared case-insensitively. An entry with any other extension is never read and never
        /// produces a warning.
        /// </summary>
        private static readonly HashSet<string> VideoMediaExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".mp4", ".mov", ".m4v", ".mkv", ".flv", ".webm", ".wmv", ".avi", ".mpg", ".mpeg"
        };

        /// <summary>
        /// Works on raw slide text, so it captures the value of every typeface attribute on any
        /// element, including empty values.
        /// </summary>
        private static readonly Regex TypefaceRegex = new Regex("typeface=\"([^\"]*)\"", RegexOptions.Compiled);

        /// <summary>
        /// Returns null for extensions outside the video set. It also returns null for .mp4 or .m4v
        /// entries where no flagged codec and no QuickTime brand are found. Every other listed
        /// extension always yields a warning.
        /// </summary>
        private static Dictionary<string, object> InspectEmbeddedVideoEntry(ZipArchiveEntry entry)
        {
            var name = Path.GetFileName(entry.FullName) ?? entry.FullName;
            var ext = (Path.GetExtension(name) ?? "").ToLowerInvariant();
            if (!VideoMediaExtensions.Contains(ext))
            {
                return null;
            }

            var qtSig = false;
            var hasHevc = false;
            var hasAv1 = false;
            var hasVp9 = false;
            var hasProRes = false;
            try
            {
                using (var inp = entry.Open())
                {
                    // The first pass reads up to 256 KiB from the start of the entry. Read may
                    // return fewer bytes than asked, so the loop repeats until the buffer is full
                    // or the stream ends, and total holds the bytes actually read.
                    var buf = new byte[262144];
                    var total = 0;
                    while (total < buf.Length)
                    {
                        var r = inp.Read(buf, total, buf.Length - total);
                        if (r <= 0)
                        {
                            break;
                        }
                        total += r;
                    }

                    // A QuickTime brand in the header makes an .mp4 or .m4v entry be labeled and
                    // treated as QuickTime below.
                    qtSig = ContainsAsciiToken(buf, total, "ftypqt");
                    ScanMp4CodecTokens(buf, total, ref hasHevc, ref hasProRes, ref hasAv1, ref hasVp9);

                    // The rest of the file is streamed only when the header showed no flagged
                    // codec and the container is MP4-family, because codec tokens can lie past the
                    // first 256 KiB.
                    if (!hasHevc && !hasAv1 && !hasVp9 && !hasProRes)
                    {
                        var isMp4Family = ext == ".mp4" || ext == ".mov" || ext == ".m4v";
                        if (isMp4Family)
                        {
                            var chunk = new byte[262144];
                            // keep holds up to 8 bytes carried over from the previous read plus
                            // one full chunk, so a short token split across two reads is still
                            // matched.
                            var keep = new byte[262144 + 8];
                            var tail = Math.Min(8, total);
                            if (tail > 0)
                            {
                                Buffer.BlockCopy(buf, total - tail, keep, 0, tail);
                            }

                            // For entries larger than 512 MiB on a seekable stream, the scan jumps
                            // to the last 4 MiB, never moving back before bytes already read.
                            // Example: a 1 GiB entry seeks to offset 1020 MiB. The carried tail is
                            // dropped because it is no longer adjacent to the next read.
                            if (entry.Length > 512L * 1024L * 1024L && inp.CanSeek)
                            {
                                var skipTo = Math.Max(total, entry.Length - 4L * 1024L * 1024L);
                                inp.Seek(skipTo, SeekOrigin.Begin);
                                tail = 0;
                            }

                            // Counts the bytes consumed, starting with the first pass; bytes
                            // skipped by a seek are not counted.
                            var streamed = (long)total;
                            int read;
                            while ((read = inp.Read(chunk, 0, chunk.Length)) > 0)
                            {
                                // The new chunk is placed after the carried bytes. span is at most
                                // 8 + 262144, which fits keep exactly.
                                Buffer.BlockCopy(chunk, 0, keep, tail, read);
                                var span = tail + read;
                                ScanMp4CodecTokens(keep, span, ref hasHevc, ref hasProRes, ref hasAv1, ref hasVp9);
                                if (hasHevc || hasAv1 || hasVp9 || hasProRes)
                                {
                                    break;
                                }

                                // Moves the last (up to) 8 bytes of this window to the front,
                                // where the next read will join them.
                                tail = Math.Min(8, span);
                                Buffer.BlockCopy(keep, span - tail, keep, 0, tail);
                                streamed += read;
                                // A stream that cannot seek stops after 512 MiB have been read in
                                // total, so a huge entry is not decompressed to its end.
                                if (!inp.CanSeek && streamed >= 512L * 1024L * 1024L)
                                {
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
                // Best-effort probe only.
            }

            // If reading threw, the flags keep whatever was found before the failure, and the
            // extension rules below still apply. Branches are checked in priority order and the
            // first match wins. Example: a .mov entry containing HEVC reports "QuickTime / HEVC
            // (H.265)" rather than the plain QuickTime rule.
            string codec = null;
            string level = null;
            string advice = null;
            if (hasProRes)
            {
                codec = (ext == ".mov" || qtSig) ? "QuickTime / Apple ProRes" : "Apple ProRes";
                level = "ERROR";
                advice = "Windows PowerPoint 无法原生解码 Apple ProRes 视频，极易黑屏无画面，请立刻转码为 H.264 MP4";
            }
            else if (hasHevc)
            {
                codec = (ext == ".mov" || qtSig) ? "QuickTime / HEVC (H.265)" : "HEVC (H.265)";
                level = "ERROR";
                advice = "会场 Windows 电脑常缺少 HEVC 编解码器会导致视频黑屏，请在试片室或点击一键修复转码为 H.264 (AVC) MP4";
            }
            else if (hasAv1)
            {
                codec = "AV1 (av01)";
                level = "ERROR";
                advice = "会场 Windows 电脑常缺少 AV1 编解码扩展会导致视频黑屏或绿屏，请点击一键修复转码为 H.264 (AVC) MP4";
            }
            else if (hasVp9)
            {
                codec = "VP9 (vp09)";
                // VP9 and the older containers are rated WARN; every other match is rated ERROR.
                level = "WARN";
                advice = "部分会场 Windows PowerPoint 无法原生解码 VP9 视频，建议点击一键修复转码为 H.264 (AVC) MP4";
            }
            else if (ext == ".mov" || qtSig)
            {
                codec = "QuickTime (.mov)";
                level = "ERROR";
                advice = "Mac 导出的 .mov 视频在 Windows PowerPoint 存在极高黑屏/无声风险，建议转码为 H.264 MP4";
            }
            else if (ext == ".mkv" || ext == ".flv" || ext == ".webm")
            {
                codec = ext.TrimStart('.').ToUpperInvariant();
                level = "ERROR";
                advice = "Windows PowerPoint 原生不支持 " + ext + " 视频封装，请转码为 H.264 MP4";
            }
            else if (ext == ".wmv" || ext == ".avi" || ext == ".mpg" || ext == ".mpeg")
            {
                codec = ext.TrimStart('.').ToUpperInvariant();
                level = "WARN";
                advice = "老旧视频格式 " + ext + " 在部分高分屏 Windows 电脑可能卡顿或有声无画，建议试片实播验证或转 H.264 MP4";
            }

            // Reached only by .mp4 or .m4v entries with nothing flagged.
            if (codec == null)
            {
                return null;
            }

            var dict = new Dictionary<string, object>();
            dict["file"] = name;
            dict["ext"] = ext.TrimStart('.');
            dict["codec"] = codec;
            dict["level"] = level;
            dict["advice"] = advice;
            // The value is the entry's uncompressed length, taken from the zip directory.
            dict["sizeBytes"] = entry.Length;
            return dict;
        }

        /// <summary>
        /// All out lists are non-null on return. For any extension other than .pptx, .ppsx or
        /// .pptm, the method returns them empty with hasMacros false, and the file is never opened.
        /// </summary>
        private static void InspectOoxmlStatic(string filePath, out bool hasMacros, out List<string> missingFonts, out List<string> linkedMediaMissing, out List<Dictionary<string, object>> videoCodecWarnings)
        {
            hasMacros = false;
            missingFonts = new List<string>();
            linkedMediaMissing = new List<string>();
            videoCodecWarnings = new List<Dictionary<string, object>>();

            var ext = (Path.GetExtension(filePath) ?? "").ToLowerInvariant();
            if (ext != ".pptx" && ext != ".ppsx" && ext != ".pptm")
            {
                return;
            }

            // Each family is stored under its Name and also under its English (LCID 1033) name, so
            // a deck that uses either form of the name matches.
            var installedFonts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using (var ifc = new System.Drawing.Text.InstalledFontCollection())
                {
                    foreach (var ff in ifc.Families)
                    {
                        installedFonts.Add(ff.Name);
                        try
                        {
                            var loc = ff.GetName(1033);
                            if (!string.IsNullOrEmpty(loc))
                            {
                                installedFonts.Add(loc);
                            }
                        }
                        catch
                        {
                            // Locale lookup is best-effort only.
                        }
                    }
                }
            }
            catch
            {
                // Font enumeration can fail on minimal Windows Server installs; skip the report rather than abort inspect.
            }

            var embeddedFonts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Base folder for resolving relative link targets.
            var dir = Path.GetDirectoryName(filePath) ?? "";

            try
            {
                using (var zip = ZipFile.OpenRead(filePath))
                {
                    foreach (var entry in zip.Entries)
                    {
                        // Backslashes are converted to forward slashes so the path prefix tests
                        // below also match archives that store backslash separators.
                        var path = entry.FullName.Replace('\\', '/');
                        // Macros are detected by this part being present, whatever the file
                        // extension is.
                        if (path.Equals("ppt/vbaProject.bin", StringComparison.OrdinalIgnoreCase))
                        {
                            hasMacros = true;
                            continue;
                        }

                        // Every media entry is handed to the video probe; entries that are not
                        // video return null and are skipped.
                        if (path.StartsWith("ppt/media/", StringComparison.OrdinalIgnoreCase))
                        {
                            var warn = InspectEmbeddedVideoEntry(entry);
                            if (warn != null)
                            {
                                videoCodecWarnings.Add(warn);
                            }
                            continue;
                        }

                        // Because slide relationship parts live under ppt/slides/_rels/, they do
                        // not match the ppt/slides/slide prefix. Names starting with '+' are OOXML
                        // theme-font references such as +mj-lt, not real font names.
                        if (path.StartsWith("ppt/slides/slide", StringComparison.OrdinalIgnoreCase) && path.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                        {
                            using (var reader = new StreamReader(entry.Open()))
                            {
                                var xml = reader.ReadToEnd();
                                var matches = TypefaceRegex.Matches(xml);
                                foreach (Match match in matches)
                                {
                                    var typeface = match.Groups[1].Value;
                                    if (!string.IsNullOrEmpty(typeface) && !typeface.StartsWith("+"))
                                    {
                                        embeddedFonts.Add(typeface);
                                    }
                                }
                            }
                            continue;
                        }

                        if (path.StartsWith("ppt/theme/theme", StringComparison.OrdinalIgnoreCase) && path.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                        {
                            using (var stream = entry.Open())
                            {
                                var themeXml = new XmlDocument();
                                // With no resolver set, loading never fetches external DTDs or
                                // entities.
                                themeXml.XmlResolver = null;
                                themeXml.Load(stream);
                                var names = new[] { "a:latin", "a:ea" };
                                foreach (var tag in names)
                                {
                                    // Tag names are matched by their qualified name, so the a:
                                    // prefix must appear literally in the theme XML.
                                    var nodes = themeXml.GetElementsByTagName(tag);
                                    foreach (XmlNode node in nodes)
                                    {
                                        if (node.Attributes == null)
                                        {
                                            continue;
                                        }

                                        var typeface = node.Attributes["typeface"];
                                        if (typeface != null && !string.IsNullOrEmpty(typeface.Value) && !typeface.Value.StartsWith("+"))
                                        {
                                            embeddedFonts.Add(typeface.Value);
                                        }
                                    }
                                }
                            }
                            continue;
                        }

                        // Only slide relationship parts are checked for external media, not parts
                        // belonging to layouts or masters.
                        if (path.StartsWith("ppt/slides/_rels/", StringComparison.OrdinalIgnoreCase) && path.EndsWith(".rels", StringComparison.OrdinalIgnoreCase))
                        {
                            using (var stream = entry.Open())
                            {
                                var rels = new XmlDocument();
                                rels.XmlResolver = null;
                                rels.Load(stream);
                                var nodes = rels.GetElementsByTagName("Relationship");
                                foreach (XmlNode node in nodes)
                                {
                                    if (node.Attributes == null)
                                    {
                                        continue;
                                    }

                                    var targetMode = node.Attributes["TargetMode"];
                                    var type = node.Attributes["Type"];
                                    var target = node.Attributes["Target"];
                                    // Internal relationships point inside the package and cannot
                                    // be missing on disk.
                                    if (targetMode == null || !string.Equals(targetMode.Value, "External", StringComparison.OrdinalIgnoreCase))
                                    {
                                        continue;
                                    }

                                    if (type == null || target == null)
                                    {
                                        continue;
                                    }

                                    var relType = type.Value.ToLowerInvariant();
                                    // A substring test on the relationship Type URI, so any type
                                    // whose URI contains video, audio or media counts.
                                    if (!relType.Contains("video") && !relType.Contains("audio") && !relType.Contains("media"))
                                    {
                                        continue;
                                    }

                                    var t = target.Value;
                                    var exists = false;
                                    try
                                    {
                                        if (t.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
                                        {
                                            exists = File.Exists(new Uri(t).LocalPath);
                                        }
                                        else if (!t.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !t.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                                        {
                                            // A relative target is resolved against the deck's
                                            // folder. Example: the target clips/a.mp4 next to
                                            // talks/deck.pptx is checked as talks/clips/a.mp4.
                                            var candidate = Path.IsPathRooted(t) ? t : Path.Combine(dir, t);
                                            exists = File.Exists(candidate);
                                        }
                                        else
                                        {
                                            exists = true; // Web link; do not treat as missing local file.
                                        }
                                    }
                                    catch
                                    {
                                        // A malformed URI or a path with invalid characters is
                                        // counted as missing.
                                        exists = false;
                                    }

                                    if (!exists)
                                    {
                                        // The raw target text is recorded, so the same link used
                                        // on several slides appears once per occurrence.
                                        linkedMediaMissing.Add(t);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, such as a corrupt zip or malformed XML, stops the scan of the
                // remaining entries. The lists keep everything gathered before that point.
                JsonCodec.Log("InspectOoxmlStatic warning: " + ex.Message);
            }

            // If font enumeration failed or found no fonts, no font is reported as missing, rather
            // than reporting every font in the deck.
            if (installedFonts.Count > 0)
            {
                foreach (var font in embeddedFonts)
                {
                    if (!installedFonts.Contains(font))
                    {
                        missingFonts.Add(font);
                    }
                }
                // Needs no de-duplication, because embeddedFonts already merges names that differ
                // only by case.
                missingFonts.Sort(StringComparer.OrdinalIgnoreCase);
            }
        }
    }
}
