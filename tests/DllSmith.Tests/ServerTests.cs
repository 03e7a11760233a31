/*
 * Each test puts files into the stub server's data folder, through Stub.Serve or by writing under
 * Stub.Data. It then drives UpdateService, Catalog, RepairEngine, ApiClient or Program.SelfTest
 * against that folder and checks the files and item states left behind. File names come from
 * Unique, so tests that share that folder and Paths.DownloadDir don't collide. Encrypted builds
 * the IV-then-ciphertext layout the repair step decrypts, and PlainDll gives it input that needs
 * no padding.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DllFix.Core;
using Xunit;

namespace DllFix.Tests
{
    /// <summary>The jobs that talk to the distribution server, here the stub on 127.0.0.1.</summary>
    public class ServerTests
    {
        static string Unique(string ext)
        {
            // A GUID as 32 hex digits with no dashes, followed by the extension.
            return Guid.NewGuid().ToString("N") + ext;
        }

        /// <summary>A PE-looking file ("MZ" first) whose length is a multiple of the AES block.</summary>
        static byte[] PlainDll()
        {
            // 64 bytes is four 16-byte blocks, so PaddingMode.None can encrypt it. Bytes 0 and 1
            // are 'M' and 'Z', and the rest count up from 2 to 63.
            var plain = new byte[64];
            plain[0] = 0x4D; plain[1] = 0x5A;
            for (int i = 2; i < plain.Length; i++) plain[i] = (byte)i;
            return plain;
        }

        /// <summary>As Payload expects: a 16-byte IV, then AES-CBC without padding under its key.</summary>
        static byte[] Encrypted(byte[] plain)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = Encoding.UTF8.GetBytes("PLACEHOLDER_KEY_");
                aes.IV = new byte[16];
                for (int i = 0; i < 16; i++) aes.IV[i] = 0x11;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.None;
                // Without padding, the input must be a whole number of blocks. For PlainDll the
                // result is 16 IV bytes followed by 64 cipher bytes, 80 in all.
                var cipher = aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length);
                var all = new byte[16 + cipher.Length];
                Array.Copy(aes.IV, all, 16);
                Array.Copy(cipher, 0, all, 16, cipher.Length);
                return all;
            }
        }

        static byte[] Zip(string entry, string text)
        {
            using (var ms = new MemoryStream())
            {
                // leaveOpen true keeps ms usable after the archive is disposed, which is when the
                // zip's central directory gets written. ToArray comes after that.
                using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
                using (var w = new StreamWriter(zip.CreateEntry(entry).Open()))
                    w.Write(text);
                return ms.ToArray();
            }
        }

        static CatalogItem Item(ItemKind kind, string download, string filePath = null)
        {
            // Every item starts Absent, so a Done, Failed or unchanged state afterwards shows what
            // the engine did.
            return new CatalogItem { Name = "t", Category = "测试", Kind = kind, Download = download, FilePath = filePath, State = ItemState.Absent };
        }

        static void WriteUpdate(string version, string url, string sha)
        {
            // The stub copies these five fields into its answer only when this version is newer
            // than the caller's.
            File.WriteAllText(Path.Combine(Stub.Data, "update.json"),
                "{\"version\":\"" + version + "\",\"url\":\"" + url + "\",\"sha256\":\"" + sha + "\",\"notes\":\"修复\",\"mandatory\":true}");
        }

        [Fact]
        public void UpdateCheckOffersOnlyANewerVersion()
        {
            WriteUpdate("1.3.2", Stub.Url + "/download/DllSmith-1.3.2.exe", "abc");

            // 1.3.2 is newer than 1.3.1, so every field comes back. For 1.3.2 itself there is no
            // update, and Check returns null.
            var info = UpdateService.Check("1.3.1");

            Assert.NotNull(info);
            Assert.True(info.HasUpdate);
            Assert.Equal("1.3.2", info.Version);
            Assert.Equal(Stub.Url + "/download/DllSmith-1.3.2.exe", info.Url);
            Assert.Equal("abc", info.Sha256);
            Assert.Equal("修复", info.Notes);
            Assert.True(info.Mandatory);
            Assert.Null(UpdateService.Check("1.3.2"));
        }

        [Fact]
        public void UpdateDownloadChecksTheSha256()
        {
            var content = Encoding.UTF8.GetBytes("new build " + Guid.NewGuid());
            // Version 9.9.N, with N from the tick count, varies the downloaded file name. The
            // content is served under a unique name.
            var info = new UpdateInfo { HasUpdate = true, Version = "9.9." + Environment.TickCount % 1000, Url = Stub.Serve(Unique(".exe"), content) };
            using (var sha = SHA256.Create())
                info.Sha256 = BitConverter.ToString(sha.ComputeHash(content)).Replace("-", "");
            var seen = new List<int>();

            Assert.True(UpdateService.Download(info, (pct, done, total) => seen.Add(pct)));
            // The verified download lands in the temp folder as DllSmith-<version>.exe, and the
            // last progress report is 100.
            Assert.Equal(content, File.ReadAllBytes(Path.Combine(Path.GetTempPath(), "DllSmith-" + info.Version + ".exe")));
            Assert.Equal(100, seen[seen.Count - 1]);

            // A wrong hash and an empty hash are both refused.
            info.Sha256 = new string('0', 64);
            Assert.False(UpdateService.Download(info, null));
            info.Sha256 = "";
            Assert.False(UpdateService.Download(info, null));
        }

        [Fact]
        public void RemoteCatalogWinsOverTheLocalFile()
        {
            var key = "SystemDll_" + Catalog.OsTag() + "_64";
            var file = Path.Combine(Stub.Data, "catalog", key + ".json");
            File.WriteAllText(file, "[{\"FILENAME\":\"remote.dll\",\"FILEPATH\":\"?\",\"DOWNLOAD\":\"" + Stub.Url + "/download/remote.dll\"}]");
            try
            {
                // The served catalog replaces the local one and yields one item. FILENAME gives
                // the name, the "?" path becomes empty, and Where shows the download address.
                var item = Assert.Single(Catalog.LoadSystemDll(true));
                Assert.Equal("remote.dll", item.Name);
                Assert.Equal("", item.FilePath);
                Assert.Equal(Stub.Url + "/download/remote.dll", item.Where);
            }
            finally { File.Delete(file); }
        }

        [Fact]
        public void RepairDecryptsDllsExtractsArchivesAndMarksFailures()
        {
            var target = Path.Combine(Temp.Dir("repair"), "System32", "x.dll");
            var zipName = Unique(".zip");
            var garbled = Unique(".dll");
            // Four items: an encrypted DLL for a target file, a zip, an installer address that was
            // never served (404), and a 40-byte DLL of zeros whose 24 bytes after the IV are not a
            // whole number of blocks.
            var items = new List<CatalogItem>
            {
                Item(ItemKind.SystemDll, Stub.Serve(Unique(".dll"), Encrypted(PlainDll())), target),
                Item(ItemKind.Archive, Stub.Serve(zipName, Zip("inner.txt", "hello"))),
                Item(ItemKind.Installer, Stub.Url + "/download/" + Unique(".exe")),
                Item(ItemKind.SystemDll, Stub.Serve(garbled, new byte[40]), target + ".garbled"),
            };
            var engine = new RepairEngine();
            // A 7z.exe that fills its output pipe and fails, so the .zip is extracted without it.
            Directory.CreateDirectory(Path.GetDirectoryName(Paths.SevenZipExe));
            // 300000 bytes is more than a pipe buffer holds, so a run that never reads the output
            // would block. The 60 s Wait turns such a hang into a failed assertion.
            File.WriteAllText(Paths.SevenZipExe, "#!/bin/sh\nhead -c 300000 /dev/zero\nexit 2\n");
            Process.Start("chmod", "+x \"" + Paths.SevenZipExe + "\"").WaitForExit();
            try { Assert.True(Task.Run(() => engine.Run(items, CancellationToken.None)).Wait(60000)); }
            finally { File.Delete(Paths.SevenZipExe); }

            // The successes are the DLL and the zip. The failures are the 404 and the garbled DLL,
            // which leaves neither a target nor a kept download.
            Assert.Equal(2, engine.Success);
            Assert.Equal(2, engine.Failed);
            Assert.Equal(ItemState.Done, items[0].State);
            Assert.Equal(PlainDll(), File.ReadAllBytes(target));
            Assert.Equal(ItemState.Done, items[1].State);
            // The archive is extracted into a DownloadDir folder named after the zip without its
            // extension.
            var extracted = Path.Combine(Paths.DownloadDir, Path.GetFileNameWithoutExtension(zipName), "inner.txt");
            Assert.Equal("hello", File.ReadAllText(extracted));
            Assert.Equal(ItemState.Failed, items[2].State);
            Assert.Contains("404", items[2].Detail);
            Assert.Equal(ItemState.Failed, items[3].State);
            Assert.False(File.Exists(target + ".garbled"));
            Assert.False(File.Exists(Path.Combine(Paths.DownloadDir, garbled)));
        }

        [Fact]
        public void RepairFallsBackToTheAddressTheProxyGives()
        {
            var name = Unique(".dll");
            var tag = Catalog.OsTag() + "/64/";
            // The URL points under download/DLL/, where nothing is stored. The file exists only as
            // download/<tag><name>_encrypt, so the item can only succeed through the address the
            // proxy answers with.
            var url = Stub.Url + "/download/DLL/" + tag + name;
            Directory.CreateDirectory(Path.Combine(Stub.Data, "download", tag));
            File.WriteAllBytes(Path.Combine(Stub.Data, "download", tag, name + "_encrypt"), Encrypted(PlainDll()));
            var item = Item(ItemKind.SystemDll, url, Path.Combine(Temp.Dir("repair"), "x.dll"));

            new RepairEngine().Run(new[] { item }, CancellationToken.None);

            Assert.Equal(ItemState.Done, item.State);
            Assert.Equal(PlainDll(), File.ReadAllBytes(item.FilePath));
            // Candidates lists the catalog URL first, then the same path with the DLL/ part
            // dropped and "_encrypt" appended.
            Assert.Equal(new[] { url, Stub.Url + "/download/" + tag + name + "_encrypt" }, ApiClient.Candidates(url));
        }

        [Fact]
        public void DownloadOnlyAndDryRunLeaveTheTargetAlone()
        {
            var dir = Temp.Dir("repair");
            var name = Unique(".dll");
            var fetched = Item(ItemKind.SystemDll, Stub.Serve(name, PlainDll()), Path.Combine(dir, "a.dll"));
            // DownloadOnly keeps the fetched file in DownloadDir under its served name and marks
            // the item Done, but does not write the target.
            new RepairEngine { DownloadOnly = true }.Run(new[] { fetched }, CancellationToken.None);

            Assert.Equal(ItemState.Done, fetched.State);
            Assert.StartsWith("已下载：", fetched.Detail);
            Assert.True(File.Exists(Path.Combine(Paths.DownloadDir, name)));
            Assert.False(File.Exists(Path.Combine(dir, "a.dll")));

            var dryName = Unique(".dll");
            var dry = Item(ItemKind.SystemDll, Stub.Serve(dryName, PlainDll()), Path.Combine(dir, "b.dll"));
            // DryRun marks the item Done without downloading or writing anything.
            new RepairEngine { DryRun = true }.Run(new[] { dry }, CancellationToken.None);

            Assert.Equal(ItemState.Done, dry.State);
            Assert.False(File.Exists(Path.Combine(Paths.DownloadDir, dryName)));
            Assert.False(File.Exists(Path.Combine(dir, "b.dll")));
        }

        [Fact]
        public void CancelStopsBetweenItems()
        {
            var items = new[]
            {
                Item(ItemKind.SystemDll, Stub.Url + "/download/a.dll"),
                Item(ItemKind.SystemDll, Stub.Url + "/download/b.dll"),
            };
            var cts = new CancellationTokenSource();
            var engine = new RepairEngine { DryRun = true };
            // Cancelling from Overall lets the first item complete and leaves the second Absent.
            // With DryRun, a.dll and b.dll never need to exist on the server.
            engine.Overall += (done, total) => cts.Cancel();

            engine.Run(items, cts.Token);

            Assert.Equal(1, engine.Success);
            Assert.Equal(ItemState.Done, items[0].State);
            Assert.Equal(ItemState.Absent, items[1].State);
        }

        [Fact]
        public void SelfTestDownloadsAndReportsTheFormat()
        {
            var url = Stub.Serve(Unique(".dll"), PlainDll());
            // SelfTest is private and static. It is expected to return 0 and write selftest.txt in
            // Paths.BaseDir with the URL used, the byte count and PE/MZ as the format of the
            // 64-byte PlainDll.
            var selfTest = typeof(Program).GetMethod("SelfTest", BindingFlags.NonPublic | BindingFlags.Static);

            Assert.Equal(0, selfTest.Invoke(null, new object[] { url }));

            var report = File.ReadAllText(Path.Combine(Paths.BaseDir, "selftest.txt"));
            Assert.Contains("used    : " + url, report);
            Assert.Contains("bytes   : 64", report);
            Assert.Contains("format  : PE/MZ", report);
        }

        [Fact]
        public void PingLeavesALineOnTheServer()
        {
            var log = Path.Combine(Stub.Data, "pings.log");

            // The stub appends one line per ping with the machine GUID and the version, which is
            // 1.3.1 here.
            ApiClient.Ping();

            Assert.Contains("machine=" + SystemProbe.MachineGuid() + " version=1.3.1", File.ReadAllText(log));
        }
    }
}
