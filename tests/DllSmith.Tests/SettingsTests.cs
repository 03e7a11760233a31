/*
 * Checks that settings read back as defaults before any save and that saved values survive a
 * reload, with the data folder redirected to a fresh temporary directory.
 */
using System;
using DllFix.Core;
using Xunit;

namespace DllFix.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void DefaultsUntilSavedThenRoundTrip()
        {
            // On Unix, .NET resolves LocalApplicationData from XDG_DATA_HOME, so this run starts
            // with no saved settings.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Temp.Dir("appdata"));
            try
            {
                var store = new SettingsStore();
                var fresh = store.Load();
                Assert.Equal(AppInfo.SiteUrl, fresh.OfficialSiteUrl);
                Assert.Equal(@"F:\DLL修复", fresh.ToolRoot);

                fresh.OfficialSiteUrl = "http://127.0.0.1:9/site";
                fresh.LogRoot = @"D:\logs";
                store.Save(fresh);
                // A separate store instance makes the asserts check what Save wrote to disk.
                var again = new SettingsStore().Load();

                Assert.Equal("http://127.0.0.1:9/site", again.OfficialSiteUrl);
                // ToolRoot was never changed, so its default must survive the round trip.
                Assert.Equal(@"F:\DLL修复", again.ToolRoot);
                Assert.Equal(@"D:\logs", again.LogRoot);
                Assert.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), SettingsStore.AppDataRoot());
            }
            finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", null); }
        }
    }
}
