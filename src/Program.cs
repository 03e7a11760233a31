/*
 * Enforces a single running instance through a named mutex, then either runs one command-line
 * maintenance mode or opens the main window. --selftest downloads a URL through its candidates and
 * writes a header report. --preview-update shows the update dialog with fixed sample values.
 * --clean-cancel-test exercises cancelling the cache cleaner on a generated temporary tree.
 * --scan-report scans the catalogs and writes the missing items to a file. The mutex stays held
 * until the process ends or ReleaseSingleInstance runs.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using DllFix.Core;
using DllFix.Ui;

namespace DllFix
{
    public static class Program
    {
        private static Mutex _mutex;

        [STAThread]
        public static int Main(string[] args)
        {
            bool created;
            // Requesting initial ownership means the first process owns the mutex. A later process
            // sees created == false and exits with 0 after a message.
            _mutex = new Mutex(true, "telriRel_DLLFixer_Rebuild_SingleInstance", out created);
            if (!created)
            {
                MessageBox.Show("程序已在运行。", "DllSmith", MessageBoxButton.OK, MessageBoxImage.Information);
                return 0;
            }

            Paths.EnsureDir(Paths.LogDir);
            Log.Init();

            // Modes are matched on args[0] only. The modes that take a value need at least two
            // arguments, so "--selftest" on its own falls through to the later checks and finally
            // opens the main window.
            if (args != null && args.Length >= 2 && args[0] == "--selftest")
                return SelfTest(args[1]);

            if (args != null && args.Length >= 1 && args[0] == "--preview-update")
            {
                var previewApp = new Application();
                previewApp.ShutdownMode = ShutdownMode.OnLastWindowClose;
                var info = new DllFix.Core.UpdateInfo();
                info.HasUpdate = true;
                info.Version = "1.0.4";
                var dlg = new DllFix.Ui.UpdateDialog(info);
                // Shows the dialog at 38 percent with fixed byte counts and no network access.
                dlg.SetProgress(38, 1084000L, 2854000L);
                dlg.Show();
                return previewApp.Run(dlg);
            }

            if (args != null && args.Length >= 1 && args[0] == "--clean-cancel-test")
            {
                // The tree is 40 folders of 200 files, each holding 4096 'x' characters. That
                // makes 8,000 files and 32,000 KB before cleaning.
                string testDir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "DllSmithCancelTest");
                try { System.IO.Directory.Delete(testDir, true); } catch {}
                System.IO.Directory.CreateDirectory(testDir);
                for (int d = 0; d < 40; d++)
                {
                    string subDir = System.IO.Path.Combine(testDir, "d" + d);
                    System.IO.Directory.CreateDirectory(subDir);
                    for (int f = 0; f < 200; f++)
                        System.IO.File.WriteAllText(System.IO.Path.Combine(subDir, "f" + f + ".tmp"), new string('x', 4096));
                }
                int beforeCount = System.IO.Directory.GetFiles(testDir, "*", System.IO.SearchOption.AllDirectories).Length;
                var item = new DllFix.Ui.CleanItem();
                item.Name = "沙盒取消测试"; item.Path = testDir; item.Files = beforeCount; item.Selected = true;
                DllFix.Ui.CleanEngine.CancelRequested = false;
                // A background thread sets CleanEngine.CancelRequested after 120 ms, while
                // CleanCaches is still working on this thread.
                var t = new System.Threading.Thread(delegate()
                {
                    System.Threading.Thread.Sleep(120);
                    DllFix.Ui.CleanEngine.CancelRequested = true;
                });
                t.IsBackground = true;
                t.Start();
                var list = new System.Collections.Generic.List<DllFix.Ui.CleanItem>();
                list.Add(item);
                long freed = DllFix.Ui.CleanEngine.CleanCaches(list, null, null);
                // The flag is read before it is reset, so the report shows whether cancellation
                // was requested. stoppedEarly is true whenever any file survived, for example
                // after=3500.
                bool cancelled = DllFix.Ui.CleanEngine.CancelRequested;
                DllFix.Ui.CleanEngine.CancelRequested = false;
                int afterCount = 0;
                try { afterCount = System.IO.Directory.GetFiles(testDir, "*", System.IO.SearchOption.AllDirectories).Length; } catch {}
                string report = "before=" + beforeCount + " after=" + afterCount + " freed=" + (freed / 1024) + "KB cancelFlag=" + cancelled + " stoppedEarly=" + (afterCount > 0);
                Console.WriteLine(report);
                System.IO.File.WriteAllText(System.IO.Path.Combine(DllFix.Core.Paths.LogDir, "clean-cancel-test.txt"), report);
                try { System.IO.Directory.Delete(testDir, true); } catch {}
                return 0;
            }

            if (args != null && args.Length >= 2 && args[0] == "--scan-report")
                return ScanReport(args[1]);

            Paths.EnsureDir(Paths.LogDir);
            Paths.EnsureDir(Paths.DownloadDir);
            Log.Init();
            Log.Info("license=" + License.BadgeText + " machine=" + License.Current.Machine);

            var app = new App();
            app.ShutdownMode = ShutdownMode.OnLastWindowClose;
            var w = new MainWindow();
            // app.Run blocks until the last window closes, and its return value becomes the
            // process exit code.
            return app.Run(w);
        }

        /// <summary>让位给新版本：释放单实例锁，新进程才能启动。</summary>
        internal static void ReleaseSingleInstance()
        {
            // A second call finds _mutex null and returns. ReleaseMutex must run on the thread
            // that acquired the mutex in Main, otherwise it throws.
            if (_mutex == null) return;
            _mutex.ReleaseMutex();
            _mutex.Close();
            _mutex = null;
        }

        private static int ScanReport(string outFile)
        {
            var items = new System.Collections.Generic.List<DllFix.Core.CatalogItem>();
            // Every catalog is loaded with the OS bitness. The scan then runs with redirection
            // disabled, so System32 paths are checked as written rather than in SysWOW64.
            items.AddRange(DllFix.Core.Catalog.LoadSystemDll(Environment.Is64BitOperatingSystem));
            items.AddRange(DllFix.Core.Catalog.LoadRuntime("运行库", "VC_Scan", Environment.Is64BitOperatingSystem));
            items.AddRange(DllFix.Core.Catalog.LoadRuntime("运行库", "VC_DLL_Scan", Environment.Is64BitOperatingSystem));
            items.AddRange(DllFix.Core.Catalog.LoadRuntime("DirectX", "DirectX", Environment.Is64BitOperatingSystem));
            items.AddRange(DllFix.Core.Catalog.LoadRuntime("DownLevel", "downlevel", Environment.Is64BitOperatingSystem));
            items.AddRange(DllFix.Core.Catalog.LoadRuntime("Network", "NETWORK", Environment.Is64BitOperatingSystem));

            bool disabled = DllFix.Core.Wow64.Disable();
            try { DllFix.Core.Scanner.Scan(items, null); }
            finally { if (disabled) DllFix.Core.Wow64.Enable(); }

            var sb = new System.Text.StringBuilder();
            var missingLines = new System.Text.StringBuilder();
            int absent = 0, present = 0;
            // Each category maps to a two-slot counter, with index 0 for absent and index 1 for
            // present. For example, a category with 3 missing and 10 found items holds {3, 10}.
            var perCat = new System.Collections.Generic.Dictionary<string, int[]>();
            foreach (var it in items)
            {
                bool missing = it.State == DllFix.Core.ItemState.Absent;
                if (missing) absent++; else present++;
                if (!perCat.ContainsKey(it.Category)) perCat[it.Category] = new int[2];
                perCat[it.Category][missing ? 0 : 1]++;
                if (missing)
                    missingLines.AppendLine(string.Format("[缺失] {0,-8} {1,-30} arch={2} path={3}", it.Category, it.Name, it.Arch, it.Where));
            }
            sb.AppendLine("total=" + items.Count + " absent=" + absent + " present=" + present);
            foreach (var kv in perCat)
                sb.AppendLine("  " + kv.Key + ": absent=" + kv.Value[0] + " present=" + kv.Value[1]);
            sb.AppendLine("---- 缺失明细 ----");
            // The file gets the summary followed by the missing details, while the console gets
            // only the summary.
            System.IO.File.WriteAllText(outFile, sb.ToString() + missingLines.ToString(), System.Text.Encoding.UTF8);
            Console.WriteLine(sb.ToString());
            return 0;
        }

        private static int SelfTest(string catalogUrl)
        {
            var sb = new System.Text.StringBuilder();
            try
            {
                var candidates = DllFix.Core.ApiClient.Candidates(catalogUrl);
                sb.AppendLine("catalog : " + catalogUrl);
                sb.AppendLine("candidates: " + candidates.Count);
                var tmp = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "rebuild-selftest.bin");
                string used = null;
                System.Exception lastX = null;
                // Candidates are tried in order with a plain synchronous download. The first one
                // that completes is used, and each earlier failure is listed.
                foreach (var url in candidates)
                {
                    try
                    {
                        using (var wc = new System.Net.WebClient())
                        {
                            wc.Headers.Add("User-Agent", "telriRel-Rebuild/1.0");
                            wc.DownloadFile(url, tmp);
                        }
                        used = url;
                        break;
                    }
                    catch (System.Exception x) { lastX = x; sb.AppendLine("fail    : " + url + " | " + x.Message); }
                }
                // With no candidates, lastX is null, so the generic message is thrown instead.
                if (used == null) throw lastX ?? new System.InvalidOperationException("no candidate worked");
                sb.AppendLine("used    : " + used);
                // Normalize decrypts in place, so the size and header below describe the decrypted
                // file whenever it succeeded.
                if (DllFix.Core.Payload.Normalize(tmp))
                    sb.AppendLine("decrypt : ok (key=PLACEHOLDER_KEY_, CBC, IV=前16字节)");
                var fi = new System.IO.FileInfo(tmp);
                sb.AppendLine("bytes   : " + fi.Length);
                using (var fs = System.IO.File.OpenRead(tmp))
                {
                    var head = new byte[8];
                    fs.Read(head, 0, 8);
                    sb.AppendLine("header  : " + BitConverter.ToString(head));
                    bool isZip = head[0] == 0x50 && head[1] == 0x4B;
                    bool is7z = head[0] == 0x37 && head[1] == 0x7A;
                    bool isPe = head[0] == 0x4D && head[1] == 0x5A;
                    // Unlike LooksPlain, this label does not check for the OLE/MSI signature, so
                    // such a file is reported as encrypted-or-unknown.
                    sb.AppendLine("format  : " + (isPe ? "PE/MZ" : is7z ? "7z" : isZip ? "zip" : "encrypted-or-unknown"));
                }
                System.IO.File.WriteAllText(System.IO.Path.Combine(DllFix.Core.Paths.BaseDir, "selftest.txt"), sb.ToString(), System.Text.Encoding.UTF8);
                return 0;
            }
            catch (System.Exception ex)
            {
                sb.AppendLine("ERROR: " + ex.Message);
                try { System.IO.File.WriteAllText(System.IO.Path.Combine(DllFix.Core.Paths.BaseDir, "selftest.txt"), sb.ToString(), System.Text.Encoding.UTF8); } catch { }
                return 1;
            }
        }
    }
}
