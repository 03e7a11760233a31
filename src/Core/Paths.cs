/*
 * Builds every location the tool uses from two roots: the program directory holds config,
 * catalogs, logs and the license and register files, and a DllRepair folder under the user's
 * Documents holds downloads. Catalog paths that start with an X: drive are mapped onto the real
 * system drive through ResolveX.
 */
using System;
using System.IO;

namespace DllFix.Core
{
    /// <summary>目录约定：程序目录放配置、日志和授权文件，下载暂存放在用户的文档目录。</summary>
    public static class Paths
    {
        public static string BaseDir
        {
            get { return AppDomain.CurrentDomain.BaseDirectory; }
        }

        /// <summary>安装包类型配置 Json（配置驱动，不硬编码）。</summary>
        public static string JsonDir
        {
            get { return Path.Combine(BaseDir, "Json"); }
        }

        public static string SevenZipExe
        {
            get { return Path.Combine(Path.Combine(BaseDir, "7z"), "7z.exe"); }
        }

        /// <summary>用户数据目录：下载暂存。落在"我的文档"\DllRepair。</summary>
        public static string UserDataDir
        {
            get
            {
                var home = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                return Path.Combine(home, "DllRepair");
            }
        }

        public static string DownloadDir
        {
            get { return Path.Combine(UserDataDir, "Download"); }
        }

        public static string LogDir
        {
            get { return Path.Combine(BaseDir, "Logs"); }
        }

        public static string LicenseFile
        {
            get { return Path.Combine(BaseDir, "license.json"); }
        }

        public static string ProductFile
        {
            get { return Path.Combine(BaseDir, "register.json"); }
        }

        /// <summary>系统盘。数据里一律写 X，运行期替换成真实系统盘；取不到时按 C 处理。</summary>
        public static string SystemDrive
        {
            get
            {
                var drive = Path.GetPathRoot(Environment.SystemDirectory);
                // GetPathRoot of the system directory turns C:\Windows\system32 into C:\ with its
                // trailing backslash. ResolveX depends on that backslash when it appends the rest
                // of the path.
                return string.IsNullOrEmpty(drive) ? "C:\\" : drive;
            }
        }

        /// <summary>把形如 X:\Windows\System32\x.dll 的路径替换成真实系统盘。</summary>
        public static string ResolveX(string path)
        {
            if (string.IsNullOrEmpty(path)) return path;
            // Only an X or x followed by a colon is rewritten. With a system drive of D:\,
            // X:\Windows\System32 becomes D:\Windows\System32, because Substring(3) drops the X:\
            // prefix. Any other drive letter or a relative path comes back unchanged.
            if (path.Length > 1 && (path[0] == 'X' || path[0] == 'x') && path[1] == ':')
                return SystemDrive + path.Substring(3);
            return path;
        }

        public static void EnsureDir(string dir)
        {
            // Creation errors are swallowed, so the directory may still be missing afterwards.
            // Later writes into it fail on their own.
            try
            {
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            }
            catch { }
        }
    }
}
