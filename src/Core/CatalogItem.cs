/*
 * Holds one repairable catalog entry: the fields read from the catalog, plus the session state the
 * UI binds to, namely selection, state, progress and failure detail. The State and Percent setters
 * also raise notifications for the properties computed from them, so bound text and visibility
 * update together. Title and Where choose display values with fallbacks.
 */
using System.ComponentModel;
using System.Windows;

namespace DllFix.Core
{
    /// <summary>
    /// 目录里的一个可修复项 = 清单里读出的条目 + 会话里的可变状态（INotifyPropertyChanged）。
    /// </summary>
    public class CatalogItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Starts at ItemState's default value. StateText shows 待检测 for any state it does not list.
        /// </summary>
        ItemState _state;
        int _percent;
        bool _selected = true;
        string _detail = string.Empty;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>配置来源的大类：系统DLL / VC运行库 / .NET / DirectX。</summary>
        public string Category { get; set; }

        /// <summary>目录里的 FILENAME（如 msvcp120.dll）。</summary>
        public string FileName { get; set; }

        /// <summary>中间列展示名。</summary>
        public string Name { get; set; }

        /// <summary>目录里的 FILEPATH（如 X:\Windows\System32）。</summary>
        public string FilePath { get; set; }

        /// <summary>架构：由条目名推断，推断不出按清单的架构。</summary>
        public string Arch { get; set; }

        /// <summary>系统里查到的版本，加载时为占位。</summary>
        public string Version { get; set; }

        /// <summary>下载链接。</summary>
        public string Download { get; set; }

        /// <summary>安装命令行。</summary>
        public string CommandLine { get; set; }

        /// <summary>卸载项显示名，如 "Microsoft Visual C++ 2013 Redistributable (x64) - 12.0.30501"。</summary>
        public string DisplayName { get; set; }

        /// <summary>目录里的 DISPLAYVERSION。</summary>
        public string DisplayVersion { get; set; }

        /// <summary>目录里的 WOW6432NODE。</summary>
        public string Wow6432Node { get; set; }

        /// <summary>目录里的 MATCH：文件名匹配模式。</summary>
        public string Match { get; set; }

        /// <summary>库依赖（如 D3DX9_34.dll|XINPUT1_3.dll）；有值时按 DLL 直接落位。</summary>
        public string DownloadDll { get; set; }

        /// <summary>
        /// Catalog sets this from MATCH, then FILEPATH, then DISPLAYNAME, whichever is present
        /// first.
        /// </summary>
        public CheckKind Check { get; set; }

        /// <summary>
        /// An entry with DOWNLOADDLL is always SystemDll. Otherwise Catalog derives the kind from
        /// the download URL's extension.
        /// </summary>
        public ItemKind Kind { get; set; }

        /// <summary>默认勾选。</summary>
        public bool Selected
        {
            get { return _selected; }
            set { _selected = value; Raise("Selected"); }
        }

        public ItemState State
        {
            get { return _state; }
            // StateText and IsMissing are computed from State, so they are notified here too;
            // otherwise bound views would keep the old text.
            set { _state = value; Raise("State"); Raise("StateText"); Raise("IsMissing"); }
        }

        /// <summary>未修复 = 缺失 或 失败。</summary>
        public bool IsMissing
        {
            // Failed items count as well as absent ones, so a failed repair stays in the missing
            // set.
            get { return State == ItemState.Absent || State == ItemState.Failed; }
        }

        /// <summary>失败原因。空 = 没有。</summary>
        public string Detail
        {
            get { return _detail; }
            set { _detail = value; Raise("Detail"); }
        }

        /// <summary>下载进度 0-100。</summary>
        public int Percent
        {
            get { return _percent; }
            // PercentText and HasPercent read the same backing field, so each needs its own
            // notification.
            set { _percent = value; Raise("Percent"); Raise("PercentText"); Raise("HasPercent"); }
        }

        /// <summary>进度文字：进行中显示 47%，到 100 显示完成，没有进度就是空串。</summary>
        public string PercentText
        {
            get
            {
                // Examples: 47 gives 47%, 100 or more gives 完成, and 0 or a negative value gives an
                // empty string.
                if (_percent > 0)
                    return _percent < 100 ? _percent + "%" : "完成";
                return "";
            }
        }

        /// <summary>进度条可见性：和文字共用一个数。</summary>
        public Visibility HasPercent
        {
            // Uses the same > 0 test as PercentText, so the bar and its text appear and disappear
            // together.
            get { return _percent > 0 ? Visibility.Visible : Visibility.Collapsed; }
        }

        public string StateText
        {
            get
            {
                switch (State)
                {
                    case ItemState.Absent:      return "缺失";
                    case ItemState.Present:     return "正常";
                    case ItemState.Downloading: return "下载中";
                    case ItemState.Installing:  return "安装中";
                    case ItemState.Done:        return "已修复";
                    case ItemState.Failed:      return "失败";
                    default:                    return "待检测";
                }
            }
        }

        /// <summary>
        /// 显示名 = DisplayVersion；取不到才退 DisplayName，再退 FileName。
        /// </summary>
        public string Title
        {
            get
            {
                // An item with no DisplayVersion but a DisplayName shows the DisplayName. With
                // neither, it falls back to FileName, which may itself be empty.
                if (!string.IsNullOrEmpty(DisplayVersion)) return DisplayVersion;
                if (!string.IsNullOrEmpty(DisplayName)) return DisplayName;
                return FileName;
            }
        }

        public string Url
        {
            get { return Download; }
        }

        /// <summary>去处：有目标路径显示真实路径，否则显示下载链接。</summary>
        public string Where
        {
            // FilePath is shown with its X: drive replaced by the real system drive.
            get { return !string.IsNullOrEmpty(FilePath) ? Paths.ResolveX(FilePath) : Download; }
        }

        void Raise(string name)
        {
            // Copied locally so that a handler removed on another thread between the check and the
            // call cannot cause a null invocation.
            PropertyChangedEventHandler h = PropertyChanged;
            if (h != null) h(this, new PropertyChangedEventArgs(name));
        }
    }
}
