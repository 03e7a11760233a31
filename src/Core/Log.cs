/*
 * Appends timestamped INFO and ERROR lines to one log file per day under the logs directory and
 * passes each line to LineWritten subscribers. Init must run first: until it sets the file name,
 * lines reach only the subscribers.
 */
using System;
using System.IO;
using System.Text;

namespace DllFix.Core
{
    /// <summary>日志：写文件 + 可选事件回调（UI 面板复用同一条流）。</summary>
    public static class Log
    {
        static readonly object Sync = new object();
        static string _file;

        /// <summary>需要实时显示的宿主自己订阅。</summary>
        public static event Action<string> LineWritten;

        public static void Init()
        {
            Paths.EnsureDir(Paths.LogDir);
            // 同一天的多次进程落在同一份文件里，方便整段排查。
            _file = Path.Combine(Paths.LogDir, "rebuild-" + DateTime.Now.ToString("yyyyMMdd") + ".log");
            Info("==================================================");
            Info("4DDiG DLL Fixer Rebuild start, version " + AppInfo.Version);
            Info("base=" + Paths.BaseDir);
            Info("os=" + Environment.OSVersion + " 64bit=" + Environment.Is64BitOperatingSystem
                + " elevated=" + SystemProbe.IsElevated);
        }

        public static void Info(string message)
        {
            Write("INFO ", message);
        }

        public static void Error(string message, Exception ex)
        {
            // Only the exception type name and message are logged, without the stack trace.
            Write("ERROR", message + (ex == null ? "" : " | " + ex.GetType().Name + ": " + ex.Message));
        }

        static void Write(string level, string message)
        {
            // A line looks like 12:03:04.567 | INFO  | text. The trailing space in INFO pads it to
            // the width of ERROR.
            var line = DateTime.Now.ToString("HH:mm:ss.fff") + " | " + level + " | " + message;
            // The lock serialises file appends from several threads. The event call stays outside
            // it, so a slow subscriber does not hold up other writers.
            lock (Sync)
            {
                try { if (_file != null) File.AppendAllText(_file, line + Environment.NewLine, Encoding.UTF8); }
                catch { }
            }
            // Taking a local copy first means an unsubscribe that lands between the null check and
            // the call cannot cause a null invocation.
            var cb = LineWritten;
            if (cb != null)
            {
                try { cb(line); } catch { }
            }
        }
    }
}
