/*
 * Builds a minimal PresentationML package as a zip for tests to open. Add collects SlideSpecs in a
 * fluent chain, and Sample gives the usual test deck. Write turns every part into an XML string
 * and stores it as a zip entry through Part, while content-type Overrides and presentation
 * relationships build up in StringBuilders across the slide loop. Each slide gets a slide part, a
 * notes slide and a rels file for each. [Content_Types].xml goes in last, once every Override is
 * known. Rel, RelsXml, Override, Sp and GroupProps produce the repeated fragments.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace PptWinAgent.Tests
{
    /// <summary>
    /// Writes a small .pptx package: a master, a layout, a theme, and slides with text, notes,
    /// hidden flags, click animations, an embedded video and a chosen font.
    /// </summary>
    public sealed class DeckBuilder
    {
        private const string P = "http://schemas.openxmlformats.org/presentationml/2006/main";
        private const string A = "http://schemas.openxmlformats.org/drawingml/2006/main";
        private const string R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        private const string Rels = "http://schemas.openxmlformats.org/package/2006/relationships";
        /// <summary>
        /// These namespace declarations go on the root element of each p: part: the slides, the
        /// notes, the presentation, the master and the layout.
        /// </summary>
        private const string Ns = "xmlns:p=\"" + P + "\" xmlns:a=\"" + A + "\" xmlns:r=\"" + R + "\"";

        public sealed class SlideSpec
        {
            /// <summary>
            /// A null Font leaves the runs without a latin typeface, so text falls back to the
            /// theme font.
            /// </summary>
            public string Title = "", Body = "", Notes = "", Font;
            public bool Hidden, Video;
            public int Clicks;
        }

        public readonly List<SlideSpec> Slides = new List<SlideSpec>();
        /// <summary>
        /// Sizes are in EMU, at 914400 to the inch, so the default is 13.333 by 7.5 inches, a 16:9
        /// slide.
        /// </summary>
        public long WidthEmu = 12192000, HeightEmu = 6858000;

        public DeckBuilder Add(string title, string body = "", string notes = "", bool hidden = false, int clicks = 0, bool video = false, string font = null)
        {
            // Values are not checked: a Clicks value of 0 or less writes no timing tree.
            Slides.Add(new SlideSpec { Title = title, Body = body, Notes = notes, Hidden = hidden, Clicks = clicks, Video = video, Font = font });
            return this;
        }

        /// <summary>Three visible slides and a hidden fourth, notes, clicks, a video and a missing font.</summary>
        public static DeckBuilder Sample()
        {
            return new DeckBuilder()
                .Add("Opening", "Welcome", "Greet the room", clicks: 2)
                .Add("Film", "", "Play the clip", video: true)
                .Add("Closing", "Thanks", "", clicks: 1, font: "Stage Missing Font")
                .Add("Backup", "Spare slide", "Only if asked", hidden: true);
        }

        public string Write(string path)
        {
            // The old file is deleted first because Create mode throws if the file already exists.
            if (File.Exists(path)) File.Delete(path);
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                // Defaults cover every .rels, .xml and .mp4 part by extension; each main part then
                // gets its own Override.
                var types = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Default Extension=\"mp4\" ContentType=\"video/mp4\"/>");
                types.Append(Override("/ppt/presentation.xml", "presentationml.presentation.main"));
                types.Append(Override("/ppt/slideMasters/slideMaster1.xml", "presentationml.slideMaster"));
                types.Append(Override("/ppt/slideLayouts/slideLayout1.xml", "presentationml.slideLayout"));
                types.Append(Override("/ppt/theme/theme1.xml", "theme"));
                // The package root relationship points at the presentation part.
                Part(zip, "_rels/.rels", RelsXml(Rel("rId1", "officeDocument", "ppt/presentation.xml")));

                // rId1 and rId2 go to the master and the theme, and slides use rId 10+i, so slide
                // 1 is rId11 and the ids never collide.
                var presRels = new StringBuilder(Rel("rId1", "slideMaster", "slideMasters/slideMaster1.xml") + Rel("rId2", "theme", "theme/theme1.xml"));
                var ids = new StringBuilder();
                for (int i = 1; i <= Slides.Count; i++)
                {
                    var s = Slides[i - 1];
                    presRels.Append(Rel("rId" + (10 + i), "slide", "slides/slide" + i + ".xml"));
                    // Slide ids start at 256, the lowest value PresentationML allows for a slide
                    // id.
                    ids.Append("<p:sldId id=\"" + (255 + i) + "\" r:id=\"rId" + (10 + i) + "\"/>");
                    types.Append(Override("/ppt/slides/slide" + i + ".xml", "presentationml.slide"));
                    types.Append(Override("/ppt/notesSlides/notesSlide" + i + ".xml", "presentationml.notesSlide"));
                    // Every slide has rId1 for the layout and rId2 for its notes; rId3 exists only
                    // for a video, matching the r:link that SlideXml writes.
                    string slideRels = Rel("rId1", "slideLayout", "../slideLayouts/slideLayout1.xml") + Rel("rId2", "notesSlide", "../notesSlides/notesSlide" + i + ".xml");
                    if (s.Video)
                    {
                        slideRels += Rel("rId3", "video", "../media/media" + i + ".mp4");
                        // The media entry is made directly instead of through Part because it
                        // holds bytes, not UTF-8 XML text.
                        var media = zip.CreateEntry("ppt/media/media" + i + ".mp4");
                        using (var stream = media.Open())
                        {
                            byte[] head = Encoding.ASCII.GetBytes("\0\0\0\x18" + "ftypmp42\0\0\0\0mp42isom\0\0\0\x08mdat stsd hvc1");
                            stream.Write(head, 0, head.Length);
                        }
                    }
                    Part(zip, "ppt/slides/_rels/slide" + i + ".xml.rels", RelsXml(slideRels));
                    Part(zip, "ppt/slides/slide" + i + ".xml", SlideXml(s));
                    Part(zip, "ppt/notesSlides/_rels/notesSlide" + i + ".xml.rels", RelsXml(Rel("rId1", "slide", "../slides/slide" + i + ".xml")));
                    // Each notes slide has a slide-image placeholder with no text body and a body
                    // placeholder with the notes; empty notes become one empty paragraph.
                    Part(zip, "ppt/notesSlides/notesSlide" + i + ".xml", "<p:notes " + Ns + "><p:cSld><p:spTree>" + GroupProps()
                        + Sp(2, "Slide Image", "<p:ph type=\"sldImg\"/>", null, null)
                        + Sp(3, "Notes", "<p:ph type=\"body\" idx=\"1\"/>", s.Notes, null) + "</p:spTree></p:cSld></p:notes>");
                }
                Part(zip, "ppt/_rels/presentation.xml.rels", RelsXml(presRels.ToString()));
                // The master id 2147483648 and the layout id 2147483649 sit at the lower bound
                // that PresentationML sets for these ids.
                Part(zip, "ppt/presentation.xml", "<p:presentation " + Ns + "><p:sldMasterIdLst><p:sldMasterId id=\"2147483648\" r:id=\"rId1\"/></p:sldMasterIdLst><p:sldIdLst>" + ids
                    + "</p:sldIdLst><p:sldSz cx=\"" + WidthEmu + "\" cy=\"" + HeightEmu + "\"/><p:notesSz cx=\"6858000\" cy=\"9144000\"/></p:presentation>");
                Part(zip, "ppt/slideMasters/_rels/slideMaster1.xml.rels", RelsXml(Rel("rId1", "slideLayout", "../slideLayouts/slideLayout1.xml") + Rel("rId2", "theme", "../theme/theme1.xml")));
                Part(zip, "ppt/slideMasters/slideMaster1.xml", "<p:sldMaster " + Ns + "><p:cSld><p:spTree>" + GroupProps() + "</p:spTree></p:cSld>"
                    + "<p:clrMap bg1=\"lt1\" tx1=\"dk1\" bg2=\"lt2\" tx2=\"dk2\" accent1=\"accent1\" accent2=\"accent2\" accent3=\"accent3\" accent4=\"accent4\" accent5=\"accent5\" accent6=\"accent6\" hlink=\"hlink\" folHlink=\"folHlink\"/>"
                    + "<p:sldLayoutIdLst><p:sldLayoutId id=\"2147483649\" r:id=\"rId1\"/></p:sldLayoutIdLst></p:sldMaster>");
                Part(zip, "ppt/slideLayouts/_rels/slideLayout1.xml.rels", RelsXml(Rel("rId1", "slideMaster", "../slideMasters/slideMaster1.xml")));
                Part(zip, "ppt/slideLayouts/slideLayout1.xml", "<p:sldLayout " + Ns + " type=\"blank\"><p:cSld name=\"Blank\"><p:spTree>" + GroupProps() + "</p:spTree></p:cSld></p:sldLayout>");
                Part(zip, "ppt/theme/theme1.xml", ThemeXml());
                // Written last, after the loop has appended the Overrides for every slide and
                // notes slide.
                Part(zip, "[Content_Types].xml", types.Append("</Types>").ToString());
            }
            return path;
        }

        private static string SlideXml(SlideSpec s)
        {
            var tree = new StringBuilder(GroupProps());
            tree.Append(Sp(2, "Title", "<p:ph type=\"title\"/>", s.Title, s.Font));
            // The title shape is always written, even when empty, while the body shape appears
            // only when there is body text.
            if (s.Body.Length > 0) tree.Append(Sp(3, "Body", "", s.Body, null));
            if (s.Video)
            {
                // The picture takes shape id 4, after title 2 and body 3, and links to rId3 from
                // the slide's rels.
                tree.Append("<p:pic><p:nvPicPr><p:cNvPr id=\"4\" name=\"Clip\"/><p:cNvPicPr/><p:nvPr><a:videoFile r:link=\"rId3\"/></p:nvPr></p:nvPicPr>"
                    + "<p:blipFill/><p:spPr><a:xfrm><a:off x=\"0\" y=\"0\"/><a:ext cx=\"4000000\" cy=\"2250000\"/></a:xfrm><a:prstGeom prst=\"rect\"><a:avLst/></a:prstGeom></p:spPr></p:pic>");
            }
            var timing = new StringBuilder();
            // One clickEffect node per click, with cTn ids from 10 up; Clicks = 2 writes ids 10
            // and 11 under the root node.
            if (s.Clicks > 0)
            {
                timing.Append("<p:timing><p:tnLst><p:par><p:cTn id=\"1\" dur=\"indefinite\" nodeType=\"tmRoot\"><p:childTnLst>");
                for (int c = 0; c < s.Clicks; c++)
                    timing.Append("<p:par><p:cTn id=\"" + (10 + c) + "\" presetID=\"1\" presetClass=\"entr\" fill=\"hold\" nodeType=\"clickEffect\"/></p:par>");
                timing.Append("</p:childTnLst></p:cTn></p:par></p:tnLst></p:timing>");
            }
            // A hidden slide gets show="0" on its root element.
            return "<p:sld " + Ns + (s.Hidden ? " show=\"0\"" : "") + "><p:cSld><p:spTree>" + tree + "</p:spTree></p:cSld>" + timing + "</p:sld>";
        }

        private static string Sp(int id, string name, string ph, string text, string font)
        {
            // A set font gives every run in the shape a latin typeface.
            string run = font == null ? "<a:rPr lang=\"en-US\"/>" : "<a:rPr lang=\"en-US\"><a:latin typeface=\"" + font + "\"/></a:rPr>";
            // Null text writes no text body at all. Otherwise each line split on '\n' becomes a
            // paragraph, and an empty line becomes a paragraph with no run; "a\n\nb" gives three
            // paragraphs with an empty one in the middle. SecurityElement.Escape keeps <, &,
            // quotes and the like from breaking the XML.
            string body = text == null ? "" : "<p:txBody><a:bodyPr/><a:lstStyle/>" + string.Concat(System.Array.ConvertAll(text.Split('\n'),
                line => "<a:p>" + (line.Length > 0 ? "<a:r>" + run + "<a:t>" + System.Security.SecurityElement.Escape(line) + "</a:t></a:r>" : "") + "</a:p>")) + "</p:txBody>";
            // Each shape is placed at y = id × 1000000 EMU, so the title (id 2) sits at 2000000
            // and the body (id 3) at 3000000 and they do not overlap.
            return "<p:sp><p:nvSpPr><p:cNvPr id=\"" + id + "\" name=\"" + name + "\"/><p:cNvSpPr/><p:nvPr>" + ph + "</p:nvPr></p:nvSpPr>"
                + "<p:spPr><a:xfrm><a:off x=\"457200\" y=\"" + (id * 1000000) + "\"/><a:ext cx=\"8000000\" cy=\"900000\"/></a:xfrm><a:prstGeom prst=\"rect\"><a:avLst/></a:prstGeom></p:spPr>" + body + "</p:sp>";
        }

        private static string GroupProps()
        {
            // This is the spTree's own group properties, with id 1, so placed shapes start at id
            // 2.
            return "<p:nvGrpSpPr><p:cNvPr id=\"1\" name=\"\"/><p:cNvGrpSpPr/><p:nvPr/></p:nvGrpSpPr><p:grpSpPr/>";
        }

        private static string ThemeXml()
        {
            var colors = new StringBuilder();
            foreach (var c in new[] { "dk1", "lt1", "dk2", "lt2", "accent1", "accent2", "accent3", "accent4", "accent5", "accent6", "hlink", "folHlink" })
                colors.Append("<a:" + c + "><a:srgbClr val=\"" + (c == "lt1" || c == "lt2" ? "FFFFFF" : "1F3864") + "\"/></a:" + c + ">");
            string font = "<a:latin typeface=\"DejaVu Sans\"/><a:ea typeface=\"\"/><a:cs typeface=\"\"/>";
            string fill = "<a:solidFill><a:schemeClr val=\"phClr\"/></a:solidFill>";
            string line = "<a:ln w=\"6350\">" + fill + "</a:ln>";
            string effect = "<a:effectStyle><a:effectLst/></a:effectStyle>";
            // The format scheme repeats each style three times, since each of these lists must
            // hold at least three entries.
            return "<a:theme xmlns:a=\"" + A + "\" name=\"Stage\"><a:themeElements><a:clrScheme name=\"Stage\">" + colors + "</a:clrScheme>"
                + "<a:fontScheme name=\"Stage\"><a:majorFont>" + font + "</a:majorFont><a:minorFont>" + font + "</a:minorFont></a:fontScheme>"
                + "<a:fmtScheme name=\"Stage\"><a:fillStyleLst>" + fill + fill + fill + "</a:fillStyleLst><a:lnStyleLst>" + line + line + line + "</a:lnStyleLst>"
                + "<a:effectStyleLst>" + effect + effect + effect + "</a:effectStyleLst><a:bgFillStyleLst>" + fill + fill + fill + "</a:bgFillStyleLst></a:fmtScheme>"
                + "</a:themeElements></a:theme>";
        }

        private static string Override(string part, string type)
        {
            // The type is appended to the officedocument prefix, so "theme" becomes
            // application/vnd.openxmlformats-officedocument.theme+xml.
            return "<Override PartName=\"" + part + "\" ContentType=\"application/vnd.openxmlformats-officedocument." + type + "+xml\"/>";
        }

        private static string Rel(string id, string type, string target)
        {
            // The type is appended to the relationships namespace, so "slide" becomes that
            // namespace followed by /slide.
            return "<Relationship Id=\"" + id + "\" Type=\"" + R + "/" + type + "\" Target=\"" + target + "\"/>";
        }

        private static string RelsXml(string body)
        {
            return "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Relationships xmlns=\"" + Rels + "\">" + body + "</Relationships>";
        }

        private static void Part(ZipArchive zip, string path, string xml)
        {
            var entry = zip.CreateEntry(path);
            // UTF8Encoding(false) writes no byte-order mark, so every part starts with its XML
            // text.
            using (var w = new StreamWriter(entry.Open(), new UTF8Encoding(false))) w.Write(xml);
        }
    }
}
