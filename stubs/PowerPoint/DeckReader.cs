// Part of the PowerPoint stand-in (see Application.cs): reads a .pptx, .ppsx or .pptm package
// itself, and has LibreOffice convert legacy decks and save copies.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml;

namespace PowerPoint
{
    internal sealed class Deck
    {
        public string FullName;
        public float Width, Height;
        public List<SlideData> Slides = new List<SlideData>();
    }

    internal sealed class SlideData
    {
        public bool Hidden;
        public int Clicks;
        public List<ShapeData> Shapes = new List<ShapeData>();
        public List<ShapeData> Notes = new List<ShapeData>();
    }

    internal sealed class ShapeData
    {
        public int Id, Type, PlaceholderType;
        public bool HasTextFrame;
        public string Text = "";
    }

    internal static class DeckReader
    {
        public const int E_FAIL = unchecked((int)0x80004005);
        private const int MsoAutoShape = 1, MsoPicture = 13, MsoPlaceholder = 14, MsoMedia = 16;
        private const string RelNs = "http://schemas.openxmlformats.org/package/2006/relationships";
        private const float EmuPerPoint = 12700f;

        private static readonly Dictionary<string, int> PlaceholderTypes = new Dictionary<string, int>
        {
            {"title", 1}, {"body", 2}, {"ctrTitle", 3}, {"subTitle", 4}, {"obj", 7}, {"sldNum", 13}, {"hdr", 14}, {"ftr", 15}, {"dt", 16}, {"pic", 18}
        };

        private static XmlNamespaceManager Namespaces(XmlDocument doc)
        {
            var ns = new XmlNamespaceManager(doc.NameTable);
            ns.AddNamespace("p", "http://schemas.openxmlformats.org/presentationml/2006/main");
            ns.AddNamespace("a", "http://schemas.openxmlformats.org/drawingml/2006/main");
            ns.AddNamespace("r", "http://schemas.openxmlformats.org/officeDocument/2006/relationships");
            ns.AddNamespace("p14", "http://schemas.microsoft.com/office/powerpoint/2010/main");
            ns.AddNamespace("rel", RelNs);
            return ns;
        }

        public static Deck Read(string fileName)
        {
            string ext = (Path.GetExtension(fileName) ?? "").ToLowerInvariant();
            try
            {
                string package = ext == ".ppt" || ext == ".pps" ? ConvertWithLibreOffice(fileName, "pptx") : fileName;
                using (var zip = ZipFile.OpenRead(package))
                {
                    var deck = ReadPackage(zip);
                    deck.FullName = Path.GetFullPath(fileName);
                    return deck;
                }
            }
            catch (Exception ex) when (!(ex is COMException))
            {
                throw new COMException("PowerPoint can't read " + fileName + ". " + ex.Message, E_FAIL);
            }
        }

        private static Deck ReadPackage(ZipArchive zip)
        {
            var deck = new Deck();
            var pres = Load(zip, "ppt/presentation.xml");
            var ns = Namespaces(pres);
            var size = (XmlElement)pres.SelectSingleNode("/p:presentation/p:sldSz", ns);
            deck.Width = long.Parse(size.GetAttribute("cx"), CultureInfo.InvariantCulture) / EmuPerPoint;
            deck.Height = long.Parse(size.GetAttribute("cy"), CultureInfo.InvariantCulture) / EmuPerPoint;
            var rels = Relationships(zip, "ppt/presentation.xml");
            foreach (XmlElement id in pres.SelectNodes("/p:presentation/p:sldIdLst/p:sldId", ns))
            {
                string slidePath = rels[id.GetAttribute("id", ns.LookupNamespace("r"))];
                deck.Slides.Add(ReadSlide(zip, slidePath));
            }
            return deck;
        }

        private static SlideData ReadSlide(ZipArchive zip, string path)
        {
            var doc = Load(zip, path);
            var ns = Namespaces(doc);
            var slide = new SlideData();
            string show = doc.DocumentElement.GetAttribute("show");
            slide.Hidden = show == "0" || show == "false";
            slide.Clicks = doc.SelectNodes("//p:cTn[@nodeType='clickEffect']", ns).Count;
            slide.Shapes = ReadShapes(doc, ns);
            string notes = Relationships(zip, path).Where(r => r.Value.Contains("/notesSlides/")).Select(r => r.Value).FirstOrDefault();
            if (notes != null)
            {
                var notesDoc = Load(zip, notes);
                slide.Notes = ReadShapes(notesDoc, Namespaces(notesDoc));
            }
            return slide;
        }

        private static List<ShapeData> ReadShapes(XmlDocument doc, XmlNamespaceManager ns)
        {
            var shapes = new List<ShapeData>();
            foreach (XmlElement el in doc.SelectNodes("/*/p:cSld/p:spTree/*[p:nvSpPr or p:nvPicPr or p:nvGraphicFramePr or p:nvGrpSpPr or p:nvCxnSpPr]", ns))
            {
                var nv = (XmlElement)el.FirstChild;
                var shape = new ShapeData();
                shape.Id = int.Parse(((XmlElement)nv.SelectSingleNode("p:cNvPr", ns)).GetAttribute("id"), CultureInfo.InvariantCulture);
                var ph = (XmlElement)nv.SelectSingleNode("p:nvPr/p:ph", ns);
                bool media = nv.SelectSingleNode("p:nvPr/a:videoFile | p:nvPr/a:audioFile | p:nvPr//p14:media", ns) != null;
                if (ph != null)
                {
                    int phType;
                    shape.PlaceholderType = PlaceholderTypes.TryGetValue(ph.HasAttribute("type") ? ph.GetAttribute("type") : "obj", out phType) ? phType : 7;
                }
                shape.Type = media ? MsoMedia : ph != null ? MsoPlaceholder : el.LocalName == "pic" ? MsoPicture : MsoAutoShape;
                shape.HasTextFrame = el.LocalName == "sp";
                var paragraphs = el.SelectNodes("p:txBody/a:p", ns).Cast<XmlElement>()
                    .Select(p => string.Concat(p.SelectNodes(".//a:t", ns).Cast<XmlNode>().Select(t => t.InnerText)));
                shape.Text = string.Join("\r", paragraphs);
                shapes.Add(shape);
            }
            return shapes;
        }

        private static XmlDocument Load(ZipArchive zip, string path)
        {
            var entry = zip.GetEntry(path);
            if (entry == null) throw new InvalidDataException("The package has no part " + path);
            var doc = new XmlDocument { XmlResolver = null };
            using (var stream = entry.Open()) doc.Load(stream);
            return doc;
        }

        /// <summary>Relationship id to the target part's full path inside the package.</summary>
        private static Dictionary<string, string> Relationships(ZipArchive zip, string partPath)
        {
            string dir = partPath.Contains("/") ? partPath.Substring(0, partPath.LastIndexOf('/')) : "";
            string relsPath = (dir.Length > 0 ? dir + "/" : "") + "_rels/" + partPath.Substring(dir.Length).TrimStart('/') + ".rels";
            var map = new Dictionary<string, string>();
            if (zip.GetEntry(relsPath) == null) return map;
            var doc = Load(zip, relsPath);
            foreach (XmlElement rel in doc.GetElementsByTagName("Relationship", RelNs))
            {
                if (rel.GetAttribute("TargetMode") == "External") continue;
                map[rel.GetAttribute("Id")] = ResolvePart(dir, rel.GetAttribute("Target"));
            }
            return map;
        }

        private static string ResolvePart(string dir, string target)
        {
            if (target.StartsWith("/")) return target.Substring(1);
            var parts = new List<string>(dir.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries));
            foreach (string seg in target.Split('/'))
            {
                if (seg == "..") { if (parts.Count > 0) parts.RemoveAt(parts.Count - 1); }
                else if (seg != "." && seg.Length > 0) parts.Add(seg);
            }
            return string.Join("/", parts);
        }

        /// <summary>
        /// Has LibreOffice write the file as the given format ("pptx" or "pdf") and returns the path
        /// of what it wrote.
        /// </summary>
        public static string ConvertWithLibreOffice(string source, string format)
        {
            string work = Path.Combine(Path.GetTempPath(), "powerpoint-standin-convert-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(work);
            string profile = new Uri(Path.Combine(work, "profile")).AbsoluteUri;
            var start = new ProcessStartInfo("soffice",
                "--headless --norestore \"-env:UserInstallation=" + profile + "\" --convert-to " + format
                + " --outdir \"" + work + "\" \"" + Path.GetFullPath(source) + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (var soffice = Process.Start(start))
            {
                soffice.StandardOutput.ReadToEnd();
                soffice.StandardError.ReadToEnd();
                if (!soffice.WaitForExit(180000)) soffice.Kill();
            }
            string produced = Path.Combine(work, Path.GetFileNameWithoutExtension(source) + "." + format);
            if (!File.Exists(produced)) throw new COMException("PowerPoint can't convert " + source + ".", E_FAIL);
            return produced;
        }
    }
}
