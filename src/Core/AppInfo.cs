/*
 * Compile-time product constants; AppSettings takes its default site from SiteUrl, and App shows
 * ChineseName in crash dialogs.
 */
namespace DllFix.Core
{
    public static class AppInfo
    {
        public const string ProductName = "DllSmith";
        public const string ChineseName = "DLL 修复匠";
        public const string Tagline = "开源运行库与 DLL 修复工具";
        public const string Version = "1.3.1";
        public const string License = "GPL-3.0";
        public const string SiteUrl = "http://203.0.113.10:8787/download";
        public const string BuildTag = "opensource";
    }
}
