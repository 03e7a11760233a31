/*
 * The licence this copy runs under. This build is open source (GPL-3.0): there is no key, no
 * activation and no check; the badge only names the build and its licence.
 */
namespace DllFix.Core
{
    /// <summary>授权信息：开源构建，只做展示与日志。</summary>
    public class License
    {
        public static readonly License Current = new License();

        /// <summary>本机标识（注册表 MachineGuid）。</summary>
        public string Machine
        {
            get { return SystemProbe.MachineGuid(); }
        }

        /// <summary>界面角标，如 opensource · GPL-3.0。</summary>
        public static string BadgeText
        {
            get { return AppInfo.BuildTag + " · " + AppInfo.License; }
        }
    }
}
