/*
 * Extracts an archive by running the bundled 7z.exe as a hidden child process with both output
 * streams captured. It returns true only when the exit code is zero. A missing executable or a
 * failure to start the process gives false instead of an exception, so callers can fall back to
 * another method.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace DllFix.Core
{
    /// <summary>
    /// 调用随程序附带的 7z.exe 解压。
    /// 不依赖系统装没装 WinRAR/7-Zip。
    /// </summary>
    public static class SevenZip
    {
        public static bool Available { get { return File.Exists(Paths.SevenZipExe); } }

        public static bool Extract(string archive, string outDir)
        {
            if (!Available)
            {
                Log.Info("7z.exe 不存在，跳过解压：" + archive);
                return false;
            }
            var psi = new ProcessStartInfo(Paths.SevenZipExe,
                "x \"" + archive + "\" -o\"" + outDir + "\" -y");
            psi.CreateNoWindow = true;
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            try
            {
                using (var p = Process.Start(psi))
                {
                    // 两个管道同时读：7z 写满 stdout 时不会卡住
                    var stdout = p.StandardOutput.ReadToEndAsync();
                    string err = p.StandardError.ReadToEnd();
                    stdout.Wait();
                    // If the process has not exited within 600000 ms, reading ExitCode throws, and
                    // the catch turns that into false.
                    p.WaitForExit(600000);
                    if (p.ExitCode != 0) Log.Info("7z exit=" + p.ExitCode + " " + err);
                    return p.ExitCode == 0;
                }
            }
            catch (Exception ex)
            {
                Log.Error("7z failure", ex);
                return false;
            }
        }
    }
}
