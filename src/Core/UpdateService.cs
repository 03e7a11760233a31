/*
 * Asks the server whether a newer build exists, downloads its installer to a temp file, checks its
 * SHA-256 and starts it. Check returns null when no server is set, the reply is empty or
 * unparsable, there is no update, or no URL is given. Download and RunInstaller each build the
 * same temp path from info.Version, so RunInstaller finds the file only after a Download with that
 * version. DownloadAndRun starts the installer only when Download returned true. Failures are
 * logged and returned as false or null, not thrown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace DllFix.Core
{
    /// <summary>
    /// Fields read from the update reply; Version also names the temp installer file.
    /// </summary>
    public class UpdateInfo
    {
        public bool HasUpdate;
        public bool Mandatory;
        public string Version = "";
        public string Url = "";
        public string Sha256 = "";
        public string Notes = "";
    }

    // Checks the update endpoint; if a newer build exists, downloads the installer
    // and launches it. Silent, fail-open.
    public static class UpdateService
    {
        public static UpdateInfo Check(string currentVersion)
        {
            string baseUrl = Config.ServerUrl;
            if (string.IsNullOrEmpty(baseUrl)) return null;
            // The channel is always "stable".
            string url = baseUrl + "/api/v1/update?version=" + Uri.EscapeDataString(currentVersion)
                       + "&channel=stable";
            string body = ApiClient.GetRaw(url);
            if (string.IsNullOrEmpty(body)) return null;
            try
            {
                var d = Json.Parse(body) as Dictionary<string, object>;
                if (d == null) return null;
                var info = new UpdateInfo();
                object u;
                // Only a JSON boolean true counts; any other value, such as the string "true",
                // leaves HasUpdate false.
                info.HasUpdate = d.TryGetValue("update", out u) && u is bool && (bool)u;
                info.Version = Json.GetString(d, "version");
                info.Url = Json.GetString(d, "url");
                info.Sha256 = Json.GetString(d, "sha256");
                info.Notes = Json.GetString(d, "notes");
                object m;
                info.Mandatory = d.TryGetValue("mandatory", out m) && m is bool && (bool)m;
                if (!info.HasUpdate) return null;
                if (string.IsNullOrEmpty(info.Url)) return null; // no artifact yet
                Log.Info("update available " + info.Version + " mandatory=" + info.Mandatory);
                return info;
            }
            catch (Exception ex)
            {
                Log.Error("update check failed", ex);
                return null;
            }
        }

        public static bool DownloadAndRun(UpdateInfo info)
        {
            // Runs without progress reporting.
            if (!Download(info, null)) return false;
            return RunInstaller(info);
        }

        /// Downloads the installer. progress(percent, bytesDone, bytesTotal)
        public static bool Download(UpdateInfo info, Action<int, long, long> progress)
        {
            try
            {
                // File.Create overwrites an earlier download of the same version.
                string tmp = Path.Combine(Path.GetTempPath(), "DllSmith-" + info.Version + ".exe");
                var r = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(info.Url);
                r.UserAgent = "DllSmith/" + AppInfo.Version;
                r.Timeout = 30000;
                // Timeout bounds the wait for the response, while ReadWriteTimeout bounds each
                // read from the stream.
                r.ReadWriteTimeout = 60000;
                using (var resp = (System.Net.HttpWebResponse)r.GetResponse())
                using (Stream src = resp.GetResponseStream())
                using (var dst = File.Create(tmp))
                {
                    // ContentLength is -1 when the server sends no length; the percentage then
                    // stays 0.
                    long total = resp.ContentLength;
                    byte[] buf = new byte[64 * 1024];
                    long done = 0;
                    int n;
                    while ((n = src.Read(buf, 0, buf.Length)) > 0)
                    {
                        dst.Write(buf, 0, n);
                        done += n;
                        if (progress != null)
                        {
                            // The multiply is done in long, so large files do not overflow; 32768
                            // of 131072 bytes gives 25.
                            int pct = total > 0 ? (int)(done * 100 / total) : 0;
                            progress(pct, done, total);
                        }
                    }
                }
                // The final call with zero counts marks the end even when the total was unknown.
                if (progress != null) progress(100, 0, 0);

                // The computed hash is lowercase hex without dashes, and the expected value is
                // lowercased, so either case matches.
                if (!string.IsNullOrEmpty(info.Sha256))
                {
                    string got;
                    using (var sha = System.Security.Cryptography.SHA256.Create())
                    using (var stream = File.OpenRead(tmp))
                        got = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                    if (!string.Equals(got, info.Sha256.ToLowerInvariant(), StringComparison.Ordinal))
                    {
                        Log.Error("update sha256 mismatch: " + got, null);
                        return false;
                    }
                }
                else
                {
                    // 没给哈希就无从校验：不运行
                    Log.Error("update has no sha256", null);
                    // The file stays on disk, but false keeps DownloadAndRun from starting it.
                    return false;
                }
                Log.Info("update downloaded: " + tmp);
                return true;
            }
            catch (Exception ex)
            {
                Log.Error("update download failed", ex);
                return false;
            }
        }

        public static bool RunInstaller(UpdateInfo info)
        {
            try
            {
                string tmp = Path.Combine(Path.GetTempPath(), "DllSmith-" + info.Version + ".exe");
                // Only the file's existence is checked here; the hash check happens in Download.
                if (!File.Exists(tmp)) return false;
                // UseShellExecute starts the installer through the shell rather than as a direct
                // child process.
                Process.Start(new ProcessStartInfo(tmp) { UseShellExecute = true });
                return true;
            }
            catch (Exception ex)
            {
                Log.Error("update run failed", ex);
                return false;
            }
        }
    }
}
