// Part of the PowerPoint stand-in (see Application.cs): an opened deck, its slides and shapes, read
// from the package by DeckReader; saving is handed to LibreOffice.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace PowerPoint
{
    public class Presentation : ServerObject
    {
        private const int PpSaveAsOpenXMLPresentation = 24;
        private const int PpSaveAsPDF = 32;
        internal readonly Deck Deck;
        internal readonly List<Slide> SlideList = new List<Slide>();

        internal Presentation(Server server, Deck deck) : base(server)
        {
            Deck = deck;
            for (int i = 0; i < deck.Slides.Count; i++) SlideList.Add(new Slide(server, deck.Slides[i], i + 1));
        }

        public string FullName => Call(() => Deck.FullName);

        public Slides Slides => Call(() => new Slides(this));

        public PageSetup PageSetup => Call(() => new PageSetup(this));

        /// <summary>
        /// Each read builds a new settings object, so values set through one read are gone at the
        /// next, unlike PowerPoint, which keeps them with the presentation.
        /// </summary>
        public SlideShowSettings SlideShowSettings => Call(() => new SlideShowSettings(this));

        public void SaveAs(string fileName, int format)
        {
            Call(() =>
            {
                // Only these two formats are accepted; other format values throw, whereas
                // PowerPoint can save to many more.
                if (format != PpSaveAsPDF && format != PpSaveAsOpenXMLPresentation)
                    throw new COMException("This file format is not available.", DeckReader.E_FAIL);
                string produced = DeckReader.ConvertWithLibreOffice(Deck.FullName, format == PpSaveAsPDF ? "pdf" : "pptx");
                File.Copy(produced, fileName, true);
            });
        }

        public void Close()
        {
            // Does nothing, unlike PowerPoint, which closes the presentation and its windows.
            Call(() => { });
        }
    }

    public class Slides : ServerObject
    {
        private readonly Presentation _pres;

        internal Slides(Presentation pres) : base(pres.S)
        {
            _pres = pres;
        }

        public int Count => Call(() => _pres.SlideList.Count);

        public Slide this[int index] => Call(() => _pres.SlideList[index - 1]);
    }

    public class PageSetup : ServerObject
    {
        private readonly Presentation _pres;

        internal PageSetup(Presentation pres) : base(pres.S)
        {
            _pres = pres;
        }

        public float SlideWidth => Call(() => _pres.Deck.Width);

        public float SlideHeight => Call(() => _pres.Deck.Height);
    }

    public class SlideShowSettings : ServerObject
    {
        private readonly Presentation _pres;

        internal SlideShowSettings(Presentation pres) : base(pres.S)
        {
            _pres = pres;
        }

        public int ShowType { get; set; }
        public int ShowPresenterView { get; set; }
        public int LoopUntilStopped { get; set; }
        public int RangeType { get; set; }

        public SlideShowWindow Run()
        {
            // ShowType, ShowPresenterView, LoopUntilStopped and RangeType are ignored here,
            // whereas PowerPoint applies them when the show starts.
            return Call(() =>
            {
                var window = new SlideShowWindow(_pres);
                S.ShowWindows.Add(window);
                return window;
            });
        }
    }

    public class Slide : ServerObject
    {
        internal readonly SlideData Data;
        private readonly int _index;

        internal Slide(Server server, SlideData data, int index) : base(server)
        {
            Data = data;
            _index = index;
        }

        public int SlideIndex => Call(() => _index);

        public Shapes Shapes => Call(() => new Shapes(S, Data.Shapes));

        public NotesPage NotesPage => Call(() => new NotesPage(S, Data.Notes));

        public SlideShowTransition SlideShowTransition => Call(() => new SlideShowTransition(S, Data.Hidden));

        /// <summary>A blank image of the asked size: slides are not rendered.</summary>
        public void Export(string fileName, string filterName, int scaleWidth, int scaleHeight)
        {
            Call(() =>
            {
                using (var bmp = new Bitmap(scaleWidth, scaleHeight))
                {
                    using (var g = Graphics.FromImage(bmp)) g.Clear(Color.White);
                    // The filterName argument is ignored and the file is always written as JPEG,
                    // unlike PowerPoint, which uses the named filter.
                    bmp.Save(fileName, ImageFormat.Jpeg);
                }
            });
        }
    }

    public class NotesPage : ServerObject
    {
        private readonly List<ShapeData> _shapes;

        internal NotesPage(Server server, List<ShapeData> shapes) : base(server)
        {
            _shapes = shapes;
        }

        public Shapes Shapes => Call(() => new Shapes(S, _shapes));
    }

    public class SlideShowTransition : ServerObject
    {
        private readonly bool _hidden;

        internal SlideShowTransition(Server server, bool hidden) : base(server)
        {
            _hidden = hidden;
        }

        public int Hidden => Call(() => _hidden ? -1 : 0);
    }

    public class Shapes : ServerObject
    {
        private readonly List<ShapeData> _shapes;

        internal Shapes(Server server, List<ShapeData> shapes) : base(server)
        {
            _shapes = shapes;
        }

        public int Count => Call(() => _shapes.Count);

        public Shape this[int index] => Call(() => new Shape(S, _shapes[index - 1]));
    }

    public class Shape : ServerObject
    {
        private readonly ShapeData _data;

        internal Shape(Server server, ShapeData data) : base(server)
        {
            _data = data;
        }

        public int Type => Call(() => _data.Type);

        public int Id => Call(() => _data.Id);

        public int HasTextFrame => Call(() => _data.HasTextFrame ? -1 : 0);

        public TextFrame TextFrame => Call(() => new TextFrame(S, _data.Text));

        public PlaceholderFormat PlaceholderFormat => Call(() =>
        {
            if (_data.PlaceholderType == 0) throw new COMException("This shape is not a placeholder.", DeckReader.E_FAIL);
            return new PlaceholderFormat(S, _data.PlaceholderType);
        });
    }

    public class PlaceholderFormat : ServerObject
    {
        private readonly int _type;

        internal PlaceholderFormat(Server server, int type) : base(server)
        {
            _type = type;
        }

        public int Type => Call(() => _type);
    }

    public class TextFrame : ServerObject
    {
        private readonly string _text;

        internal TextFrame(Server server, string text) : base(server)
        {
            _text = text ?? "";
        }

        public int HasText => Call(() => _text.Length > 0 ? -1 : 0);

        public TextRange TextRange => Call(() => new TextRange(S, _text));
    }

    public class TextRange : ServerObject
    {
        private readonly string _text;

        internal TextRange(Server server, string text) : base(server)
        {
            _text = text;
        }

        public string Text => Call(() => _text);
    }
}
