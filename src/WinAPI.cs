using System;
using System.Runtime.InteropServices;

namespace DimIQ
{
    internal static class WinAPI
    {
        private const uint RDW_INVALIDATE = 0x1, RDW_ALLCHILDREN = 0x80, RDW_UPDATENOW = 0x100;

        [DllImport("user32.dll")]
        private static extern bool RedrawWindow(IntPtr hWnd, IntPtr lprcUpdate, IntPtr hrgnUpdate, uint flags);

        /// <summary>Repaints the window and its children now, so the hosted task pane shows its new content.</summary>
        public static void ForcePaint(IntPtr handle) =>
            RedrawWindow(handle, IntPtr.Zero, IntPtr.Zero, RDW_INVALIDATE | RDW_ALLCHILDREN | RDW_UPDATENOW);
    }
}
