/*
 * Win32 imports for setting the process's taskbar identity, reading and setting window titles,
 * sending window messages and bringing windows forward, plus a helper that reads a window's title.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Dorlaria.Launcher
{
    internal static class Native
    {
        /// <summary>
        /// WM_SETICON with ICON_SMALL or ICON_BIG sets a window icon; WM_NCLBUTTONDOWN with
        /// HTCAPTION, sent after ReleaseCapture, drags a window as if by its caption.
        /// </summary>
        public const int WM_SETICON = 0x80, ICON_SMALL = 0, ICON_BIG = 1, WM_NCLBUTTONDOWN = 0xA1, HTCAPTION = 0x2;
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        public static extern int SetCurrentProcessExplicitAppUserModelID(string appId);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern bool SetWindowText(IntPtr hWnd, string text);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern int GetWindowText(IntPtr hWnd, StringBuilder text, int max);
        [DllImport("user32.dll")]
        public static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll")]
        public static extern bool ReleaseCapture();
        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")]
        public static extern bool IsWindow(IntPtr hWnd);

        public static string TitleOf(IntPtr h)
        {
            var sb = new StringBuilder(256);
            // Titles longer than 255 characters come back cut short, because the 256-character
            // buffer must also hold the terminator.
            GetWindowText(h, sb, sb.Capacity);
            return sb.ToString();
        }
    }
}
