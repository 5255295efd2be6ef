/*
 * ProgramItem is a bindable row model. Manifest data sits in plain auto-properties that raise no
 * change events, while display fields go through setters that call OnProp. The three brush
 * properties are computed on each read from the status kind, installing flag and selection flag.
 * The StatusKind and IsCurrentlyInstalling setters therefore also announce the derived brush names
 * so bound views re-read them.
 */
using System.ComponentModel;
using System.Windows.Media;

namespace MivaRel
{
    public class ProgramItem : INotifyPropertyChanged
    {
        private bool _isSelected;
        private string _name;
        private string _description;
        private string _statusText;
        private string _statusKind;
        private ImageSource _iconSource;
        private bool _isCurrentlyInstalling;
        private double _itemProgress;

        /// <summary>
        /// Changing these auto-properties after binding does not notify the view.
        /// </summary>
        public int Id { get; set; }
        public string Code { get; set; }
        public string Category { get; set; }
        public string CategoryLabel { get; set; }
        public bool Featured { get; set; }
        public string Version { get; set; }
        public string PackageUrl { get; set; }
        public long SizeBytes { get; set; }
        public string Sha256 { get; set; }
        public string IconPngUrl { get; set; }
        public string IconIcoUrl { get; set; }

        public string Name { get { return _name; } set { _name = value; OnProp("Name"); } }
        public string Description { get { return _description; } set { _description = value; OnProp("Description"); } }
        public bool IsSelected { get { return _isSelected; } set { _isSelected = value; OnProp("IsSelected"); } }
        public string StatusText { get { return _statusText; } set { _statusText = value; OnProp("StatusText"); } }
        /// <summary>
        /// Announces all three brush names because each is computed from this field.
        /// </summary>
        public string StatusKind { get { return _statusKind; } set { _statusKind = value; OnProp("StatusKind"); OnProp("StatusBg"); OnProp("StatusFg"); OnProp("RowBorderBrush"); } }
        public ImageSource IconSource { get { return _iconSource; } set { _iconSource = value; OnProp("IconSource"); } }
        public bool IsCurrentlyInstalling { get { return _isCurrentlyInstalling; } set { _isCurrentlyInstalling = value; OnProp("IsCurrentlyInstalling"); OnProp("RowBorderBrush"); } }
        public double ItemProgress { get { return _itemProgress; } set { _itemProgress = value; OnProp("ItemProgress"); } }

        /// <summary>
        /// Computed on each read and never announced, so it reflects SizeBytes only when the
        /// binding first reads it.
        /// </summary>
        public string SizeFormatted
        {
            get { return InstallerApp.FormatBytes(SizeBytes); }
        }

        /// <summary>
        /// "installed" and "done" share one color. Null or any unlisted kind falls to the neutral
        /// default, and every read builds a new brush.
        /// </summary>
        public Brush StatusBg
        {
            get
            {
                if (_statusKind == "installed" || _statusKind == "done") return InstallerApp.BrushFromHex("#142E24");
                if (_statusKind == "active") return InstallerApp.BrushFromHex("#361B13");
                if (_statusKind == "queued") return InstallerApp.BrushFromHex("#17253B");
                if (_statusKind == "error") return InstallerApp.BrushFromHex("#3A1518");
                return InstallerApp.BrushFromHex("#1E2230");
            }
        }

        public Brush StatusFg
        {
            get
            {
                if (_statusKind == "installed" || _statusKind == "done") return InstallerApp.BrushFromHex("#34D399");
                if (_statusKind == "active") return InstallerApp.BrushFromHex("#FF8A5B");
                if (_statusKind == "queued") return InstallerApp.BrushFromHex("#38BDF8");
                if (_statusKind == "error") return InstallerApp.BrushFromHex("#F87171");
                return InstallerApp.BrushFromHex("#9CA3AF"); 
            }
        }

        /// <summary>
        /// Installing takes priority over selection, and selection over the default. A row that is
        /// both shows the installing color.
        /// </summary>
        public Brush RowBorderBrush
        {
            get
            {
                if (_isCurrentlyInstalling) return InstallerApp.BrushFromHex("#EB5328");
                if (_isSelected) return InstallerApp.BrushFromHex("#3B4256");
                return InstallerApp.BrushFromHex("#222634"); 
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Copying the delegate to a local keeps the null check and the call on the same instance
        /// even if a handler unsubscribes in between.
        /// </summary>
        public void OnProp(string propName)
        {
            var handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propName));
        }
    }
}
