using System;
using System.Runtime.InteropServices;

namespace PA_Native
{
    /// <summary>
    /// Win32 calls of the helper (Windows only).
    /// </summary>
    public static class NativeMethods
    {
        [Flags]
        public enum PlaySoundFlags : uint
        {
            SND_ASYNC = 0x0001,
            SND_FILENAME = 0x00020000,
            SND_SYSTEM = 0x00200000
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern int MessageBoxW(IntPtr hWnd, string lpText, string lpCaption, uint uType);

        [DllImport("kernel32.dll")]
        public static extern uint GetCurrentThreadId();

        [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
        public static extern bool PlaySound(string pszSound, int hmod, PlaySoundFlags fdwSound);
    }
}
