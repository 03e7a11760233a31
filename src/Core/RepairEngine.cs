/*
 * Processes catalog items one at a time. Each item's file is downloaded into the download
 * directory, decrypted if needed, and then installed according to its kind. Run drives the loop
 * and counts outcomes. RepairOne reuses a non-empty cached file instead of downloading.
 * DownloadWithFallback walks the candidate URLs through Download, which writes to a .part file and
 * renames it into place only on success. Report updates the item and raises ItemProgress. DryRun
 * stops before any download, and DownloadOnly stops before installing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;

namespace DllFix.Core
{
    /// <summary>
    /// 执行器：按条目类型完成 下载 → 安装 两步。
    ///   1. 系统 DLL：先备份原文件，再复制到规范的 System32/SysWOW64 路径。
    ///   2. VC/DX 等运行库：作为安装器静默运行。
    ///   3. 压缩包：解压到下载目录下与文件同名的子目录。
    /// </summary>
    public class RepairEngine
    {
        /// <summary>
        /// Used both as the Timer delay in milliseconds (30 * 60000 = 1,800,000) and as the
        /// elapsed-minutes limit checked in the progress handler.
        /// </summary>
        private const int MaxDownloadMinutes = 30;      // 单文件下载上限
        private const int InstallTimeoutMs   = 900000;  // 安装器最长等待 15 分钟

        public bool DryRun        { get; set; }          // 跳过真实下载/安装
        public bool DownloadOnly  { get; set; }          // 只下载，不安装覆盖
        public int  Success       { get; private set; }
        public int  Failed        { get; private set; }

        public event Action<CatalogItem, int, string> ItemProgress;   // item, percent, message
        public event Action<int, int> Overall;                        // done, total

        /// <summary>串行执行，取消在条目之间生效。</summary>
        public void Run(IList<CatalogItem> items, CancellationToken token)
        {
            Success = 0; Failed = 0;
            Paths.EnsureDir(Paths.DownloadDir);
            int done = 0;

            foreach (var item in items)
            {
                // Cancellation is checked only between items, so an item that has started runs
                // until one of its own steps observes the token.
                if (token.IsCancellationRequested) break;
                // done counts every item attempted, failures included. For example, finishing the
                // third of five items raises Overall(3, 5) whatever the outcome. A cancelled item
                // breaks out before Overall is raised.
                done++;
                try
                {
                    RepairOne(item, token);
                    Success++;
                }
                catch (OperationCanceledException)
                {
                    item.State = ItemState.Unknown; item.Detail = "已取消";
                    break;
                }
                catch (Exception ex)
                {
                    Failed++;
                    item.State = ItemState.Failed;
                    item.Detail = ex.Message;
                    Log.Error("repair failed: " + item.Title, ex);
                }
                if (Overall != null) Overall(done, items.Count);
            }
        }

        private void RepairOne(CatalogItem item, CancellationToken token)
        {
            Log.Info("repair [" + item.Category + "] " + item.Title + " <- " + item.Download);

            if (DryRun)
            {
                item.State = ItemState.Done; item.Detail = "模拟模式：未实际下载/安装";
                Report(item, 100, item.Detail);
                return;
            }

            if (string.IsNullOrEmpty(item.Download))
                throw new InvalidOperationException("条目没有下载地址");

            // 1) 下载（失败则尝试其它候选地址）
            string local = Path.Combine(Paths.DownloadDir, SafeFileName(item.Download));
            // A zero-length file counts as absent, so an empty leftover is not a cache hit. An
            // existing non-empty file skips both the download and the decryption.
            if (!File.Exists(local) || new FileInfo(local).Length == 0)
            {
                DownloadWithFallback(item, local, token);
                // 解不开的加密包不能拿去覆盖 DLL 或运行，也不能留作缓存；压缩包（如 .rar）交给解压判断
                if (!Payload.Normalize(local) && item.Kind != ItemKind.Archive && !Payload.LooksPlain(local))
                {
                    // Reached only when Normalize returned false, the item is not an Archive, and
                    // the header is still unknown. A file that Normalize decrypted never gets
                    // here, because the && stops at its true result.
                    File.Delete(local);
                    throw new InvalidOperationException("下载的文件无法解密：" + Path.GetFileName(local));
                }
            }
            else Report(item, 100, "已存在缓存：" + Path.GetFileName(local));
            // A cancel requested during download or decryption surfaces here as
            // OperationCanceledException, which Run records as cancelled rather than failed.
            token.ThrowIfCancellationRequested();

            if (DownloadOnly)
            {
                item.State = ItemState.Done; item.Detail = "已下载：" + Path.GetFileName(local);
                Report(item, 100, item.Detail);
                return;
            }

            // 2) 按类型安装
            switch (item.Kind)
            {
                case ItemKind.SystemDll: ReplaceDll(item, local); break;
                case ItemKind.Installer: RunInstaller(item, local); break;
                case ItemKind.Archive:   Extract(item, local); break;
                default: throw new InvalidOperationException("未知条目类型");
            }

            item.State = ItemState.Done; item.Detail = "修复完成";
            Report(item, 100, item.Detail);
        }

        private void Download(CatalogItem item, string url, string local, CancellationToken token)
        {
            item.State = ItemState.Downloading;
            item.Detail = "下载中";
            Report(item, 0, "开始下载");

            // The Timer is disposed with this using block, so it can only cancel this WebClient
            // while this download is running. CancelAsync makes the awaited task end in
            // cancellation.
            using (var wc = new WebClient())
            // 没有进度事件（下载卡住）时也按时限中止
            using (new Timer(delegate { try { wc.CancelAsync(); } catch { } }, null, MaxDownloadMinutes * 60000, Timeout.Infinite))
            {
                wc.Headers.Add("User-Agent", "Mozilla/5.0 telriRel-Rebuild/1.0");
                var start = DateTime.UtcNow;
                wc.DownloadProgressChanged += (s, e) =>
                {
                    // This handler runs only when bytes arrive, so it covers slow but moving
                    // transfers, while the Timer covers transfers that have stalled.
                    if ((DateTime.UtcNow - start).TotalMinutes > MaxDownloadMinutes)
                    {
                        try { wc.CancelAsync(); } catch { }
                    }
                    double mb = e.BytesReceived / 1048576.0;
                    // An unknown total shows as 0.0 MB. For example, 5,242,880 bytes received
                    // shows as 5.0.
                    double total = e.TotalBytesToReceive > 0 ? e.TotalBytesToReceive / 1048576.0 : 0;
                    Report(item, e.ProgressPercentage, string.Format("下载中 {0:F1}/{1:F1} MB", mb, total));
                };
                string tmp = local + ".part";
                bool completed = false;
                // Blocking on the task keeps the engine synchronous. A cancel from either the
                // Timer or the progress check arrives here and is rethrown as TimeoutException.
                try { wc.DownloadFileTaskAsync(new Uri(url), tmp).GetAwaiter().GetResult(); completed = true; }
                catch (OperationCanceledException) { throw new TimeoutException("下载超过 " + MaxDownloadMinutes + " 分钟，已中止"); }
                finally
                {
                    // 不完整的临时文件必须清掉——否则下次会被当成缓存使用
                    if (File.Exists(tmp))
                    {
                        // Only a completed, non-empty .part file replaces local. A failed or empty
                        // one is deleted so it never becomes a cache file.
                        if (completed && new FileInfo(tmp).Length > 0)
                        {
                            if (File.Exists(local)) File.Delete(local);
                            File.Move(tmp, local);
                        }
                        else { try { File.Delete(tmp); } catch { } }
                    }
                }
            }
            // The token is checked only after the transfer ends, so a cancel during a long
            // download takes effect once that download finishes.
            token.ThrowIfCancellationRequested();
        }

        /// <summary>当前地址失败则依次尝试其它候选地址。</summary>
        private void DownloadWithFallback(CatalogItem item, string local, CancellationToken token)
        {
            var urls = ApiClient.Candidates(item.Download);
            Exception last = null;
            foreach (var u in urls)
            {
                if (token.IsCancellationRequested) throw new OperationCanceledException();
                // Every exception from Download is caught and the next URL is tried, including the
                // token check at its end. The check at the top of the loop then turns a cancel
                // into OperationCanceledException.
                try
                {
                    Log.Info("download try: " + u);
                    Download(item, u, local, token);
                    return;
                }
                catch (Exception ex) { last = ex; Log.Info("download failed (" + ex.Message + "): " + u); }
            }
            // Rethrows the last candidate's error. An empty candidate list gets the generic
            // message instead.
            if (last != null) throw last;
            throw new InvalidOperationException("没有可用的下载地址");
        }

        private void ReplaceDll(CatalogItem item, string local)
        {
            item.State = ItemState.Installing;
            Report(item, 100, "安装中");

            // 覆盖系统 DLL 必须先把地址展开到规范路径，并且具备管理员权限
            var target = Paths.ResolveX(item.FilePath);
            if (string.IsNullOrEmpty(target)) throw new InvalidOperationException("条目缺少目标路径");
            string dir = Path.GetDirectoryName(target);
            Paths.EnsureDir(dir);

            if (!SystemProbe.IsElevated)
                throw new InvalidOperationException("覆盖 " + target + " 需要管理员权限（请以管理员身份重新启动）");

            // disabled records whether redirection was actually turned off, so the finally block
            // calls Enable only to undo a Disable that succeeded.
            bool disabled = false;
            try
            {
                // 必须先关闭 WOW64 重定向，否则 C:\Windows\System32 会被重定向到 SysWOW64，覆盖无效
                disabled = Wow64.Disable();
                if (File.Exists(target))
                {
                    string bak = target + ".rebuild.bak";
                    // An existing backup is never overwritten, so repeated repairs keep the first
                    // copy taken. A failed backup is logged, and the replacement still goes ahead.
                    if (!File.Exists(bak))
                    {
                        try { File.Copy(target, bak, true); }
                        catch (Exception ex) { Log.Error("backup failed: " + target, ex); }
                    }
                    try { File.SetAttributes(target, FileAttributes.Normal); } catch { }
                }
                File.Copy(local, target, true);
                Log.Info("dll replaced: " + target);
            }
            finally
            {
                if (disabled) Wow64.Enable();
            }
        }

        private void RunInstaller(CatalogItem item, string local)
        {
            item.State = ItemState.Installing;
            string args = string.IsNullOrEmpty(item.CommandLine) ? "/q /norestart" : item.CommandLine;
            Report(item, 100, "安装中：" + Path.GetFileName(local) + " " + args);

            var psi = new ProcessStartInfo(local, args);
            psi.CreateNoWindow = true;
            psi.UseShellExecute = false;
            psi.WindowStyle = ProcessWindowStyle.Hidden;
            using (var p = Process.Start(psi))
            {
                if (p == null) throw new InvalidOperationException("安装器启动失败");
                // If the installer is still running after 900000 ms (15 minutes), it is killed on
                // a best-effort basis and the item fails with a timeout.
                if (!p.WaitForExit(InstallTimeoutMs))
                {
                    try { p.Kill(); } catch { }
                    throw new TimeoutException("安装超时：" + Path.GetFileName(local));
                }
                // Exit codes 3010 and 1641 count as success alongside 0. For example, an installer
                // returning 3010 leaves the item Done.
                int code = p.ExitCode;
                Log.Info("installer exit=" + code + " " + Path.GetFileName(local));
                // 0 = 成功、1641/3010 = 需要重启、其它非 0 = 失败
                if (code != 0 && code != 3010 && code != 1641)
                    throw new InvalidOperationException("安装器返回 " + code);
            }
        }

        private void Extract(CatalogItem item, string local)
        {
            item.State = ItemState.Installing;
            // The output folder is named after the archive without its extension. For example,
            // pack.rar extracts into the pack folder under DownloadDir.
            string dir = Path.Combine(Paths.DownloadDir, Path.GetFileNameWithoutExtension(local));
            Paths.EnsureDir(dir);
            Report(item, 100, "解压到 " + dir);

            // 7z.exe is tried first. The built-in zip extractor is a fallback only for names
            // ending in .zip, so any other format fails when 7z is missing or returns an error.
            bool ok = SevenZip.Extract(local, dir);
            if (!ok)
            {
                if (local.ToLowerInvariant().EndsWith(".zip"))
                {
                    try { System.IO.Compression.ZipFile.ExtractToDirectory(local, dir); ok = true; }
                    catch (Exception ex) { Log.Error("zip extract failed", ex); }
                }
                if (!ok) throw new InvalidOperationException("解压失败：" + Path.GetFileName(local));
            }
        }

        private void Report(CatalogItem item, int percent, string message)
        {
            item.Percent = percent;
            item.Detail = message;
            if (ItemProgress != null)
            {
                try { ItemProgress(item, percent, message); } catch { }
            }
        }

        private static string SafeFileName(string url)
        {
            string name;
            // Takes the last segment of the URI path and drops any query string. For example, a
            // path ending in /files/vc.exe followed by a query yields vc.exe. Text that is not an
            // absolute URI falls back to Path.GetFileName on the raw string.
            try { name = Path.GetFileName(new Uri(url).LocalPath); }
            catch { name = Path.GetFileName(url); }
            foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            return name;
        }
    }
}
