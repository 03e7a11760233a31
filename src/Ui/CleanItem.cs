/*
 * A row model for one cleanup entry, shown through WPF bindings. Setting Percent notifies Percent,
 * PercentText and HasPercent, and Status notifies itself. The other properties raise nothing, so
 * the UI does not see later changes to them.
 */
using System.ComponentModel;
using System.Windows;

namespace DllFix.Ui
{
    // single clean item: name, size and a progress area that shows a
    // percentage while the item is cleaning and "完成" when done.
    public class CleanItem : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        private void Raise(string name)
        {
            if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(name));
        }
        private int _percent;
        public int Percent
        {
            get { return _percent; }
            // PercentText and HasPercent are computed from _percent, so each assignment notifies
            // them as well.
            set { _percent = value; Raise("Percent"); Raise("PercentText"); Raise("HasPercent"); }
        }
        public string PercentText
        {
            // 0 or below gives empty text, 1 to 99 gives for example "42%", and 100 or more gives
            // the done text.
            get { return _percent <= 0 ? "" : (_percent < 100 ? _percent + "%" : "完成"); }
        }
        public Visibility HasPercent
        {
            get { return _percent > 0 ? Visibility.Visible : Visibility.Collapsed; }
        }
        public string Name { get; set; }
        public string Detail { get; set; }   // path / description
        public string Path { get; set; }
        public long Bytes { get; set; }
        public int Files { get; set; }
        public bool Selected { get; set; }
        public CleanKind Kind { get; set; }
        public string Drive { get; set; }

        private string _status = "";
        public string Status { get { return _status; } set { _status = value; Raise("Status"); } }

        public string SizeText
        {
            get
            {
                // Zero or negative sizes show a dash; SizeText and CountText are computed on read
                // and raise no change notification.
                if (Bytes <= 0) return "—";
                return CleanEngine.FormatSize(Bytes);
            }
        }
        public string CountText { get { return Files > 0 ? (Files + " 个文件") : ""; } }
    }
}
