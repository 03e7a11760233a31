/*
 * One repair page per catalog group (page 0-4): scans the group's catalogs with file-system
 * redirection off, lists the items bound to their live state, and repairs the selected missing
 * ones through RepairEngine. The last scan is kept in ScanStore so a page built anew shows it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using DllFix.Core;

namespace DllFix.Ui
{
    public class RepairPage : UserControl, IProgressHost
    {
        public event Action<string, int, bool> StatusChanged;

        readonly int _page;
        readonly ListView _list;
        readonly Button _scan, _repair;
        readonly CheckBox _downloadOnly = new CheckBox { Content = "只下载", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 8, 0) };
        readonly CheckBox _dryRun = new CheckBox { Content = "模拟模式", VerticalAlignment = VerticalAlignment.Center };
        List<CatalogItem> _items;
        CancellationTokenSource _cts;

        public RepairPage(int page, string title)
        {
            _page = page;
            _scan = Parts.Button("扫描", delegate { Scan(""); });
            _repair = Parts.Button("修复所选", delegate { Repair(); });
            var stop = Parts.Button("停止", delegate { if (_cts != null) _cts.Cancel(); });

            var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
            bar.Children.Add(new TextBlock
            {
                Text = title, FontSize = 18, FontWeight = FontWeights.Bold, Foreground = Theme.TextStrong,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 16, 0)
            });
            bar.Children.Add(_scan);
            bar.Children.Add(_repair);
            bar.Children.Add(stop);
            bar.Children.Add(_downloadOnly);
            bar.Children.Add(_dryRun);

            _list = Parts.List(Parts.Check(), Parts.Text("名称", "Name", 230), ArchColumn(), Parts.Text("版本", "Version", 110),
                Parts.Text("状态", "StateText", 64), Parts.Text("位置", "Where", 230), Parts.Progress(), Parts.Text("说明", "Detail", 220));

            var dock = new DockPanel();
            DockPanel.SetDock(bar, Dock.Top);
            dock.Children.Add(bar);
            dock.Children.Add(_list);
            Content = dock;

            // Shown once the page is in the window, so the window already listens for the status.
            var saved = ScanStore.Get(page);
            if (saved != null) Loaded += delegate { Show(saved, ""); };
        }

        static GridViewColumn ArchColumn()
        {
            var badge = new FrameworkElementFactory(typeof(Border));
            badge.SetValue(Border.BackgroundProperty, Theme.ArchBg);
            badge.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
            badge.SetValue(Border.PaddingProperty, new Thickness(6, 1, 6, 1));
            badge.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Left);
            var text = new FrameworkElementFactory(typeof(TextBlock));
            text.SetValue(TextBlock.ForegroundProperty, Theme.ArchFg);
            text.SetBinding(TextBlock.TextProperty, new Binding("Arch"));
            badge.AppendChild(text);
            return new GridViewColumn { Header = "架构", Width = 60, CellTemplate = new DataTemplate { VisualTree = badge } };
        }

        void Report(string text, int percent, bool busy)
        {
            var h = StatusChanged;
            if (h != null) h(text, percent, busy);
        }

        void SetBusy(bool busy)
        {
            _scan.IsEnabled = !busy;
            _repair.IsEnabled = !busy;
        }

        /// <summary>The same catalogs, in the same order, as Program.ScanReport uses for this group.</summary>
        List<CatalogItem> Load()
        {
            bool is64 = Environment.Is64BitOperatingSystem;
            var items = new List<CatalogItem>();
            switch (_page)
            {
                case 0: items.AddRange(Catalog.LoadSystemDll(is64)); break;
                case 1:
                    items.AddRange(Catalog.LoadRuntime("运行库", "VC_Scan", is64));
                    items.AddRange(Catalog.LoadRuntime("运行库", "VC_DLL_Scan", is64));
                    break;
                case 2: items.AddRange(Catalog.LoadRuntime("DirectX", "DirectX", is64)); break;
                case 3: items.AddRange(Catalog.LoadRuntime("DownLevel", "downlevel", is64)); break;
                case 4: items.AddRange(Catalog.LoadRuntime("Network", "NETWORK", is64)); break;
            }
            return items;
        }

        /// <summary>before is put in front of the final count, e.g. the result of a repair.</summary>
        void Scan(string before)
        {
            SetBusy(true);
            Parts.Run(delegate { ScanWork(before); });
        }

        /// <summary>Worker thread.</summary>
        void ScanWork(string before)
        {
            var items = Load();
            bool disabled = Wow64.Disable();
            try { Scanner.Scan(items, delegate(int percent, string text) { Report(text, percent, true); }); }
            finally { if (disabled) Wow64.Enable(); }
            Dispatcher.BeginInvoke(new Action(delegate
            {
                ScanStore.Put(_page, items);
                Show(items, before);
                SetBusy(false);
            }));
        }

        void Show(List<CatalogItem> items, string before)
        {
            _items = items;
            _list.ItemsSource = items;
            int missing = 0;
            foreach (var it in items) if (it.IsMissing) missing++;
            Report(before + "共 " + items.Count + " 项，缺失 " + missing + " 项", 100, false);
        }

        void Repair()
        {
            var todo = new List<CatalogItem>();
            if (_items != null)
                foreach (var it in _items) if (it.Selected && it.IsMissing) todo.Add(it);
            if (todo.Count == 0) { Report("没有需要修复的项", 0, false); return; }

            var engine = new RepairEngine { DownloadOnly = _downloadOnly.IsChecked == true, DryRun = _dryRun.IsChecked == true };
            engine.ItemProgress += delegate(CatalogItem it, int percent, string message) { Report(it.Name + "：" + message, percent, true); };
            engine.Overall += delegate(int done, int total) { Report("已处理 " + done + " / " + total, done * 100 / total, true); };
            _cts = new CancellationTokenSource();
            var token = _cts.Token;
            SetBusy(true);
            Parts.Run(delegate
            {
                engine.Run(todo, token);
                // The rescan keeps the result in front of its count, so both stay on the status line.
                ScanWork("成功 " + engine.Success + "，失败 " + engine.Failed + "；");
            });
        }
    }
}
