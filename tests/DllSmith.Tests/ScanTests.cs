/*
 * Checks Scanner.Scan and the private Program.ScanReport against files and registry entries the
 * tests create. The report test rewrites the shipped catalogs so their paths point into a
 * temporary drive folder, places them where the stub server serves catalogs, and reads
 * per-category counts back from the report text. The other two tests build CatalogItems by hand
 * and check the State, Version and Detail that Scan sets for file, pattern, uninstall-name and
 * combined checks. SystemProbe's cached uninstall names are reset around the registry test.
 */
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using DllFix.Core;
using Microsoft.Win32;
using Xunit;

namespace DllFix.Tests
{
    public class ScanTests
    {
        /// <summary>
        /// ScanReport over the shipped catalogs, served by the stub with X: mapped onto a temporary
        /// folder as ResolveX maps it onto the system drive (there is no system drive here).
        /// </summary>
        [Fact]
        public void ScanReportCountsTheShippedCatalogsPerCategory()
        {
            var drive = Temp.Dir("drive");
            var served = new List<string>();
            int total = 0;
            // The system DLL catalog for this OS and five runtime catalogs, all 64-bit. System DLL
            // catalogs live in SystemDllJson, the rest in VCDirectxJson.
            foreach (var key in new[] { "SystemDll_" + Catalog.OsTag() + "_64", "VC_Scan_64", "VC_DLL_Scan_64", "DirectX_64", "downlevel_64", "NETWORK_64" })
            {
                var folder = key.StartsWith("SystemDll") ? "SystemDllJson" : "VCDirectxJson";
                var rows = Json.ParseObjectArray(File.ReadAllText(Path.Combine(Paths.JsonDir, folder, key + ".json")));
                foreach (var row in rows)
                    row["FILEPATH"] = Json.GetString(row, "FILEPATH").Replace("X:\\", drive + "/").Replace('\\', '/');
                total += rows.Count;
                // Written where the stub answers catalog?key=K, and remembered so the finally
                // block can delete them.
                var file = Path.Combine(Stub.Data, "catalog", key + ".json");
                File.WriteAllText(file, Json.Stringify(rows));
                served.Add(file);
            }
            var system32 = Path.Combine(drive, "Windows", "System32");
            Directory.CreateDirectory(system32);
            // Two present files: a copy of the program named xinput1_3.dll and a 10-byte
            // d3dx9_31.dll. Every other row stays absent.
            File.Copy(typeof(Program).Assembly.Location, Path.Combine(system32, "xinput1_3.dll"));
            Temp.File(system32, "d3dx9_31.dll", 10);
            var report = Path.Combine(Temp.Dir("report"), "scan.txt");
            try
            {
                var method = typeof(Program).GetMethod("ScanReport", BindingFlags.NonPublic | BindingFlags.Static);
                // ScanReport is private and static, so it is called by reflection. 0 is its
                // expected return value.
                Assert.Equal(0, method.Invoke(null, new object[] { report }));
            }
            finally { served.ForEach(File.Delete); }

            var text = File.ReadAllText(report);
            // xinput1_3.dll in System32 is both a system DLL and DirectX's XInput row; d3dx9_31.dll
            // matches DirectX's d3dx9_*.dll.
            Assert.Contains("total=" + total + " absent=" + (total - 3) + " present=3", text);
            Assert.Contains("  系统DLL: absent=2 present=1", text);
            Assert.Contains("  DirectX: absent=0 present=2", text);
            foreach (var category in new[] { "运行库", "DownLevel", "Network" })
                Assert.Contains("  " + category + ": absent=", text);
            // One marked line is expected for each absent row.
            Assert.Equal(total - 3, text.Split('\n').Count(line => line.StartsWith("[缺失]")));
        }

        /// <summary>
        /// Version starts at "—", the value an absent item is expected to keep.
        /// </summary>
        static CatalogItem Item(CheckKind check, string filePath = null, string match = null, string displayName = null)
        {
            return new CatalogItem { Name = "t", Check = check, FilePath = filePath, Match = match, DisplayName = displayName, Version = "—" };
        }

        [Fact]
        public void FileAndPatternChecksSetStateAndVersion()
        {
            var dir = Temp.Dir("scan");
            var dll = Path.Combine(dir, "present.dll");
            File.Copy(typeof(Program).Assembly.Location, dll);
            // For a pattern check, only the folder of FilePath matters, since any.dll itself does
            // not exist. An Unknown check stays Unknown even for an existing file. A null pattern
            // ends as Absent with a non-empty Detail.
            var items = new List<CatalogItem>
            {
                Item(CheckKind.FileExists, dll),
                Item(CheckKind.FileExists, Path.Combine(dir, "missing.dll")),
                Item(CheckKind.MatchPattern, Path.Combine(dir, "any.dll"), "pres*.dll"),
                Item(CheckKind.MatchPattern, Path.Combine(dir, "any.dll"), "zz*.dll"),
                Item(CheckKind.Unknown, dll),
                Item(CheckKind.MatchPattern, dll, null),   // the probe throws
            };
            var steps = new List<int>();

            // The callback gets one percentage per item, and the last one is 100.
            Scanner.Scan(items, (pct, text) => steps.Add(pct));

            Assert.Equal(ItemState.Present, items[0].State);
            Assert.Equal("1.3.1.0", items[0].Version);
            Assert.Equal(ItemState.Absent, items[1].State);
            Assert.Equal("—", items[1].Version);
            Assert.Equal(ItemState.Present, items[2].State);
            Assert.Equal(ItemState.Absent, items[3].State);
            Assert.Equal(ItemState.Unknown, items[4].State);
            Assert.Equal(ItemState.Absent, items[5].State);
            Assert.NotEqual("", items[5].Detail);
            Assert.Equal(items.Count, steps.Count);
            Assert.Equal(100, steps[steps.Count - 1]);
        }

        [Fact]
        public void UninstallEntriesDecideNameAndBothChecks()
        {
            // Two uninstall entries: one for a test runtime with a version after " - ", and one
            // for a VC++ family covering the years 2015-2022.
            const string key = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\DllSmithTestRuntime";
            using (var k = Registry.LocalMachine.CreateSubKey(key))
                k.SetValue("DisplayName", "DllSmith Test Runtime (x64) - 2.5.1");
            using (var k = Registry.LocalMachine.CreateSubKey(key + "VC"))
                k.SetValue("DisplayName", "Microsoft Visual C++ 2015-2022 Redistributable (x64) - 14.38.33130");
            // SystemProbe reads the uninstall names once per process: let it read them again.
            typeof(SystemProbe).GetField("_displayNames", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            try
            {
                var dll = Path.Combine(Temp.Dir("scan"), "present.dll");
                File.WriteAllText(dll, "x");
                var items = new List<CatalogItem>
                {
                    Item(CheckKind.RegistryDisplayName, displayName: "DllSmith Test Runtime (x64)"),
                    Item(CheckKind.RegistryDisplayName, displayName: "Nothing Like It"),
                    Item(CheckKind.Both, dll, displayName: "DllSmith Test Runtime (x64)"),
                    Item(CheckKind.Both, dll + ".gone", displayName: "DllSmith Test Runtime (x64)"),
                    // Same family, a year inside the installed range / outside it.
                    Item(CheckKind.RegistryDisplayName, displayName: "Microsoft Visual C++ 2017 Redistributable (x64)"),
                    Item(CheckKind.RegistryDisplayName, displayName: "Microsoft Visual C++ 2013 Redistributable (x64)"),
                };

                // The installed name with " - 2.5.1" after it still matches, and that tail becomes
                // the version. Both needs the file as well as the name. A year inside 2015-2022
                // counts as present, while 2013 does not.
                Scanner.Scan(items, null);

                Assert.Equal(ItemState.Present, items[0].State);
                Assert.Equal("2.5.1", items[0].Version);
                Assert.Equal(ItemState.Absent, items[1].State);
                Assert.Equal(ItemState.Present, items[2].State);
                Assert.Equal(ItemState.Absent, items[3].State);
                Assert.Equal(ItemState.Present, items[4].State);
                Assert.Equal("14.38.33130", items[4].Version);
                Assert.Equal(ItemState.Absent, items[5].State);
            }
            finally
            {
                // Removes both keys and clears the cache again, so later scans in this process
                // don't see them.
                Registry.LocalMachine.DeleteSubKeyTree(key, false);
                Registry.LocalMachine.DeleteSubKeyTree(key + "VC", false);
                typeof(SystemProbe).GetField("_displayNames", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            }
        }
    }
}
