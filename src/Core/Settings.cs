/*
 * Saves AppSettings as JSON to settings.json inside a settings folder under AppDataRoot(). The
 * constructor creates that folder. Load returns defaults when there is no file, and Save replaces
 * the file in full.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace DllFix.Core
{
    [DataContract]
    public class AppSettings
    {
        /// <summary>
        /// These initializers run only for new AppSettings(); DataContractJsonSerializer skips
        /// them, so a key missing from a saved file loads as null.
        /// </summary>
        [DataMember(Name = "officialSiteUrl")] public string OfficialSiteUrl = AppInfo.SiteUrl;
        [DataMember(Name = "toolRoot")] public string ToolRoot = @"F:\DLL修复";
        [DataMember(Name = "logRoot")] public string LogRoot = @"F:\DLL修复\logs";
    }

    public partial class SettingsStore
    {
        private readonly string path;

        /// <summary>用户数据根目录：LocalApplicationData 下的产品目录。</summary>
        public static string AppDataRoot()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppInfo.ProductName);
        }

        public SettingsStore()
        {
            var dir = Path.Combine(AppDataRoot(), "settings");
            Directory.CreateDirectory(dir);
            path = Path.Combine(dir, "settings.json");
        }

        public AppSettings Load()
        {
            if (!File.Exists(path))
            {
                return new AppSettings();
            }

            // A file that exists but holds malformed JSON makes ReadObject throw, and nothing in
            // Load catches it.
            using (var stream = File.OpenRead(path))
            {
                var serializer = new DataContractJsonSerializer(typeof(AppSettings));
                return (AppSettings)serializer.ReadObject(stream);
            }
        }

        public void Save(AppSettings settings)
        {
            // File.Create truncates any existing file, so each save replaces all earlier content.
            using (var stream = File.Create(path))
            {
                var serializer = new DataContractJsonSerializer(typeof(AppSettings));
                serializer.WriteObject(stream, settings);
            }
        }
    }
}
