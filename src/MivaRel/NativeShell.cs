/*
 * Wraps shell32's SHChangeNotify so callers can signal that a file association changed, prompting
 * Explorer to refresh. Any failure is swallowed.
 */
using System;
using System.Runtime.InteropServices;

namespace MivaRel
{
    public static class NativeShell
    {
        const int SHCNE_ASSOCCHANGED = 0x08000000;
        const uint SHCNF_IDLIST = 0x0000;

        [DllImport("shell32.dll")]
        public static extern void SHChangeNotify(int wEventId, uint uFlags, IntPtr dwItem1, IntPtr dwItem2);

        public static void RefreshDesktop()
        {
            try
            {
                SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_IDLIST, IntPtr.Zero, IntPtr.Zero);
            }
            catch { }
        }
    }
}
