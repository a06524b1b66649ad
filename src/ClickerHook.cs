using System;
using System.Runtime.InteropServices;

namespace PptWinAgent
{
    /// <summary>
    /// A low-level keyboard hook that turns a presenter's clicker keys into slide commands while the
    /// show window has the focus.
    /// </summary>
    public sealed class ClickerHook : IDisposable
    {
        private const int WH_KEYBOARD_LL = 13;
        private const int WM_KEYDOWN = 0x100;
        private const int WM_SYSKEYDOWN = 0x104;

        // Kept from the last OPEN_AND_SHOW or REATTACH_SHOW.
        public static volatile bool BlockEsc;
        public static volatile bool EnableBlackKey;

        private delegate IntPtr LowLevelKeyboardProc(int nCode, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr SetWindowsHookExW(int idHook, LowLevelKeyboardProc lpfn, IntPtr hMod, uint dwThreadId);

        [DllImport("user32.dll")]
        private static extern bool UnhookWindowsHookEx(IntPtr hhk);

        [DllImport("user32.dll")]
        private static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

        private readonly PowerPointController _controller;
        private readonly StaDispatcher _dispatcher;
        // Held in a field so the delegate outlives the native hook that calls it.
        private readonly LowLevelKeyboardProc _proc;
        private IntPtr _hook;

        public ClickerHook(PowerPointController controller, StaDispatcher dispatcher)
        {
            _controller = controller;
            _dispatcher = dispatcher;
            _proc = OnKey;
        }

        /// <summary>Installs the hook; call on the UI thread. A failure is logged and the agent goes on.</summary>
        public bool Install()
        {
            try
            {
                _hook = SetWindowsHookExW(WH_KEYBOARD_LL, _proc, Marshal.GetHINSTANCE(typeof(ClickerHook).Module), 0);
                if (_hook == IntPtr.Zero) JsonCodec.Log("Clicker hook not installed: error " + Marshal.GetLastWin32Error());
            }
            catch (Exception ex)
            {
                JsonCodec.Log("Clicker hook not installed: " + ex.Message);
            }
            return _hook != IntPtr.Zero;
        }

        private IntPtr OnKey(int nCode, IntPtr wParam, IntPtr lParam)
        {
            int msg = wParam.ToInt32();
            if (nCode >= 0 && (msg == WM_KEYDOWN || msg == WM_SYSKEYDOWN)
                && _controller.IsShowing && _controller.IsShowWindowForeground())
            {
                // KBDLLHOOKSTRUCT starts with vkCode.
                switch (ClickerKeyMap.MapKeyboardVKey(Marshal.ReadInt32(lParam), BlockEsc, EnableBlackKey))
                {
                    case ClickerAction.Next:
                        _dispatcher.Post(_controller.NextSlide);
                        return new IntPtr(1);
                    case ClickerAction.Prev:
                        _dispatcher.Post(_controller.PrevSlide);
                        return new IntPtr(1);
                    case ClickerAction.IgnoredControl:
                        return new IntPtr(1);
                }
            }
            return CallNextHookEx(_hook, nCode, wParam, lParam);
        }

        public void Dispose()
        {
            if (_hook != IntPtr.Zero) UnhookWindowsHookEx(_hook);
            _hook = IntPtr.Zero;
        }
    }
}
