using System;
using System.Runtime.InteropServices;

namespace installer
{

    [Flags]
    internal enum MoveFileFlags
    {
        /// <summary>
        /// This flag makes the move happen on the next reboot instead of now.
        /// </summary>
        DelayUntilReboot = 0x00000004
    }

    static class NativeMethods
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool MoveFileEx(
            string lpExistingFileName, string lpNewFileName, MoveFileFlags dwFlags);
    }
}
