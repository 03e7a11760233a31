/*
 * Starts the WPF application by first letting the update manager act on the command line, and
 * shuts down at once when it reports that it handled startup. Otherwise it hooks handlers for
 * unhandled exceptions. Both handlers append a timestamped entry to crash.log under AppDataRoot()
 * and then show the user a message box. The version passed to the updater is the assembly's
 * informational version if set, else its assembly version.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using DllFix.Core;
using DllFix.Update;

namespace DllFix
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            // The updater receives the raw arguments, a copy stripped of its own switches and the
            // current version; a true result means the normal startup must not run.
            if (LiveUpdateManager.TryApplyUpdateOnStartup(e.Args, CleanArgs(e.Args), GetCurrentVersion()))
            {
                Shutdown(0);
                // Shutdown does not leave the method, so this return is what keeps base.OnStartup
                // and the handler registration from running.
                return;
            }

            base.OnStartup(e);
            // Handlers are attached only after base.OnStartup, so exceptions raised earlier in
            // startup are not logged through them.
            RegisterGlobalErrorHandlers();
        }

        /// <summary>
        /// Removes any argument beginning with /newfile:, /expectedsha256: or /logfile:, matched
        /// without regard to case, and keeps the rest in order; for example {"/NewFile:a.exe",
        /// "-x"} gives {"-x"}. Null or empty input gives an empty array.
        /// </summary>
        private static string[] CleanArgs(string[] args)
        {
            if (args == null || args.Length == 0)
            {
                return new string[0];
            }
            var clean = new System.Collections.Generic.List<string>();
            foreach (var arg in args)
            {
                var lower = arg.ToLowerInvariant();
                if (lower.StartsWith("/newfile:") ||
                    lower.StartsWith("/expectedsha256:") ||
                    lower.StartsWith("/logfile:"))
                {
                    continue;
                }
                clean.Add(arg);
            }
            return clean.ToArray();
        }

        private void RegisterGlobalErrorHandlers()
        {
            DispatcherUnhandledException += OnDispatcherException;
            AppDomain.CurrentDomain.UnhandledException += OnDomainException;
        }

        private void OnDispatcherException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            WriteCrashLog(e.Exception, "Dispatcher");
            MessageBox.Show(
                string.Format("{0} 遇到了问题并记录日志。\n错误：{1}\n日志：{2}", AppInfo.ChineseName, e.Exception.Message, CrashLogPath()),
                AppInfo.ChineseName,
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            // Marking the exception handled keeps the application running after the dialog instead
            // of letting it terminate.
            e.Handled = true;
        }

        private void OnDomainException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject need not be an Exception; in that case ex is null and the log line
            // reads "null".
            var ex = e.ExceptionObject as Exception;
            WriteCrashLog(ex, "Domain");
            MessageBox.Show(
                string.Format("{0} 遇到了严重问题并记录日志。\n日志：{1}", AppInfo.ChineseName, CrashLogPath()),
                AppInfo.ChineseName,
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }

        private static string CrashLogPath()
        {
            var dir = SettingsStore.AppDataRoot();
            // The folder is created on every call, so both the dialog text and the log write can
            // rely on it existing.
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "crash.log");
        }

        /// <summary>
        /// Every failure while building or appending the entry is swallowed, so logging never
        /// throws a second exception from inside a crash handler.
        /// </summary>
        private static void WriteCrashLog(Exception ex, string source)
        {
            try
            {
                var line = "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "][" + source + "] " + (ex == null ? "null" : ex.ToString());
                File.AppendAllText(CrashLogPath(), line + Environment.NewLine);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Falls back to AppInfo.Version only when reflection itself throws.
        /// </summary>
        private static string GetCurrentVersion()
        {
            try
            {
                var assembly = Assembly.GetExecutingAssembly();
                var attr = (AssemblyInformationalVersionAttribute)Attribute.GetCustomAttribute(
                    assembly, typeof(AssemblyInformationalVersionAttribute));
                if (attr != null && !string.IsNullOrEmpty(attr.InformationalVersion))
                {
                    return attr.InformationalVersion;
                }
                return assembly.GetName().Version.ToString();
            }
            catch
            {
                return AppInfo.Version;
            }
        }
    }
}
