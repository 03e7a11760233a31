/*
 * Answers read-only questions about the machine: whether the process is elevated, whether an
 * uninstall entry matches a catalog display name and which version it carries, which architecture
 * a string names, the machine GUID and the OS caption. Display names from both HKLM Uninstall
 * views are read once and cached. IsInstalledByName and FindInstalledVersion run the same three
 * tests over that list: an anchored wildcard match, a two-way substring test on normalized text,
 * and a family test on base name, architecture and year.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Security.Principal;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace DllFix.Core
{
    /// <summary>
    /// 环境探测：只读，不写任何系统侧状态。
    /// </summary>
    public static class SystemProbe
    {
        static List<string> _displayNames;        // HKLM Uninstall 两个视图合集，会话内只枚举一次
        static List<KeyValuePair<string, string>> _uninstall;

        public static bool IsElevated
        {
            get
            {
                // Any failure to read the current identity reports not elevated.
                try
                {
                    var id = WindowsIdentity.GetCurrent();
                    return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
                }
                catch { return false; }
            }
        }

        /// <summary>
        /// 卸载注册表里是否有"显示名"匹配的项。
        /// pattern 是目录里的 DISPLAYNAME：先按通配/逐字匹配，再按归一化后的子串匹配，
        /// 最后按同组件族（基名、架构、年份）匹配。
        /// </summary>
        public static bool IsInstalledByName(string pattern)
        {
            if (string.IsNullOrWhiteSpace(pattern)) return false;
            var names = UninstallDisplayNames();
            var re = WildcardToRegex(pattern);          // 精确腿（通配/逐字相等）
            var wantNorm = Normalize(pattern);          // 归一化腿
            var wantArch = ArchOf(pattern);             // 两边都有架构时必须一致
            foreach (var name in names)
            {
                if (string.IsNullOrEmpty(name)) continue;
                // Microsoft Visual C++ 2013 Redistributable (x64) fails the anchored match against
                // the same name followed by - 12.0.30501. Both normalize to microsoft visual c++
                // 2013 redistributable x64, though, so the substring test below succeeds.
                if (re.IsMatch(name)) return true;
                var gotNorm = Normalize(name);
                // Containment is checked both ways, so a catalog name shorter or longer than the
                // installed name can still match.
                if (wantNorm.Length > 0
                    && (gotNorm.Contains(wantNorm) || wantNorm.Contains(gotNorm)))
                    return true;
                if (SameFamily(wantNorm, gotNorm, wantArch)) return true;
            }
            return false;
        }

        /// <summary>
        /// 同组件族：框架基名相同、（卸载项有架构时）架构相同、年份集合相交。
        /// </summary>
        static bool SameFamily(string want, string got, string wantArch)
        {
            var gotArch = ArchOf(got);
            // An architecture mismatch rejects only when both sides name one; a side without a
            // marker does not block the match.
            if (wantArch.Length > 0 && gotArch.Length > 0 && wantArch != gotArch) return false;
            string wantKey = null, gotKey = null;
            // Normalize leaves a space between words, so the keys carry them too.
            var keys = new[] { "visual c++", "net desktop runtime", "net runtime", "net framework" };
            foreach (var k in keys)
            {
                // Each side takes the first listed key found in it. Both sides must land on the
                // same key, so text naming no family never matches here.
                if (wantKey == null && want.IndexOf(k, StringComparison.Ordinal) >= 0) wantKey = k;
                if (gotKey == null && got.IndexOf(k, StringComparison.Ordinal) >= 0) gotKey = k;
            }
            if (wantKey == null || gotKey == null || wantKey != gotKey) return false;
            var wy = Years(want);
            var gy = Years(got);
            // If either side names no year, base name and architecture alone decide. Otherwise at
            // least one year must be shared.
            if (wy.Count == 0 || gy.Count == 0) return true;
            foreach (var a in wy)
                foreach (var b in gy)
                    if (a == b) return true;
            return false;
        }

        /// <summary>年份集合（20xx；"2017-2022"→2017..2022）。</summary>
        static List<int> Years(string normalized)
        {
            var r = new List<int>();
            // Takes only standalone 20xx numbers. The lookarounds keep digits inside longer
            // numbers such as 12020 out.
            foreach (Match m in Regex.Matches(normalized, @"(?<!\d)(20[0-9]{2})(?!\d)"))
            {
                var v = Convert.ToInt32(m.Groups[1].Value);
                if (!r.Contains(v)) r.Add(v);
            }
            foreach (Match m in Regex.Matches(normalized, @"(20\d{2})[- ](20\d{2})"))
            {
                var a = Convert.ToInt32(m.Groups[1].Value);
                // Adds every year between the two ends of a pair joined by a hyphen (a space once
                // Normalize has run), capped at 20 years so a wide range stays bounded.
                for (int y = a, b = Convert.ToInt32(m.Groups[2].Value); y <= b && y - a < 20; y++)
                    if (!r.Contains(y)) r.Add(y);
            }
            return r;
        }

        /// <summary>
        /// 归一化：小写、去掉独立版本号、标点括号连字符换成空格、合并空白。
        /// </summary>
        static string Normalize(string s)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            var t = s.ToLowerInvariant();
            // 去掉独立的版本号
            t = Regex.Replace(t, @"\b\d+(\.\d+)+\b", " ");
            t = Regex.Replace(t, @"[\(\)\[\]\{\}\-–—_,\.:]", " ");
            t = Regex.Replace(t, @"\s+", " ");
            return t.Trim();
        }

        /// <summary>
        /// 构造匹配器：去首尾空白后整段转义，只保留 * ? 通配符，忽略大小写整串匹配。
        /// </summary>
        static Regex WildcardToRegex(string pattern)
        {
            // Regex.Escape turns * and ? into \* and \?, which are then put back as wildcards.
            // Every other character, including + and parentheses, stays literal.
            var literal = Regex.Escape(pattern.Trim()).Replace("\\*", ".*").Replace("\\?", ".");
            return new Regex("^" + literal + "$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        }

        /// <summary>卸载注册表里的 DisplayName，HKLM 两个视图（x64 + x86）合集，会话内只枚举一次。</summary>
        static List<string> UninstallDisplayNames()
        {
            // Built on the first call and returned as-is afterwards, so both probes see the same
            // entries for the life of the process.
            if (_displayNames != null) return _displayNames;
            var names = new List<string>();
            const string path = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                try
                {
                    using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                    using (var un = baseKey.OpenSubKey(path))
                    {
                        // A view without the Uninstall key is skipped. A failure opening a view is
                        // logged, and the other view is still read.
                        if (un == null) continue;
                        foreach (var sub in un.GetSubKeyNames())
                        {
                            try
                            {
                                using (var child = un.OpenSubKey(sub))
                                {
                                    if (child == null) continue;
                                    var v = child.GetValue("DisplayName");
                                    // Non-string values are converted to text, and subkeys without
                                    // a DisplayName are ignored.
                                    if (v != null) names.Add(Convert.ToString(v));
                                }
                            }
                            catch { /* 单个子键读失败不影响枚举 */ }
                        }
                    }
                }
                catch (Exception ex) { Log.Error("enumerate uninstall " + view, ex); }
            }
            // 缓存的是具体名字：版本探针要从同一批项里取版本。
            _displayNames = names;
            Log.Info("uninstall entries=" + names.Count + " (x64+x86 views)");
            return names;
        }

        /// <summary>
        /// 版本探针：反查已安装版本。
        /// 复用 IsInstalledByName 的同一套匹配，版本从匹配到的显示名里解析，取不到返回空串。
        /// </summary>
        public static string FindInstalledVersion(string pattern)
        {
            if (string.IsNullOrWhiteSpace(pattern)) return string.Empty;
            var re = WildcardToRegex(pattern);          // 精确腿
            var wantNorm = Normalize(pattern);
            var wantArch = ArchOf(pattern);
            foreach (var name in UninstallDisplayNames())
            {
                if (string.IsNullOrEmpty(name)) continue;
                var gotNorm = Normalize(name);
                bool match = re.IsMatch(name)                    // 精确腿（逐字相等）
                    || (wantNorm.Length > 0
                        && (gotNorm.Contains(wantNorm) || wantNorm.Contains(gotNorm)))  // 归一化后是子串
                    || SameFamily(wantNorm, gotNorm, wantArch);         // 同组件族
                // A matching entry whose name has no version number does not end the search, since
                // a later match may still supply one.
                if (match)
                {
                    var v = VersionFromUninstall(name);
                    if (!string.IsNullOrEmpty(v)) return v;
                }
            }
            return string.Empty; // 读不到 → 软失败，不抛
        }

        // 版本号印在显示名里：只取独立的 a.b.c(.d) 数字串。
        static string VersionFromUninstall(string displayName)
        {
            // Needs at least three dotted parts, so 12.0.30501 is taken while 2015 or 14.0 alone
            // is not.
            var m = Regex.Match(displayName, @"(?<!\d)(\d+\.\d+\.\d+(\.\d+)?)(?!\d)");
            return m.Success ? m.Groups[1].Value : string.Empty;
        }

        /// <summary>名字里带 x64/amd64 或 x86/win32 标记就认，否则返回空串。</summary>
        public static string ArchOfName(string s)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            // x64 is tested first, so a string naming both gives x64. The test matches any
            // substring, not a whole word.
            if (Regex.IsMatch(s, @"x64|amd64", RegexOptions.IgnoreCase)) return "x64";
            if (Regex.IsMatch(s, @"x86|win32", RegexOptions.IgnoreCase)) return "x86";
            return string.Empty;
        }

        public static string ArchOf(string s)
        {
            return ArchOfName(s);
        }

        /// <summary>注册表 MachineGuid（64 位视图读）。</summary>
        public static string MachineGuid()
        {
            try
            {
                // The 64-bit view is opened explicitly so that a 32-bit process is not redirected
                // to the 32-bit registry view.
                using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    if (key != null)
                    {
                        var v = key.GetValue("MachineGuid");
                        if (v != null) return Convert.ToString(v);
                    }
                }
            }
            catch { }
            // A missing key, a missing value or a read failure all yield the literal unknown.
            return "unknown";
        }

        public static string OsCaption()
        {
            try
            {
                // Returns the first Caption the WMI query yields. A WMI failure or an empty result
                // falls back to the Environment.OSVersion text.
                using (var searcher = new ManagementObjectSearcher("SELECT Caption FROM Win32_OperatingSystem"))
                foreach (ManagementObject item in searcher.Get())
                {
                    var v = item["Caption"];
                    if (v != null) return Convert.ToString(v);
                }
            }
            catch { }
            return Environment.OSVersion.ToString();
        }
    }
}
