using System;
using System.Runtime.InteropServices;

namespace Meridian.Helpers
{
    public static class NativeMethods
    {
        private const int WM_SYSCOMMAND = 0x0112;
        private const int SC_SIZE = 0xF000;

        // Directions added to SC_SIZE: which border the system resize drags.
        private const int WMSZ_LEFT = 1;
        private const int WMSZ_BOTTOMRIGHT = 8;

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();

        /// <summary>
        /// Starts a system resize of the window from its bottom-right corner (the resize grip).
        /// </summary>
        public static void SizeWindow(IntPtr handle)
        {
            ReleaseCapture();
            SendMessage(handle, WM_SYSCOMMAND, (IntPtr)(SC_SIZE + WMSZ_BOTTOMRIGHT), IntPtr.Zero);
        }

        /// <summary>
        /// Starts a system resize of the window from its left border.
        /// </summary>
        public static void SizeWindowLeft(IntPtr handle)
        {
            ReleaseCapture();
            SendMessage(handle, WM_SYSCOMMAND, (IntPtr)(SC_SIZE + WMSZ_LEFT), IntPtr.Zero);
        }
    }
}
