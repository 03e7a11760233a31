/*
 * Checks each catalog item against this machine by its Check kind and records State, Version and,
 * when the probe throws, the reason in Detail. Paths in the catalog use X: for the system drive.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace DllFix.Core
{
    /// <summary>扫描：按条目的判定方式检测是否存在，并填入本机版本。</summary>
    public static class Scanner
    {
        public static void Scan(IList<CatalogItem> items, Action<int, string> progress)
        {
            for (int i = 0; i < items.Count; i++)
            {
                var it = items[i];
                try { Probe(it); }
                catch (Exception ex)
                {
                    it.State = ItemState.Absent;
                    it.Detail = ex.Message;
                }
                if (progress != null) progress((i + 1) * 100 / items.Count, "正在检测：" + it.Name);
            }
            Log.Info("scan done items=" + items.Count);
        }

        static void Probe(CatalogItem it)
        {
            string version = null;
            bool present;
            switch (it.Check)
            {
                case CheckKind.FileExists:
                    present = FileFound(it, ref version);
                    break;
                case CheckKind.RegistryDisplayName:
                    present = Installed(it, ref version);
                    break;
                case CheckKind.MatchPattern:
                    present = PatternFound(it);
                    break;
                case CheckKind.Both:
                    present = FileFound(it, ref version) && Installed(it, ref version);
                    break;
                default:
                    return;   // Unknown：保持待检测
            }
            it.State = present ? ItemState.Present : ItemState.Absent;
            if (!string.IsNullOrEmpty(version)) it.Version = version;
        }

        static bool FileFound(CatalogItem it, ref string version)
        {
            var path = Paths.ResolveX(it.FilePath);
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return false;
            version = FileVersionInfo.GetVersionInfo(path).FileVersion;
            return true;
        }

        static bool Installed(CatalogItem it, ref string version)
        {
            if (!SystemProbe.IsInstalledByName(it.DisplayName)) return false;
            var v = SystemProbe.FindInstalledVersion(it.DisplayName);
            if (!string.IsNullOrEmpty(v)) version = v;
            return true;
        }

        /// <summary>MATCH 是通配文件名：在 FILEPATH 所在目录里找，没有 FILEPATH 就在系统目录里找。</summary>
        static bool PatternFound(CatalogItem it)
        {
            var dir = string.IsNullOrEmpty(it.FilePath)
                ? Environment.SystemDirectory
                : Path.GetDirectoryName(Paths.ResolveX(it.FilePath));
            return Directory.Exists(dir) && Directory.GetFiles(dir, it.Match).Length > 0;
        }
    }
}
