/*
 * The disk clean page (page 5): scans and clears cache locations, lists large app-data folders
 * in the same list and migrates the selected one to another drive, all through CleanEngine on
 * worker threads. A bar and a text line show the system drive's used and free space.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using DllFix.Core;

namespace DllFix.Ui
{
    public class CleanPage : UserControl, IProgressHost
    {
        public event Action<string, int, bool> StatusChanged;

        readonly ListView _list;
        readonly Button[] _actions;
        readonly TextBox _target = new TextBox { Width = 260, Text = CleanEngine.SuggestTarget(), VerticalContentAlignment = VerticalAlignment.Center };
        readonly ProgressBar _disk = new ProgressBar { Width = 260, Height = 12, Maximum = 100, Foreground = Theme.Primary };
        readonly TextBlock _diskText = new TextBlock { Foreground = Theme.TextBody, Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        List<CleanItem> _rows;

        public CleanPage()
        {
            _actions = new[]
            {
                Parts.Button("扫描缓存", delegate { ScanCaches(); }),
                Parts.Button("清理所选", delegate { Clean(); }),
                Parts.Button("扫描大文件夹", delegate { ScanBig(); }),
                Parts.Button("迁移所选", delegate { Migrate(); })
            };
            var stop = Parts.Button("停止", delegate { CleanEngine.CancelRequested = true; });

            var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
            bar.Children.Add(new TextBlock
            {
                Text = "磁盘清理", FontSize = 18, FontWeight = FontWeights.Bold, Foreground = Theme.TextStrong,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 16, 0)
            });
            foreach (var b in _actions) bar.Children.Add(b);
            bar.Children.Add(stop);

            var row2 = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
            row2.Children.Add(new TextBlock { Text = "迁移到：", Foreground = Theme.TextBody, VerticalAlignment = VerticalAlignment.Center });
            row2.Children.Add(_target);
            row2.Children.Add(new TextBlock { Text = "系统盘：", Foreground = Theme.TextBody, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(24, 0, 0, 0) });
            row2.Children.Add(_disk);
            row2.Children.Add(_diskText);

            _list = Parts.List(Parts.Check(), Parts.Text("名称", "Name", 180), Parts.Text("说明", "Detail", 230), Parts.Text("大小", "SizeText", 90),
                Parts.Text("文件数", "CountText", 90), Parts.Progress(), Parts.Text("状态", "Status", 200));

            var top = new StackPanel();
            top.Children.Add(bar);
            top.Children.Add(row2);
            var dock = new DockPanel();
            DockPanel.SetDock(top, Dock.Top);
            dock.Children.Add(top);
            dock.Children.Add(_list);
            Content = dock;
            RefreshDisk();
        }

        void Report(string text, int percent, bool busy)
        {
            var h = StatusChanged;
            if (h != null) h(text, percent, busy);
        }

        void Progress(int percent, string text)
        {
            Report(text, percent, true);
        }

        void SetBusy(bool busy)
        {
            foreach (var b in _actions) b.IsEnabled = !busy;
        }

        /// <summary>Used share of the system drive; a total of 0 leaves the bar empty.</summary>
        void RefreshDisk()
        {
            long total = CleanEngine.DiskTotal();
            _disk.Value = total > 0 ? (total - CleanEngine.DiskFree()) * 100.0 / total : 0;
            _diskText.Text = CleanEngine.DiskText();
        }

        /// <summary>Called on the worker thread with the scan result.</summary>
        void ShowRows(List<CleanItem> rows)
        {
            Dispatcher.BeginInvoke(new Action(delegate
            {
                _rows = rows;
                _list.ItemsSource = rows;
                SetBusy(false);
            }));
            Report("共 " + rows.Count + " 项", 100, false);
        }

        void ScanCaches()
        {
            SetBusy(true);
            Parts.Run(delegate { ShowRows(CleanEngine.ScanCaches(Log.Info, Progress)); });
        }

        void ScanBig()
        {
            SetBusy(true);
            Parts.Run(delegate { ShowRows(CleanEngine.ScanBigFolders(Log.Info, 500L * 1024 * 1024, Progress)); });
        }

        void Clean()
        {
            if (_rows == null) return;
            var rows = _rows;
            CleanEngine.CancelRequested = false;
            SetBusy(true);
            Parts.Run(delegate
            {
                long total = CleanEngine.CleanCaches(rows, Progress, Log.Info);
                Report("共释放 " + CleanEngine.FormatSize(total), 100, false);
                Dispatcher.BeginInvoke(new Action(delegate { RefreshDisk(); SetBusy(false); }));
            });
        }

        void Migrate()
        {
            CleanItem row = null;
            if (_rows != null)
                foreach (var r in _rows) if (r.Kind == CleanKind.BigFolder && r.Selected) { row = r; break; }
            if (row == null) { Report("请先勾选要迁移的大文件夹", 0, false); return; }
            string target = _target.Text.Trim();
            // The flag is shared with cleaning and nothing in CleanEngine resets it, so a run must.
            CleanEngine.CancelRequested = false;
            SetBusy(true);
            Parts.Run(delegate
            {
                string error = CleanEngine.Migrate(row, target, Progress, Log.Info);
                Report(error ?? "迁移完成", 100, false);
                Dispatcher.BeginInvoke(new Action(delegate { SetBusy(false); }));
            });
        }
    }
}
