/*
 * Creates and destroys plain top-level windows, so tests have real handles to order, pin and
 * check.
 */
using System;
using System.Runtime.InteropServices;

namespace PptWinAgent.Tests
{
    /// <summary>
    /// Makes and closes top-level windows through the Windows API (the stand-in off Windows).
    /// </summary>
    internal static class Win32Windows
    {
        private const uint WS_VISIBLE = 0x10000000;

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateWindowExW(uint exStyle, string className, string windowName, uint style,
            int x, int y, int width, int height, IntPtr parent, IntPtr menu, IntPtr instance, IntPtr param);

        [DllImport("user32.dll")]
        public static extern bool DestroyWindow(IntPtr hWnd);

        public static IntPtr Create(string className, int x, int y, int width, int height)
        {
            // The class name doubles as the title; with no parent and only WS_VISIBLE, the window
            // is top-level and shown at once at the given rectangle.
            return CreateWindowExW(0, className, className, WS_VISIBLE, x, y, width, height, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
        }
    }
}
