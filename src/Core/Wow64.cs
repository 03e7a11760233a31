/*
 * Turns off WOW64 file-system redirection for the calling thread and later restores it. The
 * previous state is kept in one static field between the two calls. Disable returns false without
 * doing anything on a 32-bit OS, and the callers here call Enable only after Disable returned
 * true.
 */
using System;
using System.Runtime.InteropServices;

namespace DllFix.Core
{
    /// <summary>
    /// 关闭 WOW64 文件系统重定向。否则在 64 位系统上，32 位进程写
    /// C:\Windows\System32 实际上会被重定向到 SysWOW64，覆盖永远不会生效。
    /// </summary>
    public static class Wow64
    {
        /// <summary>
        /// Opaque value handed back by the disable call, which Enable needs to restore redirection.
        /// </summary>
        private static IntPtr _old = IntPtr.Zero;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool Wow64DisableWow64FsRedirection(out IntPtr oldValue);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool Wow64RevertWow64FsRedirection(IntPtr oldValue);

        [DllImport("kernel32.dll")]
        private static extern bool IsWow64Process(IntPtr hProcess, out bool wow64);

        public static bool Disable()
        {
            if (!Environment.Is64BitOperatingSystem) return false;
            try { return Wow64DisableWow64FsRedirection(out _old); }
            catch { return false; }
        }

        public static void Enable()
        {
            try { Wow64RevertWow64FsRedirection(_old); }
            catch { }
        }
    }
}
