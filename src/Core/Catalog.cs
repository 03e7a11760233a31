/*
 * Loads the repair catalogs for the running Windows release and architecture and turns each JSON
 * row into a CatalogItem. File names are built from an OS tag or a category file name plus a 32 or
 * 64 suffix. ReadArray asks the configured server first and falls back to the same-named file
 * under the Json directory. Placeholder values are blanked, and each item's check method, delivery
 * kind, architecture and display name are derived from whichever fields are present. The OS tag
 * comes from RtlGetVersion so it reflects the real kernel version.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace DllFix.Core
{
    /// <summary>
    /// 配置驱动：清单全部落到 base/Json/（或配置的服务端），代码里不硬编码文件名。
    /// 接口：LoadSystemDll(bool is64) / LoadRuntime(category, file, bool is64)。
    /// </summary>
    public static class Catalog
    {
        /// <summary>读取系统DLL清单（按系统与架构各一份）。</summary>
        public static List<CatalogItem> LoadSystemDll(bool is64)
        {
            // On 64-bit Windows 10 this resolves to Json\SystemDllJson\SystemDll_win10_64.json.
            // Its name without the extension also serves as the remote catalog key.
            var file = Path.Combine(Path.Combine(Paths.JsonDir, "SystemDllJson"),
                "SystemDll_" + OsTag() + "_" + (is64 ? "64" : "32") + ".json");
            var list = new List<CatalogItem>();
            foreach (var dict in ReadArray(file))
            {
                var it = new CatalogItem();
                it.Category = "系统DLL";
                it.FileName = Json.GetString(dict, "FILENAME");
                it.FilePath = Json.GetString(dict, "FILEPATH");   // 要覆盖到哪
                var fp = it.FilePath == null ? "" : it.FilePath.Trim();
                // 0, ? and ??? mark an unknown target folder. Blanking them makes Where show the
                // download link instead.
                if (fp == "0" || fp == "?" || fp == "???") it.FilePath = "";
                it.Download = Json.GetString(dict, "DOWNLOAD");
                // System DLL rows are always checked by file existence and delivered as a plain
                // DLL. Their architecture comes only from the requested list.
                it.Check = CheckKind.FileExists;
                it.Kind = ItemKind.SystemDll;
                it.Arch = is64 ? "x64" : "x86";
                it.Name = it.FileName;                // 中间列
                it.Version = "—";
                list.Add(it);
            }
            Log.Info("catalog SystemDll " + Path.GetFileName(file) + " items=" + list.Count);
            return list;
        }

        /// <summary>
        /// 读取 VC/.NET/DirectX 这类运行库清单（VCDirectxJson 目录下，按架构各一份）。
        /// </summary>
        public static List<CatalogItem> LoadRuntime(string category, string jsonFile, bool is64)
        {
            var file = Path.Combine(Path.Combine(Paths.JsonDir, "VCDirectxJson"),
                jsonFile + "_" + (is64 ? "64" : "32") + ".json");
            var list = new List<CatalogItem>();
            foreach (var dict in ReadArray(file))
            {
                var it = new CatalogItem();
                it.Category = category;
                it.DisplayName = Json.GetString(dict, "DISPLAYNAME");
                var dn = it.DisplayName == null ? "" : it.DisplayName.Trim();
                if (dn == "0" || dn == "???" || dn == "?") it.DisplayName = "";
                it.DisplayVersion = Json.GetString(dict, "DISPLAYVERIONS", "DISPLAYVERSION"); // 字段真拼成 VERIONS
                it.FileName = Json.GetString(dict, "FILENAME");
                it.FilePath = Json.GetString(dict, "FILEPATH");
                var path = it.FilePath == null ? "" : it.FilePath.Trim();
                if (path == "0" || path == "?" || path == "???") it.FilePath = "";
                it.Download = Json.GetString(dict, "DOWNLOAD");
                it.CommandLine = Json.GetString(dict, "COMMANDLINE");
                // Either spelling is accepted, and the first one found wins.
                it.Wow6432Node = Json.GetString(dict, "WOW6432NODE", "WOW6434NODE");
                it.Match = Json.GetString(dict, "MATCH");
                it.DownloadDll = Json.GetString(dict, "DOWNLOADDLL", "DOWNLOAD_DLL");

                // 判定方式：MATCH 优先，其次文件存在，再次卸载项显示名。
                if (!string.IsNullOrEmpty(it.Match)) it.Check = CheckKind.MatchPattern;
                else if (!string.IsNullOrEmpty(it.FilePath)) it.Check = CheckKind.FileExists;
                else if (!string.IsNullOrEmpty(it.DisplayName)) it.Check = CheckKind.RegistryDisplayName;
                else it.Check = CheckKind.Unknown;

                // 库依赖：直接下载 DLL 落位
                if (!string.IsNullOrEmpty(it.DownloadDll))
                {
                    it.Kind = ItemKind.SystemDll;   // 库文件本身要被拷进目标目录
                    // From here on, delivery uses the DOWNLOADDLL value, so the row's original
                    // DOWNLOAD link is not used for this item.
                    it.Download = it.DownloadDll;
                }
                else it.Kind = KindOf(it.Download);
                // Without a FILENAME, the name comes from the download path: a URL whose path ends
                // in /files/vc_redist.x64.exe gives vc_redist.x64.exe.
                if (string.IsNullOrEmpty(it.FileName)) it.FileName = Path.GetFileName(SafeName(it.Download));

                // 名字里带(x64)/(x86)/x64/x86 就按名字，否则按清单架构
                it.Arch = SystemProbe.ArchOfName(it.DisplayVersion + " " + it.DisplayName);
                // An entry whose names carry no x64, amd64, x86 or win32 marker takes the
                // architecture of the list it was read from.
                if (it.Arch.Length == 0) it.Arch = is64 ? "x64" : "x86";

                // Prefers the cleaned DisplayVersion and falls back to the cleaned DisplayName,
                // the same order Title uses.
                it.Name = CleanName(it.DisplayVersion);        // 中间列
                if (it.Name.Length == 0) it.Name = CleanName(it.DisplayName);
                it.Version = "—";
                list.Add(it);
            }
            Log.Info("catalog " + category + " " + Path.GetFileName(file) + " items=" + list.Count);
            return list;
        }

        /// <summary>去掉名字里的架构后缀：架构已经是独立的信息。</summary>
        static string CleanName(string s)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            var t = s;
            // Microsoft Visual C++ 2013 Redistributable (x64) loses its trailing (x64), the next
            // pattern removes a bare trailing x86 or x64, and inner whitespace runs collapse to
            // one space. Only a suffix is stripped, never an architecture in the middle.
            t = Regex.Replace(t, @"\s*\((x64|x86)\)\s*$", "", RegexOptions.IgnoreCase);
            t = Regex.Replace(t, @"\s*(x64|x86)\s*$", "", RegexOptions.IgnoreCase);
            t = Regex.Replace(t, @"\s+", " ");
            return t.Trim();
        }

        static ItemKind KindOf(string url)
        {
            // SafeName reduces a URL to its path, so a query string cannot hide the extension.
            // Text that is not an absolute URI is tested as it stands.
            var name = SafeName(url).ToLowerInvariant();
            if (name.EndsWith(".7z") || name.EndsWith(".zip") || name.EndsWith(".rar"))
                return ItemKind.Archive;
            if (name.EndsWith(".exe") || name.EndsWith(".msi"))
                return ItemKind.Installer;
            // 其余（如 .dll 文件链接）按 DLL 直接落位
            return ItemKind.SystemDll;
        }

        static string SafeName(string url)
        {
            // Uri throws on empty or relative text, and in that case the original string is used
            // unchanged.
            try { return new Uri(url).LocalPath; }
            catch { return url; }
        }

        /// <summary>
        /// 读目录：有 config 的 server 且拉到非空数组就用服务端的，否则回退同名本地 json。
        /// </summary>
        static List<Dictionary<string, object>> ReadArray(string file)
        {
            // 目录/分发源站 = config.json 里的 server（没有 = 纯本地模式）
            var cfg = Config.ServerUrl;
            // The remote result is used only when it parses to at least one object. Empty text, an
            // empty array or a parse error all fall through to the local file.
            if (!string.IsNullOrEmpty(cfg))
            {
                var key = Path.GetFileNameWithoutExtension(file);
                var text = ApiClient.GetRaw(cfg + "/api/v1/catalog?key=" + Uri.EscapeDataString(key));
                if (!string.IsNullOrEmpty(text))
                {
                    try
                    {
                        var rows = Json.ParseObjectArray(text);
                        if (rows.Count > 0)
                        {
                            Log.Info("catalog remote " + key + " items=" + rows.Count);
                            return rows;
                        }
                    }
                    catch (Exception ex) { Log.Error("remote catalog parse failed: " + key, ex); }
                }
            }
            try
            {
                if (!File.Exists(file))
                {
                    Log.Info("catalog missing: " + file);
                    // A missing or unreadable catalog yields an empty list instead of an
                    // exception, so the caller just gets no items.
                    return new List<Dictionary<string, object>>();
                }
                return Json.ParseObjectArray(File.ReadAllText(file, Encoding.UTF8));
            }
            catch (Exception ex)
            {
                Log.Error("catalog parse failed: " + file, ex);
                return new List<Dictionary<string, object>>();
            }
        }

        /// <summary>真实 OS 版本。</summary>
        [DllImport("ntdll.dll", EntryPoint = "RtlGetVersion", SetLastError = true)]
        static extern int RtlGetVersion(ref OsVersionInfo versionInfo);

        /// <summary>
        /// The field order and the 128-character inline string follow the OSVERSIONINFOW layout
        /// that RtlGetVersion fills.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct OsVersionInfo
        {
            public int dwOSVersionInfoSize;
            public int dwMajorVersion;
            public int dwMinorVersion;
            public int dwBuildNumber;
            public int dwPlatformId;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szCSDVersion;
        }

        public static Version RealOsVersion()
        {
            // 不用 Environment.OSVersion：没有兼容清单时，Win8.1 及以上会被报成 6.2。
            OsVersionInfo info = default(OsVersionInfo);
            // The size field must be set before the call, because the function reads it to know
            // which structure it was given.
            info.dwOSVersionInfoSize = Marshal.SizeOf(info);
            try
            {
                // A return of 0 means success. Any other status, or a failure to call into ntdll,
                // falls back to Environment.OSVersion.
                if (RtlGetVersion(ref info) == 0)
                    return new Version(info.dwMajorVersion, info.dwMinorVersion, info.dwBuildNumber);
            }
            catch { }
            return Environment.OSVersion.Version;
        }

        /// <summary>按真实内核版本取清单标签：win7 / win8 / win10 / win11。</summary>
        public static string OsTag()
        {
            var v = RealOsVersion();
            // Examples: 10.0.22631 gives win11, 10.0.19045 gives win10, 6.3 and 6.2 both give
            // win8, and 6.1 gives win7.
            if (v.Major >= 10)
            {
                // Win11 = 10.0.22000+
                return v.Build >= 22000 ? "win11" : "win10";
            }
            if (v.Major == 6 && v.Minor >= 3) return "win8";
            if (v.Major == 6 && v.Minor == 2) return "win8";
            if (v.Major == 6 && v.Minor == 1) return "win7";
            // Any other version, including older releases, uses the win10 catalogs.
            return "win10";
        }
    }
}
