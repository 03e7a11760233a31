/*
 * Applies a downloaded build at start-up. The new build is handed over on the command line as
 * /newfile:PATH with /expectedsha256:HEX and, optionally, /logfile:PATH. When it checks out, the
 * running exe is moved aside to .old, the new file takes its place and is started with the
 * remaining arguments; the caller then shuts down.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using DllFix.Core;

namespace DllFix.Update
{
    public static class LiveUpdateManager
    {
        /// <summary>true = 已替换并启动新版本，当前进程应退出；false = 照常启动。</summary>
        public static bool TryApplyUpdateOnStartup(string[] args, string[] cleanArgs, string currentVersion)
        {
            string newFile = Arg(args, "/newfile:");
            if (newFile == null) return false;
            string expected = Arg(args, "/expectedsha256:") ?? "";
            string logFile = Arg(args, "/logfile:");
            Write(logFile, "live update, current version " + currentVersion + ", new file " + newFile);

            if (!File.Exists(newFile))
            {
                Write(logFile, "new file missing");
                return false;
            }
            string got = Sha256(newFile);
            // 与 UpdateService 相同：小写十六进制逐字比较，未给出哈希时拒绝
            if (expected.Length == 0 || !string.Equals(got, expected.ToLowerInvariant(), StringComparison.Ordinal))
            {
                Write(logFile, "sha256 mismatch: " + got);
                return false;
            }

            string exe = Assembly.GetExecutingAssembly().Location;
            string old = exe + ".old";
            try
            {
                if (File.Exists(old)) File.Delete(old);
                File.Move(exe, old);
                Write(logFile, "moved aside: " + old);
                try { File.Copy(newFile, exe); }
                catch
                {
                    if (File.Exists(exe)) File.Delete(exe);
                    File.Move(old, exe);
                    throw;
                }
                Write(logFile, "replaced: " + exe);
            }
            catch (Exception ex)
            {
                Write(logFile, "replace failed, old exe restored: " + ex.Message);
                return false;
            }

            var quoted = new string[cleanArgs == null ? 0 : cleanArgs.Length];
            for (int i = 0; i < quoted.Length; i++) quoted[i] = "\"" + cleanArgs[i] + "\"";
            Program.ReleaseSingleInstance();
            Process.Start(exe, string.Join(" ", quoted));
            Write(logFile, "started: " + exe);
            return true;
        }

        static string Arg(string[] args, string prefix)
        {
            if (args == null) return null;
            foreach (var a in args)
                if (a != null && a.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    return a.Substring(prefix.Length).Trim('"');
            return null;
        }

        static string Sha256(string file)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
            using (var stream = File.OpenRead(file))
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }

        static void Write(string logFile, string line)
        {
            Log.Info("update: " + line);
            if (string.IsNullOrEmpty(logFile)) return;
            try { File.AppendAllText(logFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + line + Environment.NewLine, Encoding.UTF8); }
            catch { }
        }
    }
}
