// Part of the PowerPoint stand-in (see Application.cs): a running slide show, whose window is made
// through the Windows API (the stand-in in stubs/win32 off Windows) with PowerPoint's class name,
// whose window procedure takes the keys of a slide show.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace PowerPoint
{
    public class SlideShowWindow : ServerObject
    {
        private const uint WS_VISIBLE = 0x10000000;
        private readonly Presentation _pres;
        private readonly SlideShowView _view;
        private IntPtr _hwnd;

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateWindowExW(uint exStyle, string className, string windowName, uint style,
            int x, int y, int width, int height, IntPtr parent, IntPtr menu, IntPtr instance, IntPtr param);

        [DllImport("user32.dll")]
        private static extern bool DestroyWindow(IntPtr hWnd);

        private delegate IntPtr WndProc(IntPtr hWnd, uint msg, UIntPtr wParam, IntPtr lParam);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WNDCLASSW
        {
            public uint style;
            public WndProc lpfnWndProc;
            public int cbClsExtra, cbWndExtra;
            public IntPtr hInstance, hIcon, hCursor, hbrBackground;
            public string lpszMenuName, lpszClassName;
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern ushort RegisterClassW(ref WNDCLASSW wc);

        private const uint WM_KEYDOWN = 0x100;
        private static readonly Dictionary<IntPtr, SlideShowWindow> Open = new Dictionary<IntPtr, SlideShowWindow>();
        private static WndProc _classProc;

        internal SlideShowWindow(Presentation pres) : base(pres.S)
        {
            _pres = pres;
            _view = new SlideShowView(this, pres);
            lock (Open)
            {
                if (_classProc == null)
                {
                    _classProc = OnMessage;
                    var wc = new WNDCLASSW { lpfnWndProc = _classProc, lpszClassName = "screenClass" };
                    RegisterClassW(ref wc);
                }
                // The stub's window is always 1920 by 1080 at the screen origin, whatever the
                // monitor; PowerPoint sizes its show window to the monitor it runs on.
                _hwnd = CreateWindowExW(0, "screenClass", "PowerPoint Slide Show", WS_VISIBLE, 0, 0, 1920, 1080,
                    IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
                Open[_hwnd] = this;
            }
        }

        /// <summary>The keys of PowerPoint's slide show: next, previous, end, and black screen.</summary>
        private static IntPtr OnMessage(IntPtr hWnd, uint msg, UIntPtr wParam, IntPtr lParam)
        {
            SlideShowWindow window;
            lock (Open)
            {
                if (msg != WM_KEYDOWN || !Open.TryGetValue(hWnd, out window)) return IntPtr.Zero;
            }
            try
            {
                // Only the next, previous, end and black-screen keys act in this stub;
                // PowerPoint's show also has white-screen keys, which do nothing here.
                switch ((int)wParam.ToUInt32())
                {
                    case 0x27: case 0x28: case 0x20: case 0x22: window._view.Next(); break;
                    case 0x25: case 0x26: case 0x21: window._view.Previous(); break;
                    case 0x1B: window._view.Exit(); break;
                    case 0x42: case 0xBE: window._view.ToggleBlack(); break;
                }
            }
            catch (COMException)
            {
                // The server has gone; its window answers nothing.
            }
            return IntPtr.Zero;
        }

        public int HWND => Call(() => (int)_hwnd.ToInt64());

        public SlideShowView View => Call(() => _view);

        public Presentation Presentation => Call(() => _pres);

        /// <summary>Ends the show: the window goes and SlideShowWindows no longer holds it.</summary>
        internal void Close()
        {
            _view.Done = true;
            lock (Open)
            {
                if (_hwnd != IntPtr.Zero) DestroyWindow(_hwnd);
                Open.Remove(_hwnd);
                _hwnd = IntPtr.Zero;
            }
            S.ShowWindows.Remove(this);
        }
    }

    public class SlideShowView : ServerObject
    {
        private const int PpSlideShowRunning = 1, PpSlideShowBlackScreen = 3, PpSlideShowDone = 5;
        private readonly SlideShowWindow _window;
        private readonly Presentation _pres;
        private readonly Dictionary<int, Player> _players = new Dictionary<int, Player>();
        private int _slide;
        private int _click;
        private bool _black;
        internal bool Done;

        internal SlideShowView(SlideShowWindow window, Presentation pres) : base(pres.S)
        {
            _window = window;
            _pres = pres;
            _slide = NextVisible(0);
            if (_slide == 0) _slide = 1;
        }

        private int Total => _pres.SlideList.Count;

        private SlideData Data(int index)
        {
            return _pres.SlideList[index - 1].Data;
        }

        private int NextVisible(int from)
        {
            for (int i = from + 1; i <= Total; i++) if (!Data(i).Hidden) return i;
            return 0;
        }

        private int PreviousVisible(int from)
        {
            for (int i = from - 1; i >= 1; i--) if (!Data(i).Hidden) return i;
            return 0;
        }

        /// <summary>The slide's place among the visible slides.</summary>
        public int CurrentShowPosition => Call(() =>
        {
            int position = 0;
            for (int i = 1; i <= _slide; i++) if (!Data(i).Hidden || i == _slide) position++;
            return position;
        });

        public Slide Slide => Call(() => _pres.SlideList[_slide - 1]);

        public int State => Call(() => Done ? PpSlideShowDone : _black ? PpSlideShowBlackScreen : PpSlideShowRunning);

        public int GetClickIndex()
        {
            return Call(() => _click);
        }

        public int GetClickCount()
        {
            return Call(() => Data(_slide).Clicks);
        }

        public void Next()
        {
            Call(() =>
            {
                if (_click < Data(_slide).Clicks) { _click++; return; }
                int next = NextVisible(_slide);
                // In this stub, going past the last click of the last visible slide closes the
                // show at once; PowerPoint by default first shows a black end-of-show screen and
                // closes on the next advance.
                if (next == 0) { _window.Close(); return; }
                Show(next, 0);
            });
        }

        public void Previous()
        {
            Call(() =>
            {
                if (_click > 0) { _click--; return; }
                int previous = PreviousVisible(_slide);
                if (previous != 0) Show(previous, Data(previous).Clicks);
            });
        }

        /// <summary>
        /// The stub takes only the index; PowerPoint's GotoSlide also has an optional ResetSlide
        /// argument.
        /// </summary>
        public void GotoSlide(int index)
        {
            Call(() =>
            {
                if (index < 1 || index > Total) throw new COMException("Slide index out of range.", DeckReader.E_FAIL);
                Show(index, 0);
            });
        }

        public void Exit()
        {
            Call(() => _window.Close());
        }

        /// <summary>Black screen on or off, as the B and period keys do in a show.</summary>
        internal void ToggleBlack()
        {
            Call(() => { _black = !_black; });
        }

        public Player Player(int shapeId)
        {
            return Call(() =>
            {
                Player player;
                if (!_players.TryGetValue(shapeId, out player))
                {
                    if (!Data(_slide).Shapes.Exists(s => s.Id == shapeId && s.Type == 16))
                        throw new COMException("No media shape with that id on the slide.", DeckReader.E_FAIL);
                    player = _players[shapeId] = new Player(S);
                }
                return player;
            });
        }

        private void Show(int index, int click)
        {
            _slide = index;
            _click = click;
            _black = false;
            _players.Clear();
        }
    }

    public class Player : ServerObject
    {
        private const int Playing = 0, Paused = 1;
        private int _state = Paused;

        internal Player(Server server) : base(server)
        {
        }

        public int State => Call(() => _state);

        public void Play()
        {
            Call(() => { _state = Playing; });
        }

        public void Pause()
        {
            Call(() => { _state = Paused; });
        }
    }
}
