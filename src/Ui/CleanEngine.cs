/*
 * Measures and clears cache locations, and moves large app-data folders to another drive. All
 * members are static and share one volatile cancel flag. ScanCaches builds CleanItem rows from a
 * table of named locations plus one row per recycle bin. CleanCaches takes the selected rows,
 * splits each row's joined Path back into roots and hands each root to PurgePath, which ends in
 * the allow-list check of DeleteTreeContent. ScanBigFolders sizes the top-level app-data folders.
 * Migrate moves one with robocopy, links the old path to the new one and appends a rollback
 * record.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using DllFix.Core;

// 磁盘清理引擎：缓存扫描与清理（跳过占用、白名单限定）+ 大文件夹迁移（robocopy 移动、
// 确认源目录已空后建目录联接兼容原路径、写回滚记录）。按规格不碰注册表、不碰系统关键目录。
namespace DllFix.Ui
{
    public static class CleanEngine
    {
        // 清理白名单：缓存清理只允许在这些目录布局内删除，防止误删重要文件
        static readonly string[] AllowedRoots = new string[] {
            "\\temp\\", "\\windows\\temp", "\\windows\\logs", "\\windows\\panther",
            "\\windows\\prefetch", "\\softwaredistribution", "\\crashdumps",
            "\\microsoft\\windows\\explorer", "\\microsoft\\edge\\user data",
            "\\google\\chrome\\user data", "\\tencent", "\\appdata\\local\\temp" };
        // 浏览器各配置下、以及 Tencent 下真正会被清理的子目录：扫描只统计这些，与清理一致
        static readonly string[] BrowserCacheDirs = { "Cache", "Code Cache", "GPUCache", "Service Worker", "CacheStorage" };
        static readonly string[] TencentCacheDirs = { "temp", "Temp", "Crash", "crash", "log", "Log" };
        /// <summary>
        /// Read by CleanCaches before each selected row, by DeleteTreeContent before and during
        /// each folder's file loop, and by RunRobocopy's polling loop; volatile so a write from the
        /// UI thread is seen by the worker. Nothing here resets it, so the caller must clear it
        /// before another run.
        /// </summary>
        public static volatile bool CancelRequested;

        /// <summary>
        /// Thresholds use binary units: 1,572,864 bytes reaches 1024*1024 and prints "1.5 MB",
        /// while 1023 prints "1023 B"; negative values fall through to the byte branch.
        /// </summary>
        public static string FormatSize(long bytes)
        {
            if (bytes >= 1024L * 1024 * 1024) return string.Format("{0:0.00} GB", bytes / (1024.0 * 1024 * 1024));
            if (bytes >= 1024L * 1024) return string.Format("{0:0.0} MB", bytes / (1024.0 * 1024));
            if (bytes >= 1024L) return string.Format("{0:0} KB", bytes / 1024.0);
            return bytes + " B";
        }

        // ---------- 缓存扫描 ----------

        public static List<CleanItem> ScanCaches(Action<string> log, Action<int, string> progress)
        {
            var localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var windir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

            // Each row is {display name, detail text, "1" if preselected, roots...}; every element
            // from index 3 on is a root, so a row can cover several paths, as the logs row does
            // with Logs and Panther.
            var defs = new List<string[]>();
            defs.Add(new[] { "用户临时文件", "%TEMP%", "1", Path.GetTempPath() });
            defs.Add(new[] { "系统临时文件", "%WINDIR%\\Temp", "1", Path.Combine(windir, "Temp") });
            defs.Add(new[] { "Windows 更新缓存", "SoftwareDistribution\\Download", "1", Path.Combine(windir, "SoftwareDistribution", "Download") });
            defs.Add(new[] { "传递优化缓存", "DeliveryOptimization", "1", Path.Combine(windir, "SoftwareDistribution", "DeliveryOptimization") });
            defs.Add(new[] { "预读取文件", "Prefetch", "1", Path.Combine(windir, "Prefetch") });
            defs.Add(new[] { "Windows 日志", "Logs / Panther", "0", Path.Combine(windir, "Logs"), Path.Combine(windir, "Panther") });
            defs.Add(new[] { "崩溃转储", "CrashDumps", "0", Path.Combine(localApp, "CrashDumps") });
            defs.Add(new[] { "系统内存转储", "MEMORY.DMP", "0", Path.Combine(windir, "MEMORY.DMP") });
            defs.Add(new[] { "缩略图 / 图标缓存", "Explorer\\thumbcache", "1", Path.Combine(localApp, "Microsoft", "Windows", "Explorer") });
            defs.Add(new[] { "Edge 缓存", "Edge\\User Data\\*\\Cache", "0", Path.Combine(localApp, "Microsoft", "Edge", "User Data") });
            defs.Add(new[] { "Chrome 缓存", "Chrome\\User Data\\*\\Cache", "0", Path.Combine(localApp, "Google", "Chrome", "User Data") });
            defs.Add(new[] { "微信 / QQ 缓存", "Tencent 缓存", "0", Path.Combine(roaming, "Tencent"), Path.Combine(localApp, "Tencent") });

            var list = new List<CleanItem>();
            // The recycle-bin phase counts as one extra step, so with 12 rows the loop reports
            // 1*100/13 = 7 up to 12*100/13 = 92 before the bins are measured.
            int total = defs.Count + 1, done = 0;
            foreach (var d in defs)
            {
                var roots = new string[d.Length - 3];
                for (int i = 3; i < d.Length; i++) roots[i - 3] = d[i];
                Add(list, log, d[0], d[1], roots, d[2] == "1");
                done++;
                if (progress != null) progress(done * 100 / total, "正在统计：" + d[0]);
            }

            // 回收站：逐盘统计（体积可能很大且统计可能慢，单独一行）
            if (progress != null) progress(done * 100 / total, "正在统计回收站…");
            foreach (var di in DriveInfo.GetDrives())
            {
                // Only ready fixed drives are queried; a drive whose query throws is skipped, and
                // an empty bin gets no row.
                if (!di.IsReady || di.DriveType != DriveType.Fixed) continue;
                long rb = 0;
                try { rb = RecycleBinSize(di.Name); } catch { continue; }
                if (rb <= 0) continue;
                var it = new CleanItem();
                it.Name = "回收站 (" + di.Name.TrimEnd('\\') + ")";
                it.Detail = "清空后不可恢复";
                // The "recycle:" path is only a marker; CleanCaches spots bin rows by their name
                // prefix and uses Drive instead.
                it.Path = "recycle:" + di.Name;
                it.Drive = di.Name;
                it.Bytes = rb;
                it.Kind = CleanKind.Cache;
                it.Selected = false;
                list.Add(it);
                if (log != null) log(it.Name + " " + FormatSize(rb));
            }

            // Descending by Bytes, so the largest row is first.
            list.Sort(delegate(CleanItem a, CleanItem b) { return b.Bytes.CompareTo(a.Bytes); });
            if (progress != null) progress(100, "统计完成");
            return list;
        }

        /// <summary>
        /// Sums every root, whether a single file such as MEMORY.DMP or a folder (of a browser
        /// User Data or a Tencent folder only the subfolders PurgePath clears), and appends one
        /// row only when something was found; missing roots are skipped silently. Path keeps all
        /// roots joined with " ; ", the same separator CleanCaches splits on, so the two must
        /// change together.
        /// </summary>
        static void Add(List<CleanItem> list, Action<string> log, string name, string detail, string[] roots, bool recommended)
        {
            long bytes = 0; int files = 0;
            foreach (var path in roots)
            {
                if (!Directory.Exists(path) && !File.Exists(path)) continue;
                if (File.Exists(path))
                {
                    try { bytes += new FileInfo(path).Length; files++; } catch { }
                }
                else if (path.ToLowerInvariant().EndsWith("\\user data"))
                {
                    foreach (var prof in SafeDirs(path))
                        foreach (var sub in BrowserCacheDirs)
                        {
                            var p = Path.Combine(prof, sub);
                            if (Directory.Exists(p)) MeasureDir(p, ref bytes, ref files, 0);
                        }
                }
                else if (path.ToLowerInvariant().EndsWith("\\tencent"))
                {
                    // Matched without case, so on Windows temp and Temp are one folder, counted once.
                    foreach (var sub in SafeDirs(path))
                        if (Array.Exists(TencentCacheDirs, n => n.Equals(Path.GetFileName(sub), StringComparison.OrdinalIgnoreCase)))
                            MeasureDir(sub, ref bytes, ref files, 0);
                }
                else MeasureDir(path, ref bytes, ref files, 0);
            }
            // A row survives with zero bytes as long as at least one file was counted.
            if (bytes <= 0 && files == 0) return;
            var it = new CleanItem();
            it.Name = name;
            it.Detail = detail;
            it.Path = string.Join(" ; ", roots);
            it.Bytes = bytes;
            it.Files = files;
            it.Kind = CleanKind.Cache;
            it.Selected = recommended;
            list.Add(it);
            if (log != null) log(string.Format("{0}  {1}  ({2} 个文件)", name, FormatSize(bytes), files));
        }

        // 用显式栈遍历计算目录体积与文件数，跳过重解析点（联接/符号链接）
        static void MeasureDir(string dir, ref long bytes, ref int files, int depth)
        {
            // Depth-first with an explicit stack instead of recursion; the guard stops after
            // 200,000 popped folders, leaving the totals as a lower bound for larger trees.
            var stack = new Stack<string>();
            stack.Push(dir);
            int guard = 0;
            while (stack.Count > 0 && guard++ < 200000)
            {
                string d = stack.Pop();
                try
                {
                    // A folder that cannot be listed is dropped by the outer catch together with
                    // its subfolders, while one unreadable file loses only its own size.
                    foreach (var f in Directory.EnumerateFiles(d))
                    {
                        try { bytes += new FileInfo(f).Length; files++; } catch { }
                    }
                    foreach (var sub in Directory.EnumerateDirectories(d))
                    {
                        // Reparse points are neither counted nor entered, so a folder already
                        // replaced by a link adds nothing.
                        if (IsJunction(sub)) continue;
                        stack.Push(sub);
                    }
                }
                catch { }
            }
        }

        // ---------- 执行清理 ----------

        // 清理选中的缓存项。逐文件删除，跳过占用；进度按文件数推进。
        public static long CleanCaches(IEnumerable<CleanItem> items, Action<int, string> progress, Action<string> log)
        {
            // Only rows with Selected set are processed; the cancel check runs before each
            // selected row, and rows after it are left untouched.
            var list = new List<CleanItem>(items);
            long totalFreed = 0;
            int doneItems = 0;
            foreach (var it in list)
            {
                if (!it.Selected) continue;
                if (CancelRequested) { if (log != null) log("已停止清理（剩余项未处理）"); break; }
                // doneItems counts selected rows, but the progress divisor is the whole list, so
                // after the second processed row of four listed it reports 2*100/4 = 50.
                doneItems++;
                if (progress != null) progress(0, "正在清理：" + it.Name);

                // 特殊目标：回收站（不走文件枚举）
                if (it.Name != null && it.Name.StartsWith("回收站"))
                {
                    // An empty Drive becomes null, which the shell calls take as all drives, while
                    // DriveFree returns 0 for it.
                    string root = string.IsNullOrEmpty(it.Drive) ? null : it.Drive;
                    long before = DriveFree(root);
                    long recBytes = RecycleBinSize(root);
                    EmptyRecycleBin(root);
                    long recAfter = RecycleBinSize(root);
                    long after = DriveFree(root);
                    long freed = Math.Max(0, recBytes - recAfter);
                    long gained = Math.Max(0, after - before);
                    // Credit prefers the measured rise in free space and falls back to the drop in
                    // bin size when free space did not rise; a bin going 2 GB to 0 with free space
                    // up 1.9 GB credits 1.9 GB.
                    long credit = gained > 0 ? gained : freed;
                    totalFreed += credit;
                    it.Percent = 100;
                    it.Status = string.Format("已清空 {0}（可用 +{1}）", FormatSize(freed), FormatSize(gained));
                    if (log != null) log(string.Format("{0}：回收站 {1} → 可用空间 {2} → {3}（实际 +{4}）",
                        it.Name, FormatSize(recBytes), FormatSize(before), FormatSize(after), FormatSize(gained)));
                    continue;
                }

                it.Percent = 5;
                long freedIt = 0;
                // Files comes from the scan and may be stale, so the divisor is at least 1 and the
                // percent is capped at 95; with 200 scanned files and 100 deleted it is 5 +
                // 90*100/200 = 50.
                int totalFilesIt = Math.Max(1, it.Files);
                int doneFiles = 0;
                Action<int> fileDone = delegate(int n)
                {
                    doneFiles += n;
                    int pct = 5 + (int)(90L * doneFiles / totalFilesIt);
                    if (pct > 95) pct = 95;
                    it.Percent = pct;
                };
                var roots = (it.Path ?? "").Split(new[] { " ; " }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var root in roots)
                {
                    // An exception on one root is logged, and the remaining roots of the row are
                    // still tried.
                    try { freedIt += PurgePath(root, log, fileDone); }
                    catch (Exception ex) { if (log != null) log("清理异常（已跳过）：" + it.Name + " - " + ex.Message); }
                }
                totalFreed += freedIt;
                it.Percent = 100;
                it.Status = "已释放 " + FormatSize(freedIt);
                if (log != null) log(string.Format("{0}：释放 {1}", it.Name, FormatSize(freedIt)));
                if (progress != null) progress(doneItems * 100 / Math.Max(1, list.Count), "已清理 " + it.Name);
            }
            return totalFreed;
        }

        /// <summary>
        /// A single file is deleted after its attributes are reset. A folder is routed by its
        /// ending: for a browser "User Data" root only fixed cache subfolders of each direct
        /// subfolder are removed; for a Tencent root only temp, crash and log subfolders are
        /// removed; any other folder is emptied in place. The result is the sum of file sizes read
        /// just before each delete.
        /// </summary>
        static long PurgePath(string path, Action<string> log, Action<int> onFiles)
        {
            long freed = 0;
            try
            {
                if (File.Exists(path))
                {
                    // The size is read before the delete because it cannot be read afterwards; a
                    // file that fails to delete is logged and adds nothing.
                    long n = 0; try { n = new FileInfo(path).Length; } catch { }
                    try { File.SetAttributes(path, FileAttributes.Normal); File.Delete(path); freed += n; }
                    catch (Exception) { if (log != null) log("跳过（占用）：" + Path.GetFileName(path)); }
                    return freed;
                }
                if (!Directory.Exists(path)) return 0;

                var lower = path.ToLowerInvariant();
                // 浏览器：只清各配置下的缓存目录，不碰登录态相关目录
                if (lower.EndsWith("\\user data"))
                {
                    // Every direct subfolder is treated as a profile; ones that lack the named
                    // subfolders are simply passed over.
                    foreach (var prof in SafeDirs(path))
                    {
                        foreach (var sub in BrowserCacheDirs)
                        {
                            var p = Path.Combine(prof, sub);
                            if (Directory.Exists(p)) freed += DeleteTree(p, log, onFiles);
                        }
                    }
                    return freed;
                }
                // 微信 / QQ：只清临时目录，不碰 FileStorage / MsgAttach
                if (lower.EndsWith("\\tencent"))
                {
                    // Both casings are listed; on a case-insensitive file system the second lookup
                    // finds nothing once the first folder is gone.
                    foreach (var sub in TencentCacheDirs)
                    {
                        var p = Path.Combine(path, sub);
                        if (Directory.Exists(p)) freed += DeleteTree(p, log, onFiles);
                    }
                    return freed;
                }

                // Generic branch: the contents are removed and the root folder itself is kept.
                freed += DeleteTreeContent(path, log, onFiles);
            }
            catch (Exception ex) { if (log != null) log("清理失败：" + ex.Message); }
            return freed;
        }

        /// <summary>
        /// Returns an empty array on any listing error, so callers can loop without their own try.
        /// </summary>
        static IEnumerable<string> SafeDirs(string dir)
        {
            try { return Directory.GetDirectories(dir); } catch { return new string[0]; }
        }

        /// <summary>
        /// Empties the folder through DeleteTreeContent, then removes it recursively, ignoring
        /// failure; the returned bytes are only those DeleteTreeContent counted.
        /// </summary>
        static long DeleteTree(string dir, Action<string> log, Action<int> onFiles)
        {
            long f = DeleteTreeContent(dir, log, onFiles);
            try { Directory.Delete(dir, true); } catch { }
            return f;
        }

        /// <summary>
        /// Lower-cases the path and accepts it when any fragment occurs anywhere in it, not only as
        /// a prefix; for example "...\AppData\Local\Temp\abc" matches "\temp\". Null becomes empty
        /// and is refused.
        /// </summary>
        static bool IsAllowed(string path)
        {
            var p = (path ?? "").ToLowerInvariant();
            foreach (var a in AllowedRoots) if (p.Contains(a)) return true;
            return false;
        }

        // 删除目录内容但保留目录本身；重解析点只处理自身，不进入
        static long DeleteTreeContent(string dir, Action<string> log, Action<int> onFiles)
        {
            // The allow-list check covers only the starting folder; subfolders reached during the
            // walk are not checked again.
            if (!IsAllowed(dir))
            {
                if (log != null) log("拒绝清理（不在白名单）：" + dir);
                return 0;
            }
            long freed = 0;
            var stack = new Stack<string>();
            // Pop order always puts a parent before its children, so walking dirsOrder backwards
            // later removes children first and the non-recursive delete can succeed on emptied
            // parents.
            var dirsOrder = new List<string>();
            stack.Push(dir);
            int guard = 0;
            while (stack.Count > 0 && guard++ < 200000)
            {
                string d = stack.Pop();
                dirsOrder.Add(d);
                var files = new List<string>();
                try { files.AddRange(Directory.GetFiles(d)); } catch { }
                // Cancelling returns at once and skips the empty-folder pass, so emptied folders
                // remain.
                if (CancelRequested) return freed;
                foreach (var f in files)
                {
                    if (CancelRequested) return freed;
                    try
                    {
                        long n = new FileInfo(f).Length;
                        // Attributes are reset to Normal so read-only files can be deleted; a file
                        // that still fails is skipped without counting or logging.
                        File.SetAttributes(f, FileAttributes.Normal);
                        File.Delete(f);
                        freed += n;
                        if (onFiles != null) onFiles(1);
                    }
                    catch { }
                }
                var subs = new List<string>();
                try { subs.AddRange(Directory.GetDirectories(d)); } catch { }
                foreach (var sub in subs)
                    if (!IsJunction(sub)) stack.Push(sub);
            }
            // 自底向上删空目录（非 root）
            for (int i = dirsOrder.Count - 1; i >= 0; i--)
            {
                // The root is skipped so it survives; a subfolder that still holds a locked file
                // fails the non-recursive delete, and that failure is ignored.
                if (String.Equals(dirsOrder[i], dir, StringComparison.OrdinalIgnoreCase)) continue;
                try { Directory.Delete(dirsOrder[i], false); } catch { }
            }
            return freed;
        }

        // ---------- 可选：扫描大文件夹 ----------

        // minBytes：只列出达到该体积的大文件夹，避免一次列几千条进主线程。
        public static List<CleanItem> ScanBigFolders(Action<string> log, long minBytes, Action<int, string> progress)
        {
            // Candidates are the direct subfolders of Local and Roaming app data, minus Temp,
            // Packages and links; each is measured in full and kept only if it reaches minBytes,
            // with progress advancing per candidate.
            var list = new List<CleanItem>();
            var localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var roots = new List<string>();
            foreach (var baseDir in new[] { localApp, roaming })
            {
                foreach (var sub in SafeDirs(baseDir))
                {
                    string n = Path.GetFileName(sub);
                    if (n.Equals("Temp", StringComparison.OrdinalIgnoreCase)) continue;
                    if (n.Equals("Packages", StringComparison.OrdinalIgnoreCase)) continue;
                    if (IsJunction(sub)) continue;
                    roots.Add(sub);
                }
            }
            int i = 0;
            foreach (var r in roots)
            {
                i++;
                if (progress != null) progress(i * 100 / Math.Max(1, roots.Count), "正在统计：" + Path.GetFileName(r));
                long bytes = 0; int files = 0;
                MeasureDir(r, ref bytes, ref files, 0);
                if (bytes >= minBytes)
                {
                    var it = new CleanItem();
                    it.Name = Path.GetFileName(r);
                    // Detail pairs the parent folder's name with the folder, giving something like
                    // "Roaming\SomeApp".
                    it.Detail = Path.GetFileName(Path.GetDirectoryName(r)) + "\\" + Path.GetFileName(r);
                    it.Path = r;
                    it.Bytes = bytes;
                    it.Files = files;
                    it.Kind = CleanKind.BigFolder;
                    it.Selected = false;
                    list.Add(it);
                    if (log != null) log("大文件夹 " + it.Name + "  " + FormatSize(bytes));
                }
            }
            list.Sort(delegate(CleanItem a, CleanItem b) { return b.Bytes.CompareTo(a.Bytes); });
            if (progress != null) progress(100, "统计完成");
            return list;
        }

        /// <summary>
        /// True for any reparse point, symbolic links included, not only junctions; any error
        /// reading the attributes yields false.
        /// </summary>
        public static bool IsJunction(string dir)
        {
            try
            {
                var di = new DirectoryInfo(dir);
                return (di.Attributes & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint;
            }
            catch { return false; }
        }

        // ---------- 迁移（移动 → 确认源目录已空 → 建联接 → 写回滚记录） ----------

        // 把选中的大文件夹移动到另一盘并在原位置建目录联接，原路径仍可访问。进度：5~85 复制，90 建联接，100 完成。
        public static string Migrate(CleanItem item, string targetRoot, Action<int, string> progress, Action<string> log)
        {
            string src = item.Path;
            // Failures come back as message strings and success as null, so callers treat any
            // non-null result as the text to show.
            if (!Directory.Exists(src)) return "源目录不存在";
            if (IsJunction(src)) return "该目录已经是目录联接，无需迁移";
            if (string.IsNullOrEmpty(targetRoot)) return "请先选择目标目录";

            try
            {
                // A move within one drive would not change its free space, so that case is refused.
                string dstDrive = Path.GetPathRoot(Path.GetFullPath(targetRoot));
                string srcDrive = Path.GetPathRoot(Path.GetFullPath(src));
                if (string.Equals(dstDrive, srcDrive, StringComparison.OrdinalIgnoreCase))
                    return "目标目录不能在同一磁盘";

                var di = new DriveInfo(dstDrive);
                if (!di.IsReady) return "目标磁盘不可用";
                // A 200 MB margin is added: a 3 GB folder needs 3 GB + 200 MB free on the target
                // drive.
                if (di.AvailableFreeSpace < item.Bytes + 200L * 1024 * 1024)
                    return "目标磁盘空间不足（需要 " + FormatSize(item.Bytes + 200L * 1024 * 1024) + "）";

                string dst = Path.Combine(targetRoot, Path.GetFileName(src));
                // An existing name at the target gets a month-day-hour-minute suffix rather than
                // being merged into.
                if (Directory.Exists(dst) || File.Exists(dst))
                    dst = Path.Combine(targetRoot, Path.GetFileName(src) + "_" + DateTime.Now.ToString("MMddHHmm"));

                Directory.CreateDirectory(targetRoot);
                if (progress != null) progress(5, "正在复制：" + Path.GetFileName(src));
                // /E takes subfolders, /MOVE removes sources after copying, /R:1 /W:1 keep retries
                // to one with a one-second wait, and the remaining switches trim the output
                // captured for error messages.
                var copyResult = RunRobocopy(src + "\\", dst + "\\", "/E /MOVE /R:1 /W:1 /NFL /NDL /NJH /NJS /NP",
                    item.Bytes, 5, 85, progress);
                // After a cancel no link is made, and the source may already be partly moved.
                if (CancelRequested) return "已取消（目标目录可能残留部分文件，请手动确认）";
                // Success is judged only by the destination existing; otherwise the captured
                // robocopy output becomes the message.
                if (!Directory.Exists(dst)) return "复制失败：" + Short(copyResult);

                // robocopy /MOVE 已删除源文件。再确认源目录已空，然后建联接。
                if (progress != null) progress(90, "正在创建目录联接…");
                if (Directory.Exists(src) && Directory.GetFileSystemEntries(src).Length > 0)
                    return "源目录仍有残留文件，未创建联接";
                // mklink /J 不能建在已存在的目录上：先删掉已空的源目录
                try { Directory.Delete(src, false); } catch { }
                string linkOut = RunCmd("mklink /J \"" + src + "\" \"" + dst + "\"");
                // The link is judged by the source path being a link again; if it is not, the files
                // are moved back with a second robocopy run that reports no progress.
                if (!IsJunction(src))
                {
                    // 联接没建成功且源目录又空了：尝试把内容搬回来，避免用户看不到文件
                    RunRobocopy(dst + "\\", src + "\\", "/E /MOVE /R:1 /W:1 /NFL /NDL /NJH /NJS /NP", 0, 0, 0, null);
                    return "创建联接失败，已尝试回滚：" + Short(linkOut);
                }

                if (progress != null) progress(100, "完成");
                if (log != null) log("迁移完成：" + src + "  ->  " + dst);
                // The rollback record is written only after the link exists; item.Path keeps the
                // original path, which now resolves through the link.
                WriteRollback(src, dst);
                item.Path = src; // 迁移后原路径现在是联接
                item.Detail = "已迁移 -> " + dst;
                return null;
            }
            catch (Exception ex) { return ex.Message; }
        }

        /// <summary>
        /// Starts robocopy hidden and drains its output on a background thread so the process
        /// cannot stall on a full pipe, while this thread polls every 600 ms and estimates progress
        /// from the destination size; from 5 to 85 with 1 GB total and 500 MB copied gives 5 +
        /// 80*0.5 = 45.
        /// </summary>
        static string RunRobocopy(string src, string dst, string args, long totalBytes, int from, int to, Action<int, string> progress)
        {
            var psi = new ProcessStartInfo("robocopy", "\"" + src + "\" \"" + dst + "\" " + args);
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            var sb = new StringBuilder();
            using (var p = Process.Start(psi))
            {
                var reader = new Thread(delegate()
                {
                    try { string l; while ((l = p.StandardOutput.ReadLine()) != null) sb.AppendLine(l); }
                    catch { }
                }) { IsBackground = true };
                reader.Start();

                // A total of 0 becomes 1 to avoid dividing by zero, and the percent is capped at
                // `to`.
                long total = totalBytes > 0 ? totalBytes : 1;
                while (!p.HasExited)
                {
                    if (CancelRequested)
                    {
                        // Killing robocopy leaves any partly copied files in place.
                        try { p.Kill(); } catch { }
                        break;
                    }
                    long done = DirSize(dst);
                    int pct = from + (int)((to - from) * done / total);
                    if (pct > to) pct = to;
                    if (progress != null) progress(pct, "复制中 " + FormatSize(done) + " / " + FormatSize(totalBytes));
                    Thread.Sleep(600);
                }
                try
                {
                    // A bounded wait after the loop gives a killed or finishing process time to
                    // exit before the handle is disposed.
                    p.WaitForExit(8000);
                    reader.Join(8000);   // sb 读完输出后才交给调用方
                }
                catch { }
            }
            // Reports `to` even after a cancel.
            if (progress != null) progress(to, "复制完成");
            return sb.ToString();
        }

        /// <summary>
        /// Same walk as MeasureDir but with a 20,000-folder guard and bytes only; it runs on every
        /// poll, so its cost grows with the destination tree.
        /// </summary>
        static long DirSize(string dir)
        {
            long bytes = 0;
            try
            {
                var stack = new Stack<string>(); stack.Push(dir);
                int guard = 0;
                while (stack.Count > 0 && guard++ < 20000)
                {
                    string d = stack.Pop();
                    try
                    {
                        foreach (var f in Directory.EnumerateFiles(d))
                            try { bytes += new FileInfo(f).Length; } catch { }
                        foreach (var sub in Directory.EnumerateDirectories(d))
                            if (!IsJunction(sub)) stack.Push(sub);
                    }
                    catch { }
                }
            }
            catch { }
            return bytes;
        }

        /// <summary>
        /// Runs the command through cmd /c and returns stdout followed by stderr; the 30-second
        /// wait starts only after both reads finish.
        /// </summary>
        static string RunCmd(string args)
        {
            var psi = new ProcessStartInfo("cmd.exe", "/c " + args);
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            using (var p = Process.Start(psi))
            {
                string o = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                p.WaitForExit(30000);
                return o;
            }
        }

        /// <summary>
        /// Empty output becomes a generic message; anything else is trimmed and cut to 200
        /// characters.
        /// </summary>
        static string Short(string s)
        {
            if (string.IsNullOrEmpty(s)) return "未知错误";
            s = s.Trim();
            return s.Length > 200 ? s.Substring(0, 200) : s;
        }

        static void WriteRollback(string src, string dst)
        {
            try
            {
                // One file per second-stamped name, holding one JSON line with type, link, target
                // and a sortable local time; errors are swallowed so the migration result does not
                // depend on it.
                string file = Path.Combine(Paths.LogDir, "clean-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".json");
                string json = "{\"type\":\"junction\",\"link\":\"" + Escape(src) + "\",\"target\":\"" + Escape(dst)
                    + "\",\"time\":\"" + DateTime.Now.ToString("s") + "\"}";
                File.AppendAllText(file, json + Environment.NewLine, Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// Backslashes are doubled before quotes are escaped, so the added escapes are not doubled
        /// again; "C:\a" becomes "C:\\a".
        /// </summary>
        static string Escape(string s) { return (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\""); }

        // ---------- 磁盘信息 ----------

        // 回收站体积（Shell32）。root 为盘符如 "C:\"；空时统计所有盘。
        struct SHQUERYRBINFO { public int cbSize; public long i64Size; public long i64NumItems; }
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        static extern int SHQueryRecycleBin(string pszRootPath, ref SHQUERYRBINFO pSHQueryRBInfo);
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        static extern int SHEmptyRecycleBin(IntPtr hwnd, string pszRootPath, uint dwFlags);

        public static long RecycleBinSize(string root)
        {
            try
            {
                var info = new SHQUERYRBINFO();
                // The API requires cbSize to be set to the struct size before the call.
                info.cbSize = Marshal.SizeOf(typeof(SHQUERYRBINFO));
                int hr = SHQueryRecycleBin(root, ref info);
                // Only a zero result, meaning success, returns the size; any other result or an
                // exception yields 0, so an unreadable bin looks empty.
                if (hr == 0) return info.i64Size;
            }
            catch { }
            return 0;
        }

        public static void EmptyRecycleBin(string root)
        {
            // Three flag bits are combined and no window handle is passed; errors are ignored, so
            // callers measure the result themselves.
            try { SHEmptyRecycleBin(IntPtr.Zero, root, 0x0001 | 0x0002 | 0x0004); }
            catch { }
        }

        public static long DriveFree(string root)
        {
            // Null or empty gives 0, so all-drive bin rows fall back to crediting the drop in bin
            // size.
            try { return string.IsNullOrEmpty(root) ? 0 : new DriveInfo(root).AvailableFreeSpace; }
            catch { return 0; }
        }

        /// <summary>
        /// Summarises the drive holding the system folder; any error gives an empty string.
        /// </summary>
        public static string DiskText()
        {
            try
            {
                var root = Path.GetPathRoot(Environment.SystemDirectory);
                var di = new DriveInfo(root);
                return string.Format("{0} 可用 {1} / 共 {2}", di.Name.TrimEnd('\\'), FormatSize(di.AvailableFreeSpace), FormatSize(di.TotalSize));
            }
            catch { return ""; }
        }

        // 系统盘可用 / 总容量（用于界面绘制磁盘条）
        public static long DiskFree()
        {
            // Both system-drive figures return 0 on error, so a drawing caller must guard against
            // a zero total.
            try { var di = new DriveInfo(Path.GetPathRoot(Environment.SystemDirectory)); return di.AvailableFreeSpace; }
            catch { return 0; }
        }
        public static long DiskTotal()
        {
            try { var di = new DriveInfo(Path.GetPathRoot(Environment.SystemDirectory)); return di.TotalSize; }
            catch { return 0; }
        }

        // 推荐的迁移目标：系统盘以外第一个可用空间不少于 5 GB 的固定磁盘下建 DllSmithMove 目录
        public static string SuggestTarget()
        {
            // Picks the first ready fixed drive that is not the system drive and has at least 5 GB
            // free, and returns a fixed folder name under its root without creating it; an empty
            // string means none qualified, which Migrate rejects.
            try
            {
                foreach (var di in DriveInfo.GetDrives())
                {
                    if (!di.IsReady || di.DriveType != DriveType.Fixed) continue;
                    // Both sides are roots with a trailing backslash, such as "D:\", so they
                    // compare directly.
                    if (string.Equals(di.Name, Path.GetPathRoot(Environment.SystemDirectory), StringComparison.OrdinalIgnoreCase)) continue;
                    if (di.AvailableFreeSpace < 5L * 1024 * 1024 * 1024) continue;
                    return Path.Combine(di.Name, "DllSmithMove");
                }
            }
            catch { }
            return "";
        }
    }
}
