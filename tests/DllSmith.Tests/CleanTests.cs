/*
 * Drives CleanEngine against folders built under temporary roots. Filled puts a 1000-byte file and
 * a 500-byte file one level deeper into a folder, so a full clean frees 1500 bytes and must reach
 * into subfolders. The tests check the bytes freed, the files left, the rows found and the refusal
 * messages. Two pieces of process-wide state are shared between tests: the static
 * CleanEngine.CancelRequested flag, and the XDG_DATA_HOME and XDG_CONFIG_HOME variables. On Mono
 * those variables decide where Environment.GetFolderPath finds local and roaming application data,
 * and Dispose resets both after every test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DllFix.Core;
using DllFix.Ui;
using Xunit;

namespace DllFix.Tests
{
    /// <summary>
    /// The cleaning jobs of the clean page. CleanEngine only empties folders whose path holds one of
    /// its allow-list fragments such as "\temp\"; here '\' is a file-name character, so a folder
    /// named "a\temp\b" is allowed.
    /// </summary>
    public class CleanTests : IDisposable
    {
        /// <summary>
        /// xUnit calls this after each test. Without it, a test that sets the cancel flag would
        /// make every later clean return 0, and redirected data folders would leak into later
        /// scans.
        /// </summary>
        public void Dispose()
        {
            CleanEngine.CancelRequested = false;
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
        }

        /// <summary>
        /// Files is set by hand to what a scan would have counted. The tests pass 2 to match what
        /// Filled creates.
        /// </summary>
        static CleanItem Row(string path, bool selected, int files)
        {
            return new CleanItem { Name = Path.GetFileName(path), Path = path, Selected = selected, Files = files };
        }

        static string Filled(string dir)
        {
            Temp.File(dir, "a.tmp", 1000);
            Temp.File(Path.Combine(dir, "sub"), "b.tmp", 500);
            return dir;
        }

        /// <summary>
        /// Counts files at every depth, so a file left in the sub folder still shows.
        /// </summary>
        static int Count(string dir)
        {
            return Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Length;
        }

        [Fact]
        public void CleanEmptiesSelectedAllowedRowsAndReturnsTheirBytes()
        {
            var root = Temp.Dir("clean");
            // Path.Combine keeps "a\temp\b" as one folder name that carries the allow-list
            // fragment "\temp\". The unselected row has it too and must be left alone.
            var chosen = Filled(Path.Combine(root, "a\\temp\\b"));
            var other = Filled(Path.Combine(root, "c\\temp\\d"));
            var rows = new List<CleanItem> { Row(chosen, true, 2), Row(other, false, 2) };

            long freed = CleanEngine.CleanCaches(rows, null, null);

            // 1500 = 1000 + 500: both files of the selected folder, the nested one included. The
            // folder itself stays, now empty, and its row reaches 100 percent.
            Assert.Equal(1500, freed);
            Assert.True(Directory.Exists(chosen));
            Assert.Empty(Directory.GetFileSystemEntries(chosen));
            Assert.Equal(100, rows[0].Percent);
            Assert.Equal(2, Count(other));
            Assert.Equal(0, rows[1].Percent);
        }

        [Fact]
        public void FolderOutsideTheAllowListIsRefusedAndLeftWhole()
        {
            var outside = Filled(Temp.Dir("outside"));
            var refused = new List<string>();

            // The folder is selected, but its path holds no allow-list fragment, so the refusal
            // goes to the third callback and nothing is removed.
            long freed = CleanEngine.CleanCaches(new[] { Row(outside, true, 2) }, null, refused.Add);

            Assert.Equal(0, freed);
            Assert.Equal(2, Count(outside));
            Assert.Contains(refused, line => line.StartsWith("拒绝清理"));
        }

        [Fact]
        public void CancelBeforeOrDuringTheRunLeavesFiles()
        {
            var root = Temp.Dir("cancel");
            var before = Filled(Path.Combine(root, "a\\temp\\b"));
            // With the flag already set, the run is expected to free nothing and return 0.
            CleanEngine.CancelRequested = true;
            Assert.Equal(0, CleanEngine.CleanCaches(new[] { Row(before, true, 2) }, null, null));
            Assert.Equal(2, Count(before));

            CleanEngine.CancelRequested = false;
            var during = Filled(Path.Combine(root, "c\\temp\\d"));
            // The progress callback raises the flag on its first report, and both files are still
            // expected to be there afterwards.
            CleanEngine.CleanCaches(new[] { Row(during, true, 2) }, (pct, text) => CleanEngine.CancelRequested = true, null);
            Assert.Equal(2, Count(during));
        }

        [Fact]
        public void CacheScanMeasuresBytesAndFiles()
        {
            var local = Temp.Dir("local");
            // CrashDumps under the redirected local data folder is expected as a cache row that is
            // measured but not preselected.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", local);
            var dumps = Filled(Path.Combine(local, "CrashDumps"));

            var rows = CleanEngine.ScanCaches(null, null);

            var row = rows.Find(r => r.Path == dumps);
            Assert.NotNull(row);
            Assert.Equal(1500, row.Bytes);
            Assert.Equal(2, row.Files);
            Assert.Equal(CleanKind.Cache, row.Kind);
            Assert.False(row.Selected);
        }

        [Fact]
        public void BigFolderScanKeepsFoldersFromTheThresholdUp()
        {
            var local = Temp.Dir("local");
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", local);
            // Roaming is pointed at an empty folder, so only the three folders made here can show
            // up, as Assert.Single needs.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Temp.Dir("roaming"));
            var big = Filled(Path.Combine(local, "BigApp"));
            Temp.File(Path.Combine(local, "SmallApp"), "s.bin", 1499);
            Filled(Path.Combine(local, "Temp"));

            // The threshold is 1500. BigApp, at exactly 1500 bytes, is kept, so the bound is
            // inclusive. SmallApp, at 1499, is dropped. Temp also holds 1500 bytes but is not
            // expected among the big folders.
            var rows = CleanEngine.ScanBigFolders(null, 1500, null);

            var row = Assert.Single(rows);
            Assert.Equal(big, row.Path);
            Assert.Equal(CleanKind.BigFolder, row.Kind);
            Assert.Equal(1500, row.Bytes);
        }

        [Fact]
        public void MigrateRefusesMissingSourceEmptyTargetAndSameDrive()
        {
            var src = Filled(Temp.Dir("migrate"));

            // Each refusal comes back as a message: first a missing source, then an empty target,
            // then a target that, like every Temp.Dir folder, is on the source's drive. The final
            // count shows that nothing was moved.
            Assert.Equal("源目录不存在", CleanEngine.Migrate(Row(src + "-gone", true, 0), Temp.Dir("to"), null, null));
            Assert.Equal("请先选择目标目录", CleanEngine.Migrate(Row(src, true, 2), "", null, null));
            Assert.Equal("目标目录不能在同一磁盘", CleanEngine.Migrate(Row(src, true, 2), Temp.Dir("to"), null, null));
            Assert.Equal(2, Count(src));
        }
    }
}
