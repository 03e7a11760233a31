/*
 * Checks how Catalog.LoadRuntime turns raw catalog rows into CatalogItem fields. The test writes
 * five rows as RowRules_64.json into the VCDirectxJson folder under Paths.JsonDir, loads them
 * under the key RowRules with the category 运行库, and asserts the check kind, item kind, arch, name
 * and file name derived for each row. The file is deleted afterwards so it does not stay in the
 * shared catalog folder.
 */
using System.IO;
using DllFix.Core;
using Xunit;

namespace DllFix.Tests
{
    public class CatalogTests
    {
        /// <summary>
        /// Each row exercises one rule: placeholder names and paths, a MATCH pattern, a plain
        /// FILEPATH, FILEPATH "0" for a registry check, and a DOWNLOADDLL next to DOWNLOAD.
        /// </summary>
        const string Rows = @"[
  { ""DISPLAYNAME"": ""?"", ""DISPLAYVERIONS"": ""Foo   Runtime (x86)"", ""FILEPATH"": ""???"", ""DOWNLOAD"": ""http://h/x/setup.exe?lang=zh"" },
  { ""DISPLAYNAME"": ""N"", ""FILEPATH"": ""X:\\Windows\\a.dll"", ""MATCH"": ""a*.dll"", ""DOWNLOAD"": ""http://h/pack.ZIP"" },
  { ""DISPLAYNAME"": ""N2"", ""FILEPATH"": ""X:\\Windows\\b.dll"", ""DOWNLOAD"": ""http://h/b.dll"" },
  { ""DISPLAYNAME"": ""Bar Redistributable x64"", ""FILEPATH"": ""0"", ""DOWNLOAD"": ""http://h/bar.msi"" },
  { ""DISPLAYNAME"": ""Baz"", ""DOWNLOAD"": ""http://h/baz.exe"", ""DOWNLOADDLL"": ""http://h/DLL/baz.dll"" }
]";

        [Fact]
        public void RuntimeRowsGetCheckKindDeliveryArchAndName()
        {
            var dir = Path.Combine(Paths.JsonDir, "VCDirectxJson");
            Directory.CreateDirectory(dir);
            var file = Path.Combine(dir, "RowRules_64.json");
            File.WriteAllText(file, Rows);
            try
            {
                var items = Catalog.LoadRuntime("运行库", "RowRules", true);

                Assert.Equal(5, items.Count);
                var foo = items[0];
                // The placeholder values "?" and "???" are expected to come back empty, and with
                // neither a path nor a display name the check is Unknown.
                Assert.Equal("", foo.DisplayName);
                Assert.Equal("", foo.FilePath);
                Assert.Equal(CheckKind.Unknown, foo.Check);
                Assert.Equal(ItemKind.Installer, foo.Kind);
                // Arch comes from the "(x86)" in DISPLAYVERIONS, and Name is that text with the
                // arch removed and its run of spaces collapsed. FileName drops the "?lang=zh"
                // query from the URL.
                Assert.Equal("x86", foo.Arch);
                Assert.Equal("Foo Runtime", foo.Name);
                Assert.Equal("setup.exe", foo.FileName);
                Assert.Equal("—", foo.Version);
                Assert.Equal("运行库", foo.Category);

                // MATCH gives a pattern check, and the upper-case .ZIP extension still counts as
                // an archive. The row has no arch text, yet its arch is expected to be x64.
                Assert.Equal(CheckKind.MatchPattern, items[1].Check);
                Assert.Equal(ItemKind.Archive, items[1].Kind);
                Assert.Equal("x64", items[1].Arch);

                Assert.Equal(CheckKind.FileExists, items[2].Check);
                Assert.Equal(ItemKind.SystemDll, items[2].Kind);

                // FILEPATH "0" switches to a check by uninstall display name, .msi is an
                // installer, and the trailing " x64" is cut from the name.
                Assert.Equal(CheckKind.RegistryDisplayName, items[3].Check);
                Assert.Equal(ItemKind.Installer, items[3].Kind);
                Assert.Equal("Bar Redistributable", items[3].Name);

                // DOWNLOADDLL replaces DOWNLOAD, so the row becomes a system DLL named after the
                // DLL URL.
                Assert.Equal(ItemKind.SystemDll, items[4].Kind);
                Assert.Equal("http://h/DLL/baz.dll", items[4].Download);
                Assert.Equal("baz.dll", items[4].FileName);
            }
            finally { File.Delete(file); }
        }
    }
}
