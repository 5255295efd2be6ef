/*
 * Builds a borderless WPF window from XAML strings at run time. The window lists installable
 * programs from a JSON manifest, lets the user filter and tick them, and downloads and installs
 * the ticked ones one at a time. On load, the manifest is fetched over HTTP, with an embedded
 * resource as fallback. It is parsed into ProgramItem rows and matched against what
 * DesktopLauncherBuilder reports as installed, and icons then load in the background. Filtering
 * only swaps the ItemsControl's ItemsSource, while selection lives on the ProgramItem objects in
 * _allPrograms. The flags _isInstalling and _cancelRequested are shared by the click handlers, the
 * install loop and the background download loop, and they gate each other's work.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Web.Script.Serialization;
using IOPath = System.IO.Path;

namespace MivaRel
{
    /// <summary>
    /// Controls are looked up by x:Name after the markup is parsed, so each FindName string must
    /// match a name in the XAML. If a name is renamed on only one side, FindName returns null, the
    /// cast lets null through, and the failure shows up as a NullReferenceException on first use.
    /// </summary>
    public class InstallerWindow : Window
    {
        /// <summary>
        /// Holds the rows from the last successful manifest parse. ParseManifestIntoItems replaces
        /// this list with a new one rather than changing it in place, so a loop already running
        /// over the old list keeps its own snapshot. The filtered list handed to the ItemsControl
        /// holds these same objects, so ticking a row in the view changes the item here.
        /// </summary>
        private List<ProgramItem> _allPrograms = new List<ProgramItem>();
        /// <summary>
        /// Holds the shared files named under shared_runtime in the manifest. The list is cleared
        /// and refilled on every parse, and the files are downloaded into BaseRootDir/Common before
        /// the first program of an install run.
        /// </summary>
        private List<SharedRuntimeItem> _sharedRuntime = new List<SharedRuntimeItem>();
        /// <summary>
        /// Set to true for the whole install run. Row clicks, the select buttons, catalog refresh
        /// and a second Start click all return early while it is true, so the queue's objects
        /// cannot be replaced or changed under the loop.
        /// </summary>
        private bool _isInstalling = false;
        /// <summary>
        /// Raised by the stop button and by the close button. It is reset to false when a run
        /// starts. It is read on the UI thread between queue items and on a thread-pool thread
        /// inside the byte loop of DownloadFileWithLiveProgressAsync.
        /// </summary>
        private bool _cancelRequested = false;
        /// <summary>
        /// Holds a key from AddCategoryNavButton. The values "all" and "featured" get special
        /// handling in ApplyFilter; any other key is compared with ProgramItem.Category.
        /// </summary>
        private string _activeCategory = "all";
        /// <summary>
        /// Holds the raw text of the search box. ApplyFilter trims it and lowercases it invariantly
        /// before matching.
        /// </summary>
        private string _searchQuery = "";

        /// <summary>
        /// The null-forgiving initialisers hold only because the constructor calls
        /// BuildUserInterface, which assigns every control field, before Loaded or any handler can
        /// run.
        /// </summary>
        private ItemsControl _programItemsControl = null!;
        private ScrollViewer _listScrollViewer = null!;
        private TextBox _searchBox = null!;
        /// <summary>
        /// The cloud badge: the dot turns amber during a refresh, green when a manifest is loaded,
        /// and red when neither the network nor the embedded copy gave one. The text changes with
        /// it.
        /// </summary>
        private TextBlock _cloudBadgeText = null!;
        private Ellipse _cloudBadgeDot = null!;

        // Alt Sabit Barlar
        private TextBlock _selectionSummaryTitle = null!;
        private TextBlock _selectionSummarySub = null!;
        private Button _installActionBtn = null!;
        private Button _cancelInstallBtn = null!;
        /// <summary>
        /// The footer holds two grids stacked in the same cell. Only one is visible at a time: the
        /// idle grid shows the selection summary and Start, and StartSequentialInstallationAsync
        /// swaps in the progress grid for the length of a run.
        /// </summary>
        private Grid _idleFooterGrid = null!;
        private Grid _activeProgressGrid = null!;

        private Image _activeStageIcon = null!;
        private TextBlock _activeStageTitle = null!;
        private TextBlock _activeStageStep = null!;
        private TextBlock _activeStagePercent = null!;
        private TextBlock _overallQueueLabel = null!;
        /// <summary>
        /// The fill Borders get pixel widths computed by SetBars from the matching track's
        /// ActualWidth. If the window is resized mid-download, a fill keeps its old width until the
        /// next progress update.
        /// </summary>
        private Border _activeProgressFill = null!;
        private Border _overallProgressFill = null!;
        private Grid _activeProgressTrack = null!;
        private Grid _overallProgressTrack = null!;
        private TextBlock _telemetryBytesText = null!;
        private TextBlock _telemetrySpeedText = null!;
        private TextBlock _telemetryEtaText = null!;

        /// <summary>
        /// Maps each category key to its nav button. UpdateCategoryVisualState uses it to restyle
        /// the buttons, and RefreshCatalogFromCloudAsync uses it to write the program count onto
        /// the "all" button.
        /// </summary>
        private Dictionary<string, Button> _catButtons = new Dictionary<string, Button>();

        public InstallerWindow()
        {
            Title = "RENVORIO — Bulut Kurulum & Uygulama Yöneticisi";
            Width = 1100;
            Height = 740;
            MinWidth = 920;
            MinHeight = 620;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // WPF accepts AllowsTransparency only together with WindowStyle.None. With the
            // transparent Background, this lets the rounded, shadowed root Border define the
            // visible shape, so dragging, minimise, maximise and close must be provided by the
            // header controls built in BuildUserInterface.
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            UseLayoutRounding = true;
            SnapsToDevicePixels = true;
            // Display formatting with ClearType snaps text to device pixels, which keeps the many
            // small labels sharp on the dark background.
            TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
            TextOptions.SetTextRenderingMode(this, TextRenderingMode.ClearType);

            // Takes the icon embedded in the running executable, re-encodes it as PNG into memory
            // and loads it as a WPF BitmapImage for the title-bar and taskbar icon. Any failure,
            // such as an executable with no icon, leaves the default WPF icon in place.
            try
            {
                var drawIcon = System.Drawing.Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);
                if (drawIcon != null)
                {
                    using (var ms = new MemoryStream())
                    {
                        drawIcon.ToBitmap().Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                        ms.Position = 0;
                        BitmapImage wpfIcon = new BitmapImage();
                        wpfIcon.BeginInit();
                        // OnLoad makes EndInit decode the whole stream at once, which is required
                        // here because the MemoryStream is disposed as soon as the using block
                        // ends.
                        wpfIcon.CacheOption = BitmapCacheOption.OnLoad;
                        wpfIcon.StreamSource = ms;
                        wpfIcon.EndInit();
                        // Freezing makes the bitmap read-only and usable from any thread.
                        wpfIcon.Freeze();
                        Icon = wpfIcon;
                    }
                }
            }
            catch { }

            // The UI must exist before Loaded fires, because OnWindowLoaded uses
            // _programItemsControl and the footer fields straight away.
            BuildUserInterface();
            Loaded += OnWindowLoaded;
        }

        /// <summary>
        /// Parses the window markup, looks up every named control, and wires all handlers. It also
        /// fills the category column, so it must run once, before the window is shown.
        /// </summary>
        private void BuildUserInterface()
        {
            // The root Border keeps a 10-pixel margin inside the transparent window so its drop
            // shadow has room to draw. The left column has a fixed width of 266 and holds the
            // logo, a category stack that is filled from code below, and an information card. The
            // right column has four rows: a draggable header, a search bar, a scrolling program
            // list, and the two overlapping footer grids. The ScrollBar style in the root's
            // resources has no key, so it applies to every scrollbar inside the window.
            string xaml = @"
<Border xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
        xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'
        CornerRadius='14' Background='#0E1016' BorderBrush='#2A2F3D' BorderThickness='1' Margin='10'>
  <Border.Resources>
    <!-- Koyu Modern İnce Kaydırma Çubuğu (Dark Carbon ScrollBar) -->
    <Style TargetType='{x:Type ScrollBar}'>
      <Setter Property='Width' Value='8'/>
      <Setter Property='Background' Value='Transparent'/>
      <Setter Property='Template'>
        <Setter.Value>
          <ControlTemplate TargetType='{x:Type ScrollBar}'>
            <Grid Background='#0D1017' Width='8' Margin='2,4,2,4'>
              <Track x:Name='PART_Track' IsDirectionReversed='true'>
                <Track.Thumb>
                  <Thumb>
                    <Thumb.Template>
                      <ControlTemplate TargetType='{x:Type Thumb}'>
                        <Border Background='#2D3448' CornerRadius='4'/>
                      </ControlTemplate>
                    </Thumb.Template>
                  </Thumb>
                </Track.Thumb>
              </Track>
            </Grid>
          </ControlTemplate>
        </Setter.Value>
      </Setter>
    </Style>
  </Border.Resources>
  <Border.Effect>
    <DropShadowEffect BlurRadius='24' ShadowDepth='6' Opacity='0.65' Color='#000000'/>
  </Border.Effect>
  <Grid>
    <Grid.ColumnDefinitions>
      <ColumnDefinition Width='266'/>
      <ColumnDefinition Width='*'/>
    </Grid.ColumnDefinitions>

    <!-- SOL KURUMSAL MARKA & KATEGORİ SÜTUNU (#090B0F) -->
    <Border Grid.Column='0' Background='#090B0F' CornerRadius='14,0,0,14' BorderBrush='#1D212D' BorderThickness='0,0,1,0'>
      <Grid Margin='20,20,20,20'>
        <Grid.RowDefinitions>
          <RowDefinition Height='Auto'/>
          <RowDefinition Height='24'/>
          <RowDefinition Height='Auto'/>
          <RowDefinition Height='*'/>
          <RowDefinition Height='Auto'/>
        </Grid.RowDefinitions>

        <!-- 3B RENVORIO KURUMSAL VEKTÖR LOGOSU -->
        <StackPanel Grid.Row='0'>
          <StackPanel Orientation='Horizontal' VerticalAlignment='Center'>
            <Viewbox Width='40' Height='40'>
              <Canvas Width='64' Height='64'>
                <Rectangle Canvas.Left='2' Canvas.Top='2' Width='60' Height='60' RadiusX='14' RadiusY='14' Fill='#141822' Stroke='#333A4D' StrokeThickness='1.5'/>
                <Polygon Points='24.6,50 31.0,50 47.0,14 40.6,14' Fill='#CBD5E1'/>
                <Polygon Points='22.4,14 28.8,14 35.3,27.8 32.1,35.0' Fill='#F8FAFC'/>
                <Polygon Points='8.6,14 15.0,14 31.0,50 24.6,50' Fill='#FFFFFF'/>
                <Polygon Points='33.6,50 40.0,50 56.0,14 49.6,14' Fill='#EB5328'/>
                <Polygon Points='49.6,14 56.0,14 52.4,22.1 46.0,22.1' Fill='#FF926B'/>
              </Canvas>
            </Viewbox>
            <StackPanel Margin='12,0,0,0' VerticalAlignment='Center'>
              <StackPanel Orientation='Horizontal'>
                <TextBlock Text='ELVO' FontSize='19' FontWeight='ExtraBold' Foreground='#FFFFFF' FontFamily='Segoe UI'/>
                <TextBlock Text='CAD' FontSize='19' FontWeight='ExtraBold' Foreground='#FF6B3D' FontFamily='Segoe UI'/>
              </StackPanel>
              <TextBlock Text='KURULUM YÖNETİCİSİ' FontSize='10' FontWeight='SemiBold' Foreground='#71717A' Margin='0,1,0,0'/>
            </StackPanel>
          </StackPanel>
        </StackPanel>

        <!-- DİSİPLİN KATEGORİLERİ -->
        <StackPanel Grid.Row='2' x:Name='CategoryStack'>
          <TextBlock Text='MÜHENDİSLİK DİSİPLİNLERİ' FontSize='10.5' FontWeight='Bold' Foreground='#6B7280' Margin='6,0,0,10'/>
        </StackPanel>

        <!-- ALT KURUMSAL MİMARİ BİLGİ KARTI -->
        <Border Grid.Row='4' Background='#11141D' CornerRadius='10' BorderBrush='#1F2433' BorderThickness='1' Padding='14'>
          <StackPanel>
            <TextBlock Text='MASAÜSTÜ KURULUM MİMARİSİ' FontSize='10' FontWeight='Bold' Foreground='#FF7847' Margin='0,0,0,8'/>
            <TextBlock Text='• Kısayol ibaresi olmadan doğrudan özel logolu masaüstü uygulaması' FontSize='11.5' Foreground='#9CA3AF' TextWrapping='Wrap' Margin='0,0,0,5'/>
            <TextBlock Text='• Bulutta program ismi değiştiğinde masaüstünde otomatik isim senkronu' FontSize='11.5' Foreground='#9CA3AF' TextWrapping='Wrap' Margin='0,0,0,5'/>
            <TextBlock Text='• Sıralı akıllı indirme ve canlı hız/süre takibi' FontSize='11.5' Foreground='#9CA3AF' TextWrapping='Wrap'/>
          </StackPanel>
        </Border>
      </Grid>
    </Border>

    <!-- SAĞ ANA KATALOG VE SIRALI İNDİRME ALANI -->
    <Grid Grid.Column='1'>
      <Grid.RowDefinitions>
        <RowDefinition Height='58'/>
        <RowDefinition Height='58'/>
        <RowDefinition Height='*'/>
        <RowDefinition Height='Auto'/>
      </Grid.RowDefinitions>

      <!-- ÜST SÜRÜKLENEBİLİR BAŞLIK BARI -->
      <Border Grid.Row='0' x:Name='TopDragHeader' Background='#0B0D13' CornerRadius='0,14,0,0' BorderBrush='#1D212D' BorderThickness='0,0,0,1'>
        <Grid Margin='22,0,14,0'>
          <Grid.ColumnDefinitions>
            <ColumnDefinition Width='*'/>
            <ColumnDefinition Width='Auto'/>
          </Grid.ColumnDefinitions>

          <StackPanel Orientation='Horizontal' VerticalAlignment='Center'>
            <TextBlock Text='Bulut Uygulama Kataloğu' FontSize='15.5' FontWeight='Bold' Foreground='#F4F4F5' VerticalAlignment='Center'/>
            <Border Background='#141B26' BorderBrush='#233044' BorderThickness='1' CornerRadius='12' Padding='10,4' Margin='14,0,0,0' VerticalAlignment='Center'>
              <StackPanel Orientation='Horizontal' VerticalAlignment='Center'>
                <Ellipse x:Name='CloudDot' Width='7' Height='7' Fill='#34D399' Margin='0,0,6,0' VerticalAlignment='Center'/>
                <TextBlock x:Name='CloudStatusLabel' Text='Bulut Kataloğu Bağlanıyor...' FontSize='11.5' FontWeight='SemiBold' Foreground='#CBD5E1'/>
              </StackPanel>
            </Border>
          </StackPanel>

          <StackPanel Grid.Column='1' Orientation='Horizontal' VerticalAlignment='Center'>
            <Button x:Name='BtnSyncCloud' Content='&#x21BB; Buluttan Yenile' Cursor='Hand' Margin='0,0,12,0' Padding='11,6' Background='#181C26' Foreground='#D4D4D8' BorderBrush='#2B3142' BorderThickness='1' FontSize='12' FontWeight='SemiBold'/>
            <Button x:Name='BtnMin' Content='&#x2014;' Width='34' Height='30' Cursor='Hand' Background='Transparent' Foreground='#A1A1AA' BorderThickness='0' FontSize='13' FontWeight='Bold'/>
            <Button x:Name='BtnMax' Content='&#x25A1;' Width='34' Height='30' Cursor='Hand' Background='Transparent' Foreground='#A1A1AA' BorderThickness='0' FontSize='13' FontWeight='Bold'/>
            <Button x:Name='BtnClose' Content='&#x2715;' Width='36' Height='30' Cursor='Hand' Background='Transparent' Foreground='#F4F4F5' BorderThickness='0' FontSize='13' FontWeight='Bold'/>
          </StackPanel>
        </Grid>
      </Border>

      <!-- ARAMA & HIZLI SEÇİM BARI -->
      <Border Grid.Row='1' Background='#10131B' BorderBrush='#1D212D' BorderThickness='0,0,0,1' Padding='22,0'>
        <Grid VerticalAlignment='Center'>
          <Grid.ColumnDefinitions>
            <ColumnDefinition Width='*'/>
            <ColumnDefinition Width='Auto'/>
          </Grid.ColumnDefinitions>

          <Border Background='#171B26' BorderBrush='#293042' BorderThickness='1' CornerRadius='8' Height='36' Margin='0,0,14,0'>
            <Grid>
              <Grid.ColumnDefinitions>
                <ColumnDefinition Width='34'/>
                <ColumnDefinition Width='*'/>
              </Grid.ColumnDefinitions>
              <TextBlock Text='&#x2315;' FontSize='15' Foreground='#6B7280' HorizontalAlignment='Center' VerticalAlignment='Center'/>
              <TextBox x:Name='SearchInput' Grid.Column='1' Background='Transparent' BorderThickness='0' Foreground='#F4F4F5' CaretBrush='#FF6B3D' FontSize='13' VerticalContentAlignment='Center' Padding='0,0,10,0'/>
              <TextBlock x:Name='SearchPlaceholder' Grid.Column='1' Text='Program adı veya mühendislik disiplini ara...' Foreground='#6B7280' FontSize='13' VerticalAlignment='Center' IsHitTestVisible='False'/>
            </Grid>
          </Border>

          <StackPanel Grid.Column='1' Orientation='Horizontal'>
            <Button x:Name='BtnSelectFeatured' Content='Vitrin 21 Seç' Cursor='Hand' Padding='12,7' Margin='0,0,6,0' Background='#181C26' Foreground='#E4E4E7' BorderBrush='#2B3142' BorderThickness='1' FontSize='12' FontWeight='SemiBold'/>
            <Button x:Name='BtnSelectAll' Content='Tümünü Seç' Cursor='Hand' Padding='12,7' Margin='0,0,6,0' Background='#181C26' Foreground='#E4E4E7' BorderBrush='#2B3142' BorderThickness='1' FontSize='12' FontWeight='SemiBold'/>
            <Button x:Name='BtnClearAll' Content='Seçimi Temizle' Cursor='Hand' Padding='12,7' Background='#181C26' Foreground='#9CA3AF' BorderBrush='#2B3142' BorderThickness='1' FontSize='12' FontWeight='SemiBold'/>
          </StackPanel>
        </Grid>
      </Border>

      <!-- PROGRAM KART LİSTESİ -->
      <ScrollViewer Grid.Row='2' x:Name='ProgramScroll' VerticalScrollBarVisibility='Auto' Padding='20,14,20,14'>
        <ItemsControl x:Name='ProgramListControl'/>
      </ScrollViewer>

      <!-- ALT SABİT KURULUM & CANLI İLERLEME BARI -->
      <Border Grid.Row='3' Background='#090B10' CornerRadius='0,0,14,0' BorderBrush='#242938' BorderThickness='0,1,0,0' Padding='22,16'>
        <Grid>
          <!-- MOD 1: SEÇİM ÖZETİ & KURULUMA BAŞLA -->
          <Grid x:Name='IdleFooter'>
            <Grid.ColumnDefinitions>
              <ColumnDefinition Width='*'/>
              <ColumnDefinition Width='Auto'/>
            </Grid.ColumnDefinitions>
            <StackPanel VerticalAlignment='Center'>
              <TextBlock x:Name='SummaryMainText' Text='Kurulacak programları işaretleyin' FontSize='14.5' FontWeight='Bold' Foreground='#FFFFFF'/>
              <TextBlock x:Name='SummarySubText' Text='Seçtiğiniz programlar sırayla buluttan indirilip kendi özel logolarıyla Masaüstüne kurulur.' FontSize='12' Foreground='#9CA3AF' Margin='0,3,0,0'/>
            </StackPanel>
            <Button x:Name='BtnStartInstall' Grid.Column='1' Content='Seçilen Programları Kur  &#x2192;' Cursor='Hand' Padding='26,12' Background='#EB5328' Foreground='#FFFFFF' BorderThickness='0' FontSize='14' FontWeight='Bold'/>
          </Grid>

          <!-- MOD 2: SIRALI İNDİRME BAR & ETA TELEMETRİSİ -->
          <Grid x:Name='ActiveProgressFooter' Visibility='Collapsed'>
            <Grid.ColumnDefinitions>
              <ColumnDefinition Width='62'/>
              <ColumnDefinition Width='*'/>
              <ColumnDefinition Width='Auto'/>
            </Grid.ColumnDefinitions>

            <Border Width='50' Height='50' CornerRadius='12' Background='#161923' BorderBrush='#2D3446' BorderThickness='1' HorizontalAlignment='Left' VerticalAlignment='Center'>
              <Image x:Name='StageAppIcon' Width='44' Height='44' RenderOptions.BitmapScalingMode='HighQuality'/>
            </Border>

            <StackPanel Grid.Column='1' Margin='6,0,18,0' VerticalAlignment='Center'>
              <Grid Margin='0,0,0,6'>
                <Grid.ColumnDefinitions>
                  <ColumnDefinition Width='*'/>
                  <ColumnDefinition Width='Auto'/>
                </Grid.ColumnDefinitions>
                <Grid Margin='0,0,14,0'>
                  <Grid.ColumnDefinitions>
                    <ColumnDefinition Width='Auto'/>
                    <ColumnDefinition Width='*'/>
                  </Grid.ColumnDefinitions>
                  <TextBlock x:Name='StageAppTitle' Grid.Column='0' Text='Sıra 1 / 1 • Program' FontSize='13.5' FontWeight='Bold' Foreground='#FFFFFF'/>
                  <TextBlock x:Name='StageStepLabel' Grid.Column='1' Text='  —  Buluttan indiriliyor...' FontSize='12.5' Foreground='#FF8A5B' VerticalAlignment='Bottom' TextTrimming='CharacterEllipsis'/>
                </Grid>
                <StackPanel Grid.Column='1' Orientation='Horizontal' VerticalAlignment='Center'>
                  <TextBlock x:Name='OverallQueuePct' Text='Toplam: %0' FontSize='11.5' Foreground='#9CA3AF' VerticalAlignment='Center' Margin='0,0,12,0'/>
                  <TextBlock x:Name='StagePctLabel' Text='%0' FontSize='15' FontWeight='ExtraBold' Foreground='#FFFFFF'/>
                </StackPanel>
              </Grid>

              <!-- AKTİF PROGRAM İNDİRME BARI -->
              <Grid x:Name='StageBarTrack' Height='10' Background='#1A1F2C' Margin='0,0,0,5'>
                <Border x:Name='StageBarFill' HorizontalAlignment='Left' Width='0' CornerRadius='5'>
                  <Border.Background>
                    <LinearGradientBrush StartPoint='0,0' EndPoint='1,0'>
                      <GradientStop Color='#EB5328' Offset='0'/>
                      <GradientStop Color='#FF8A5B' Offset='1'/>
                    </LinearGradientBrush>
                  </Border.Background>
                </Border>
              </Grid>

              <!-- GENEL KUYRUK BARI -->
              <Grid x:Name='OverallBarTrack' Height='4' Background='#151924' Margin='0,0,0,7'>
                <Border x:Name='OverallBarFill' HorizontalAlignment='Left' Width='0' Background='#38BDF8' CornerRadius='2'/>
              </Grid>

              <!-- CANLI HIZ VE KALAN SÜRE (ETA) SATIRI -->
              <Grid>
                <Grid.ColumnDefinitions>
                  <ColumnDefinition Width='Auto'/>
                  <ColumnDefinition Width='Auto'/>
                  <ColumnDefinition Width='*'/>
                </Grid.ColumnDefinitions>
                <TextBlock x:Name='TelemetryBytes' Text='İndirilen: 0 KB / 0 KB' FontSize='11.5' FontWeight='SemiBold' Foreground='#D4D4D8' Margin='0,0,18,0'/>
                <TextBlock x:Name='TelemetrySpeed' Grid.Column='1' Text='Hız: Hesaplanıyor...' FontSize='11.5' FontWeight='SemiBold' Foreground='#38BDF8' Margin='0,0,18,0'/>
                <TextBlock x:Name='TelemetryEta' Grid.Column='2' Text='Kalan Süre: Hesaplanıyor...' FontSize='11.5' FontWeight='SemiBold' Foreground='#34D399' HorizontalAlignment='Right'/>
              </Grid>
            </StackPanel>

            <Button x:Name='BtnCancelQueue' Grid.Column='2' Content='Durdur' Cursor='Hand' Padding='16,10' VerticalAlignment='Center' Background='#22171B' Foreground='#FCA5A5' BorderBrush='#4C232A' BorderThickness='1' FontSize='12.5' FontWeight='SemiBold'/>
          </Grid>
        </Grid>
      </Border>
    </Grid>
  </Grid>
</Border>";

            // The markup carries its own xmlns declarations, so XamlReader.Parse needs no parser
            // context. Parsing gives the root a name scope, which is why FindName on rootBorder
            // resolves the x:Name values below. A markup error throws here, inside the
            // constructor.
            var rootBorder = (Border)XamlReader.Parse(xaml);
            Content = rootBorder;

            var dragHeader = (Border)rootBorder.FindName("TopDragHeader")!;
            // A double-click on the header toggles maximise; a single press starts a window drag.
            // DragMove throws InvalidOperationException when the left button is no longer down by
            // the time it runs, and that exception is swallowed.
            dragHeader.MouseLeftButtonDown += (s, e) => {
                if (e.ClickCount == 2) ToggleMaximize(); else { try { DragMove(); } catch { } }
            };

            ((Button)rootBorder.FindName("BtnMin")!).Click += (s, e) => WindowState = WindowState.Minimized;
            ((Button)rootBorder.FindName("BtnMax")!).Click += (s, e) => ToggleMaximize();
            ((Button)rootBorder.FindName("BtnClose")!).Click += (s, e) => { _cancelRequested = true; Close(); };

            // The status badge fields are written by RefreshCatalogFromCloudAsync before and after
            // each manifest load.
            _cloudBadgeText = (TextBlock)rootBorder.FindName("CloudStatusLabel")!;
            _cloudBadgeDot = (Ellipse)rootBorder.FindName("CloudDot")!;

            _searchBox = (TextBox)rootBorder.FindName("SearchInput")!;
            TextBlock placeholder = (TextBlock)rootBorder.FindName("SearchPlaceholder")!;
            // The placeholder TextBlock sits over the TextBox in the same grid cell and has hit
            // testing off. It is hidden while any text is present, and every keystroke rebuilds
            // the filtered list.
            _searchBox.TextChanged += (s, e) => {
                _searchQuery = _searchBox.Text ?? "";
                placeholder.Visibility = string.IsNullOrEmpty(_searchQuery) ? Visibility.Visible : Visibility.Collapsed;
                ApplyFilter();
            };

            ((Button)rootBorder.FindName("BtnSyncCloud")!).Click += async (s, e) => await RefreshCatalogFromCloudAsync(true);
            ((Button)rootBorder.FindName("BtnSelectFeatured")!).Click += (s, e) => SelectByPredicate(p => p.Featured);
            ((Button)rootBorder.FindName("BtnSelectAll")!).Click += (s, e) => SelectByPredicate(p => true);
            ((Button)rootBorder.FindName("BtnClearAll")!).Click += (s, e) => SelectByPredicate(p => false);

            _programItemsControl = (ItemsControl)rootBorder.FindName("ProgramListControl")!;
            _listScrollViewer = (ScrollViewer)rootBorder.FindName("ProgramScroll")!;
            // The row template is parsed once and shared by all rows. Its bindings read
            // ProgramItem properties, and the checkbox writes IsSelected back through a TwoWay
            // binding.
            _programItemsControl.ItemTemplate = BuildProgramRowTemplate();

            // The footer fields are swapped and updated by the install run and by
            // UpdateSelectionSummary.
            _idleFooterGrid = (Grid)rootBorder.FindName("IdleFooter")!;
            _activeProgressGrid = (Grid)rootBorder.FindName("ActiveProgressFooter")!;
            _selectionSummaryTitle = (TextBlock)rootBorder.FindName("SummaryMainText")!;
            _selectionSummarySub = (TextBlock)rootBorder.FindName("SummarySubText")!;
            _installActionBtn = (Button)rootBorder.FindName("BtnStartInstall")!;
            _cancelInstallBtn = (Button)rootBorder.FindName("BtnCancelQueue")!;

            _activeStageIcon = (Image)rootBorder.FindName("StageAppIcon")!;
            _activeStageTitle = (TextBlock)rootBorder.FindName("StageAppTitle")!;
            _activeStageStep = (TextBlock)rootBorder.FindName("StageStepLabel")!;
            _activeStagePercent = (TextBlock)rootBorder.FindName("StagePctLabel")!;
            _overallQueueLabel = (TextBlock)rootBorder.FindName("OverallQueuePct")!;
            _activeProgressFill = (Border)rootBorder.FindName("StageBarFill")!;
            _overallProgressFill = (Border)rootBorder.FindName("OverallBarFill")!;
            _activeProgressTrack = (Grid)rootBorder.FindName("StageBarTrack")!;
            _overallProgressTrack = (Grid)rootBorder.FindName("OverallBarTrack")!;
            _telemetryBytesText = (TextBlock)rootBorder.FindName("TelemetryBytes")!;
            _telemetrySpeedText = (TextBlock)rootBorder.FindName("TelemetrySpeed")!;
            _telemetryEtaText = (TextBlock)rootBorder.FindName("TelemetryEta")!;

            // This is an async void lambda, so an exception thrown outside the per-item try in
            // StartSequentialInstallationAsync surfaces on the dispatcher rather than being caught
            // here.
            _installActionBtn.Click += async (s, e) => await StartSequentialInstallationAsync();
            // The stop button only raises the flag and disables itself. The run actually halts at
            // the next check: the next read chunk of the active download, the start of the next
            // queue item, or the next shared-runtime entry. The button label is reset when the
            // next run starts.
            _cancelInstallBtn.Click += (s, e) => { _cancelRequested = true; _cancelInstallBtn.IsEnabled = false; _cancelInstallBtn.Content = "Durduruluyor..."; };

            // Buttons appear in the order they are added here. Any key other than "all" and
            // "featured" must equal the category strings in the manifest, and "bina" is the
            // category that the parser gives entries without one.
            StackPanel categoryStack = (StackPanel)rootBorder.FindName("CategoryStack")!;
            AddCategoryNavButton(categoryStack, "all", "Tüm Programlar");
            AddCategoryNavButton(categoryStack, "featured", "Vitrin Stüdyoları (21)");
            AddCategoryNavButton(categoryStack, "bina", "Bina & BIM");
            AddCategoryNavButton(categoryStack, "makine", "3B Makine & Yapı");
            AddCategoryNavButton(categoryStack, "altyapi", "Altyapı & Ulaşım");
            AddCategoryNavButton(categoryStack, "enerji", "Enerji & Otomasyon");
            AddCategoryNavButton(categoryStack, "arge", "İleri Ar-Ge");

            // The first call highlights the "all" button, because _activeCategory starts with that
            // value.
            UpdateCategoryVisualState();
        }

        /// <summary>
        /// Creates one category nav button and registers it under key. Clicking it sets the active
        /// category, restyles all buttons and refilters the list. Adding a second button with the
        /// same key replaces the first one's dictionary entry, but both stay in the panel.
        /// </summary>
        private void AddCategoryNavButton(StackPanel parent, string key, string label)
        {
            var btn = new Button
            {
                Content = label,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(12, 9, 12, 9),
                Margin = new Thickness(0, 0, 0, 4),
                Cursor = Cursors.Hand,
                BorderThickness = new Thickness(1),
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold
            };
            btn.Click += (s, e) => { _activeCategory = key; UpdateCategoryVisualState(); ApplyFilter(); };
            _catButtons[key] = btn;
            parent.Children.Add(btn);
        }

        /// <summary>
        /// Restyles every registered nav button. The one whose key equals _activeCategory gets the
        /// dark fill, white text and orange border, and the rest are made transparent.
        /// </summary>
        private void UpdateCategoryVisualState()
        {
            foreach (var kv in _catButtons)
            {
                bool isActive = kv.Key == _activeCategory;
                kv.Value.Background = isActive ? InstallerApp.BrushFromHex("#1D2230") : Brushes.Transparent;
                kv.Value.Foreground = isActive ? Brushes.White : InstallerApp.BrushFromHex("#9CA3AF");
                kv.Value.BorderBrush = isActive ? InstallerApp.BrushFromHex("#EB5328") : Brushes.Transparent;
            }
        }

        /// <summary>
        /// Returns the DataTemplate used for each program card. It is built from XAML so the custom
        /// checkbox template and its triggers can be written in markup.
        /// </summary>
        private DataTemplate BuildProgramRowTemplate()
        {
            // The card border is bound to RowBorderBrush, which is why code that changes
            // IsSelected also raises OnProp for RowBorderBrush so the border repaints. The
            // checkbox uses its own template, whose IsChecked triggers switch the fill, border and
            // tick mark. The status badge reads StatusText, StatusBg and StatusFg from
            // ProgramItem; this file itself sets only StatusKind and StatusText.
            string rowXaml = @"
<DataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
              xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'>
  <Border Background='#151822' BorderBrush='{Binding RowBorderBrush}' BorderThickness='1.2' CornerRadius='10' Padding='14,11' Margin='0,0,0,9' Cursor='Hand'>
    <Grid>
      <Grid.ColumnDefinitions>
        <ColumnDefinition Width='34'/>
        <ColumnDefinition Width='58'/>
        <ColumnDefinition Width='*'/>
        <ColumnDefinition Width='Auto'/>
      </Grid.ColumnDefinitions>

      <!-- ÖZEL BAKIR-MERCAN KURUMSAL ONAY KUTUSU -->
      <CheckBox Grid.Column='0' IsChecked='{Binding IsSelected, Mode=TwoWay}' VerticalAlignment='Center' HorizontalAlignment='Left' Cursor='Hand'>
        <CheckBox.Template>
          <ControlTemplate TargetType='{x:Type CheckBox}'>
            <Border x:Name='ChkBorder' Width='21' Height='21' CornerRadius='5' Background='#10131C' BorderBrush='#384158' BorderThickness='1.5'>
              <Path x:Name='ChkMark' Data='M 4.5,10.5 L 8.8,14.8 L 16.5,6.2' Stroke='#FFFFFF' StrokeThickness='2.3' StrokeStartLineCap='Round' StrokeEndLineCap='Round' StrokeLineJoin='Round' Visibility='Collapsed'/>
            </Border>
            <ControlTemplate.Triggers>
              <Trigger Property='IsChecked' Value='False'>
                <Setter TargetName='ChkBorder' Property='Background' Value='#10131C'/>
                <Setter TargetName='ChkBorder' Property='BorderBrush' Value='#384158'/>
                <Setter TargetName='ChkMark' Property='Visibility' Value='Collapsed'/>
              </Trigger>
              <Trigger Property='IsChecked' Value='True'>
                <Setter TargetName='ChkBorder' Property='Background' Value='#EB5328'/>
                <Setter TargetName='ChkBorder' Property='BorderBrush' Value='#FF7A45'/>
                <Setter TargetName='ChkMark' Property='Visibility' Value='Visible'/>
              </Trigger>
              <Trigger Property='IsMouseOver' Value='True'>
                <Setter TargetName='ChkBorder' Property='BorderBrush' Value='#FF8A5B'/>
              </Trigger>
            </ControlTemplate.Triggers>
          </ControlTemplate>
        </CheckBox.Template>
      </CheckBox>

      <!-- PROGRAMA ÖZEL YÜKSEK ÇÖZÜNÜRLÜKLÜ 3B LOGO -->
      <Border Grid.Column='1' Width='46' Height='46' CornerRadius='11' Background='#0D1017' BorderBrush='#262C3D' BorderThickness='1' HorizontalAlignment='Left' VerticalAlignment='Center'>
        <Image Source='{Binding IconSource}' Width='42' Height='42' RenderOptions.BitmapScalingMode='HighQuality'/>
      </Border>

      <!-- BULUTTAN GELEN İSİM & AÇIKLAMA -->
      <StackPanel Grid.Column='2' VerticalAlignment='Center' Margin='4,0,14,0'>
        <StackPanel Orientation='Horizontal' VerticalAlignment='Center'>
          <Border Background='#202534' CornerRadius='5' Padding='6,2' Margin='0,0,8,0' VerticalAlignment='Center'>
            <TextBlock Text='{Binding Code}' FontSize='11' FontWeight='Bold' Foreground='#FF8A5B' FontFamily='Consolas'/>
          </Border>
          <TextBlock Text='{Binding Name}' FontSize='14.5' FontWeight='Bold' Foreground='#F8FAFC' VerticalAlignment='Center'/>
          <Border Background='#1A1F2E' CornerRadius='5' Padding='7,2' Margin='10,0,0,0' VerticalAlignment='Center'>
            <TextBlock Text='{Binding CategoryLabel}' FontSize='10.5' FontWeight='SemiBold' Foreground='#94A3B8'/>
          </Border>
        </StackPanel>
        <TextBlock Text='{Binding Description}' FontSize='12' Foreground='#9CA3AF' Margin='0,4,0,0' TextTrimming='CharacterEllipsis'/>
      </StackPanel>

      <!-- PAKET BOYUTU & KURULUM DURUMU ROZETİ -->
      <StackPanel Grid.Column='3' Orientation='Horizontal' VerticalAlignment='Center'>
        <TextBlock Text='{Binding SizeFormatted}' FontSize='12' FontWeight='SemiBold' Foreground='#A1A1AA' VerticalAlignment='Center' Margin='0,0,12,0'/>
        <Border Background='{Binding StatusBg}' CornerRadius='7' Padding='10,5' MinWidth='118'>
          <TextBlock Text='{Binding StatusText}' Foreground='{Binding StatusFg}' FontSize='11.5' FontWeight='Bold' HorizontalAlignment='Center'/>
        </Border>
      </StackPanel>
    </Grid>
  </Border>
</DataTemplate>";

            // A XAML error in the template throws here, during BuildUserInterface.
            return (DataTemplate)XamlReader.Parse(rowXaml);
        }

        /// <summary>
        /// Toggles between the maximised and normal states. It is shared by the maximise button and
        /// a double-click on the header.
        /// </summary>
        private void ToggleMaximize()
        {
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        }

        /// <summary>
        /// Runs once the window is shown. It hooks row clicks, loads the catalog, and in the
        /// screenshot mode driven by InstallerApp, runs a scripted pass and then exits the
        /// application.
        /// </summary>
        private async void OnWindowLoaded(object sender, RoutedEventArgs e)
        {
            // With handledEventsToo set to true, the handler also sees MouseLeftButtonUp events
            // that the CheckBox has already marked handled. OnItemRowClicked needs those events to
            // tell a checkbox click from a click elsewhere on the card.
            _programItemsControl.AddHandler(UIElement.MouseLeftButtonUpEvent, new MouseButtonEventHandler(OnItemRowClicked), true);

            // Passes false to mark the load as automatic rather than a user refresh.
            await RefreshCatalogFromCloudAsync(false);

            // Waits 1.8 s so that icons and layout can settle. If a live-download path is also
            // set, it selects programs 1 and 4 and starts a real install. It then polls up to 40
            // times at 120 ms intervals, 4.8 s at most, until the active fill is wider than 35 px.
            // It captures the window at that point, waits for the install to finish, captures the
            // final state, and shuts down with exit code 0.
            if (InstallerApp.SelfTestPreviewScreenshotPath != null)
            {
                await Task.Delay(1800);
                if (InstallerApp.SelfTestLiveDownloadShotPath != null)
                {
                    SelectByPredicate(p => p.Id == 1 || p.Id == 4);
                    // The install task is not awaited yet, so the polling loop below can capture
                    // the window while the download is still running.
                    Task task = StartSequentialInstallationAsync();
                    for (int i = 0; i < 40; i++)
                    {
                        await Task.Delay(120);
                        if (_activeProgressFill.Width > 35) break;
                    }
                    SaveWindowScreenshot(InstallerApp.SelfTestLiveDownloadShotPath);
                    await task;
                }
                SaveWindowScreenshot(InstallerApp.SelfTestPreviewScreenshotPath);
                Application.Current.Shutdown(0);
            }
        }

        /// <summary>
        /// Renders the window at 96 DPI into a bitmap sized from ActualWidth and ActualHeight, then
        /// writes it as a PNG to path, overwriting any existing file. The transparent outer margin
        /// is included. Any rendering or file error is ignored.
        /// </summary>
        private void SaveWindowScreenshot(string path)
        {
            try
            {
                var renderBitmap = new RenderTargetBitmap((int)ActualWidth, (int)ActualHeight, 96, 96, PixelFormats.Pbgra32);
                renderBitmap.Render(this);
                PngBitmapEncoder encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(renderBitmap));
                using (FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write))
                {
                    encoder.Save(fs);
                }
            }
            catch { }
        }

        /// <summary>
        /// Toggles a row's selection when the click lands anywhere on its card. It walks up the
        /// visual tree from the clicked element until it finds a CheckBox or a ContentPresenter.
        /// For example, clicking the name text climbs through TextBlock, StackPanel, Grid and
        /// Border to the item container's ContentPresenter, whose Content is the ProgramItem.
        /// </summary>
        private void OnItemRowClicked(object sender, MouseButtonEventArgs e)
        {
            // Selection is frozen during an install, because the queue was already taken from the
            // selection when the run started.
            if (_isInstalling) return;
            DependencyObject d = e.OriginalSource as DependencyObject;
            while (d != null && !(d is CheckBox) && !(d is ContentPresenter)) d = VisualTreeHelper.GetParent(d);
            // A click on the checkbox has already flipped IsSelected through the TwoWay binding,
            // so toggling it here would undo that. Instead, only a summary refresh is queued at
            // Background priority, to run after the current input processing finishes.
            if (d is CheckBox) { Dispatcher.BeginInvoke(new Action(UpdateSelectionSummary), DispatcherPriority.Background); }
            else if (d is ContentPresenter cp && cp.Content is ProgramItem item)
            {
                item.IsSelected = !item.IsSelected;
                // Raising the change for RowBorderBrush makes the card border re-read its brush
                // after the selection flip.
                item.OnProp(nameof(item.RowBorderBrush));
                UpdateSelectionSummary();
            }
        }

        /// <summary>
        /// Loads the manifest from the cloud URL, or from the embedded copy if that fails. It then
        /// rebuilds the program list, renames installed desktop launchers, refreshes badges, the
        /// filter and the summary, and starts loading icons. The manualRefresh parameter is not
        /// read in this method.
        /// </summary>
        private async Task RefreshCatalogFromCloudAsync(bool manualRefresh)
        {
            // Refreshing during an install would replace _allPrograms while the queue still holds
            // the old objects, so the request is ignored.
            if (_isInstalling) return;
            _cloudBadgeText.Text = "Bulut Kataloğu Senkronize Ediliyor...";
            _cloudBadgeDot.Fill = InstallerApp.BrushFromHex("#FBBF24");

            string? manifestJson = null;
            bool fromLiveCloud = false;
            // Both the network request and the resource read run on a thread-pool thread. The
            // captured locals manifestJson and fromLiveCloud are read back on the UI thread after
            // the await.
            await Task.Run(delegate ()
            {
                try
                {
                    // The tick count in the query string makes every URL unique, which prevents a
                    // cached copy from being served. The request times out after 9 s.
                    var request = (HttpWebRequest)WebRequest.Create(InstallerApp.CLOUD_MANIFEST_URL + "?t=" + DateTime.UtcNow.Ticks);
                    request.Timeout = 9000;
                    request.UserAgent = "MivaRel/2026.4";
                    using (var resp = request.GetResponse())
                    using (var reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    {
                        string txt = reader.ReadToEnd();
                        // A response is accepted only if it is non-empty and contains the literal
                        // key "programs". Any other body, like a request failure, falls through to
                        // the embedded copy.
                        if (!string.IsNullOrEmpty(txt) && txt.Contains("\"programs\""))
                        {
                            manifestJson = txt;
                            fromLiveCloud = true;
                        }
                    }
                }
                catch { }

                if (string.IsNullOrEmpty(manifestJson))
                {
                    try
                    {
                        // The resource name must match the assembly's manifest resource name
                        // exactly, or the call returns null and no manifest is loaded.
                        using (Stream? embStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("EmbeddedFallbackManifest.json"))
                        {
                            if (embStream != null)
                            {
                                using (var reader = new StreamReader(embStream, Encoding.UTF8))
                                {
                                    manifestJson = reader.ReadToEnd();
                                }
                            }
                        }
                    }
                    catch { }
                }
            });

            // With no manifest from either source, the badge turns red and the current list,
            // selection and view stay as they were.
            if (!string.IsNullOrEmpty(manifestJson))
            {
                // Parsing runs on the UI thread and replaces _allPrograms before the badge and
                // filter code below reads it.
                ParseManifestIntoItems(manifestJson!);
                // Renaming desktop launchers involves file work, so it runs on the thread pool. It
                // receives the list that was just parsed.
                await Task.Run(delegate ()
                {
                    SyncInstalledDesktopNamesWithCloud();
                });
                // The installed state is rechecked after every load, so a row left as done or
                // error by an earlier run falls back to installed or ready.
                RefreshInstalledBadges();
                // The badge text separates a live cloud load from the embedded fallback and shows
                // the program count in both cases.
                _cloudBadgeText.Text = fromLiveCloud ? "Bulut Aktif (" + _allPrograms.Count + " Program)" : "Katalog Hazır (" + _allPrograms.Count + " Program)";
                _cloudBadgeDot.Fill = InstallerApp.BrushFromHex("#34D399");
                if (_catButtons.ContainsKey("all")) _catButtons["all"].Content = "Tüm Programlar (" + _allPrograms.Count + ")";
                ApplyFilter();
                UpdateSelectionSummary();
                // Icon loading is deliberately not awaited. Rows show without icons, and each icon
                // appears once IconSource is set.
                _ = LoadProgramIconsAsync();
            }
            else
            {
                _cloudBadgeText.Text = "Bulut Bağlantısı Bekleniyor";
                _cloudBadgeDot.Fill = InstallerApp.BrushFromHex("#F87171");
            }
        }

        /// <summary>
        /// Turns the manifest JSON into SharedRuntimeItem and ProgramItem objects.
        /// JavaScriptSerializer.DeserializeObject yields Dictionary&lt;string, object&gt; for JSON
        /// objects and object[] for arrays, and numbers come back as numeric boxes, hence the
        /// Convert calls. MaxJsonLength is set to 33554432 characters, which is 32 × 1024 × 1024.
        /// </summary>
        private void ParseManifestIntoItems(string json)
        {
            var ser = new JavaScriptSerializer { MaxJsonLength = 33554432 };
            var root = ser.DeserializeObject(json) as Dictionary<string, object>;
            // A manifest whose top level is not a JSON object leaves the shared runtime and
            // program lists unchanged.
            if (root == null) return;

            // Records the current selection by id so a refresh keeps the user's ticks. If the old
            // list holds duplicate ids, the last one wins.
            var prevSel = new Dictionary<int, bool>();
            foreach (var p in _allPrograms) prevSel[p.Id] = p.IsSelected;

            // The shared runtime list is cleared even when the new manifest has no shared_runtime
            // array, so old entries never carry over.
            _sharedRuntime.Clear();
            if (root.ContainsKey("shared_runtime") && root["shared_runtime"] is object[] srArr)
            {
                foreach (object s in srArr)
                {
                    if (s is Dictionary<string, object> sdict)
                    {
                        _sharedRuntime.Add(new SharedRuntimeItem
                        {
                            RelPath = sdict.ContainsKey("rel_path") ? Convert.ToString(sdict["rel_path"]) ?? "" : "",
                            Url = sdict.ContainsKey("url") ? Convert.ToString(sdict["url"]) ?? "" : "",
                            SizeBytes = sdict.ContainsKey("size_bytes") ? Convert.ToInt64(sdict["size_bytes"]) : 0,
                            Sha256 = sdict.ContainsKey("sha256") ? Convert.ToString(sdict["sha256"]) ?? "" : ""
                        });
                    }
                }
            }

            // New items are built into a temporary list and assigned at the end. If a conversion
            // throws part way, for example on a non-numeric id string, _allPrograms keeps its
            // previous contents.
            var tmpList = new List<ProgramItem>();
            if (root.ContainsKey("programs") && root["programs"] is object[] progsArr)
            {
                foreach (object p in progsArr)
                {
                    if (p is Dictionary<string, object> pd)
                    {
                        // A missing id becomes 0, and that 0 also feeds the default values below.
                        int id = pd.ContainsKey("id") ? Convert.ToInt32(pd["id"]) : 0;
                        // Every missing key gets a default. For id 7, the code becomes "#07" and
                        // the name becomes "Stüdyo #7". Featured defaults to ids up to 21, the
                        // category defaults to "bina", and the status starts as ready. Selection
                        // is kept for ids seen before; new ids are ticked only if they are 1, 2, 3
                        // or 21.
                        var item = new ProgramItem
                        {
                            Id = id,
                            Code = pd.ContainsKey("code") ? Convert.ToString(pd["code"]) ?? ("#" + id.ToString("00")) : ("#" + id.ToString("00")),
                            Name = pd.ContainsKey("name") ? Convert.ToString(pd["name"]) ?? ("Stüdyo #" + id) : ("Stüdyo #" + id),
                            Category = pd.ContainsKey("category") ? Convert.ToString(pd["category"]) ?? "bina" : "bina",
                            CategoryLabel = pd.ContainsKey("category_label") ? Convert.ToString(pd["category_label"]) ?? "Mühendislik" : "Mühendislik",
                            Featured = pd.ContainsKey("featured") ? Convert.ToBoolean(pd["featured"]) : (id <= 21),
                            Description = pd.ContainsKey("description") ? Convert.ToString(pd["description"]) ?? "" : "",
                            Version = pd.ContainsKey("version") ? Convert.ToString(pd["version"]) ?? "2026.4" : "2026.4",
                            PackageUrl = pd.ContainsKey("package_url") ? Convert.ToString(pd["package_url"]) ?? "" : "",
                            SizeBytes = pd.ContainsKey("size_bytes") ? Convert.ToInt64(pd["size_bytes"]) : 0,
                            Sha256 = pd.ContainsKey("sha256") ? Convert.ToString(pd["sha256"]) ?? "" : "",
                            IconPngUrl = pd.ContainsKey("icon_png_url") ? Convert.ToString(pd["icon_png_url"]) ?? "" : "",
                            IconIcoUrl = pd.ContainsKey("icon_ico_url") ? Convert.ToString(pd["icon_ico_url"]) ?? "" : "",
                            StatusKind = "ready",
                            StatusText = "Bulutta Hazır",
                            IsSelected = prevSel.ContainsKey(id) ? prevSel[id] : (id == 1 || id == 2 || id == 3 || id == 21)
                        };
                        // The subscription keeps the footer summary in step when the row checkbox
                        // changes IsSelected. Items from a previous parse keep their handlers, but
                        // they are no longer in any list.
                        item.PropertyChanged += (s, ev) => { if (ev.PropertyName == nameof(ProgramItem.IsSelected)) UpdateSelectionSummary(); };
                        tmpList.Add(item);
                    }
                }
            }
            // Assigning the new list at the end means ApplyFilter and UpdateSelectionSummary see
            // only the new items once they run.
            _allPrograms = tmpList;
        }

        /// <summary>
        /// Loads the installed map once and sets each program's badge to installed or ready from
        /// it, overwriting any status left by an earlier run.
        /// </summary>
        private void RefreshInstalledBadges()
        {
            var map = DesktopLauncherBuilder.LoadInstalledMap();
            foreach (ProgramItem p in _allPrograms)
            {
                if (DesktopLauncherBuilder.IsStudioInstalledOnDesktop(p.Id, map))
                {
                    p.StatusKind = "installed"; p.StatusText = "Masaüstünde Kurulu ✓";
                }
                else { p.StatusKind = "ready"; p.StatusText = "Bulutta Hazır"; }
            }
        }

        /// <summary>
        /// Loads row icons one program at a time. Each icon comes from
        /// BaseRootDir/IconCache/studio_{id}.png if that file exists and is larger than 500 bytes;
        /// otherwise it is downloaded from IconPngUrl with an 8 s timeout and cached. The foreach
        /// reads the list reference once, so a later refresh does not change the list this loop is
        /// walking.
        /// </summary>
        private async Task LoadProgramIconsAsync()
        {
            string iconCacheDir = IOPath.Combine(DesktopLauncherBuilder.BaseRootDir, "IconCache");
            Directory.CreateDirectory(iconCacheDir);
            foreach (ProgramItem p in _allPrograms)
            {
                ProgramItem captured = p;
                string cachedPng = IOPath.Combine(iconCacheDir, "studio_" + captured.Id + ".png");
                byte[]? bytes = null;

                await Task.Run(delegate ()
                {
                    try
                    {
                        // Cached files of 500 bytes or fewer are treated as invalid and downloaded
                        // again.
                        if (File.Exists(cachedPng) && new FileInfo(cachedPng).Length > 500)
                        {
                            bytes = File.ReadAllBytes(cachedPng);
                        }
                        else if (!string.IsNullOrEmpty(captured.IconPngUrl))
                        {
                            var ireq = (HttpWebRequest)WebRequest.Create(captured.IconPngUrl);
                            ireq.Timeout = 8000;
                            using (var resp = ireq.GetResponse())
                            using (var ms = new MemoryStream())
                            {
                                resp.GetResponseStream().CopyTo(ms);
                                bytes = ms.ToArray();
                                // Only bodies larger than 500 bytes are written to the cache, so a
                                // short response such as an error body is not kept.
                                if (bytes.Length > 500) File.WriteAllBytes(cachedPng, bytes);
                            }
                        }
                    }
                    catch { }
                });

                // Decoding happens on the UI thread after the await. Any decode failure leaves the
                // row without an icon.
                if (bytes != null && bytes.Length > 500)
                {
                    try
                    {
                        var wb = new BitmapImage();
                        using (var iconStream = new MemoryStream(bytes))
                        {
                            wb.BeginInit();
                            // OnLoad decodes during EndInit, which the using block requires
                            // because it disposes the MemoryStream right after. DecodePixelWidth
                            // 96 decodes to a width of 96 with the aspect ratio kept, which is
                            // more than double the 42-pixel slot.
                            wb.CacheOption = BitmapCacheOption.OnLoad;
                            wb.DecodePixelWidth = 96;
                            wb.StreamSource = iconStream;
                            wb.EndInit();
                            wb.Freeze();
                        }
                        // Setting IconSource is what makes the bound Image in the row template
                        // show the icon.
                        captured.IconSource = wb;
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Rebuilds the visible list from _allPrograms using the category and the search text
        /// together. With category "makine" and the query " Beton ", a program is shown if its
        /// Category is "makine" and "beton" occurs in its lowercased name, description, category
        /// label or code. An empty query matches every program. The parser gives every text field a
        /// non-null value, so the ToLowerInvariant calls are safe from nulls.
        /// </summary>
        private void ApplyFilter()
        {
            string q = (_searchQuery ?? "").Trim().ToLowerInvariant();
            var filtered = new List<ProgramItem>();
            foreach (ProgramItem p in _allPrograms)
            {
                bool catOk = _activeCategory == "all" || (_activeCategory == "featured" && p.Featured) || p.Category == _activeCategory;
                bool txtOk = string.IsNullOrEmpty(q) || p.Name.ToLowerInvariant().Contains(q) || p.Description.ToLowerInvariant().Contains(q) || p.CategoryLabel.ToLowerInvariant().Contains(q) || p.Code.ToLowerInvariant().Contains(q);
                if (catOk && txtOk) filtered.Add(p);
            }
            // A new list is assigned each time rather than changing the old one, which makes the
            // ItemsControl regenerate its rows.
            _programItemsControl.ItemsSource = filtered;
        }

        /// <summary>
        /// Sets IsSelected on every program, including rows hidden by the current filter. The
        /// featured, all and clear buttons use it with different predicates.
        /// </summary>
        private void SelectByPredicate(Func<ProgramItem, bool> pred)
        {
            if (_isInstalling) return;
            foreach (ProgramItem p in _allPrograms)
            {
                p.IsSelected = pred(p);
                // The border brush change is raised by hand because RowBorderBrush depends on
                // IsSelected.
                p.OnProp(nameof(p.RowBorderBrush));
            }
            UpdateSelectionSummary();
        }

        /// <summary>
        /// Counts the selected programs and sums their SizeBytes across all programs, not just the
        /// visible ones. For example, selected sizes of 10 MB, 20 MB and 0 add up to 30 MB. The
        /// install run counts a zero size as 64 KiB, but this summary counts it as 0.
        /// </summary>
        private void UpdateSelectionSummary()
        {
            int c = 0; long totalB = 0;
            foreach (ProgramItem p in _allPrograms)
            {
                if (p.IsSelected) { c++; totalB += p.SizeBytes; }
            }

            if (c == 0)
            {
                _selectionSummaryTitle.Text = "Kurulacak program seçilmedi";
                _selectionSummarySub.Text = "Listeden indirmek istediğiniz mühendislik programlarını işaretleyin.";
                // With nothing selected, the start button is disabled and dimmed. Its label is not
                // reset here.
                _installActionBtn.IsEnabled = false;
                _installActionBtn.Opacity = 0.45;
            }
            else
            {
                _selectionSummaryTitle.Text = "Seçilen: " + c + " Program  •  Toplam İndirme Boyutu: " + InstallerApp.FormatBytes(totalB);
                _selectionSummarySub.Text = "Sırayla buluttan indirilecek ve kısayol ibaresi olmadan özel logolarıyla Masaüstüne kurulacaktır.";
                _installActionBtn.IsEnabled = true;
                _installActionBtn.Opacity = 1.0;
                _installActionBtn.Content = "Seçilen " + c + " Programı Kur  →";
            }
        }

        /// <summary>
        /// Takes a snapshot of the selected programs as the queue, in list order. It downloads the
        /// shared runtime, then downloads each package and builds its desktop launcher one program
        /// at a time, while driving the two progress bars and the speed and ETA readouts. A failure
        /// on one program marks that row as an error and moves on to the next.
        /// </summary>
        private async Task StartSequentialInstallationAsync()
        {
            if (_isInstalling) return;
            var queue = new List<ProgramItem>();
            foreach (ProgramItem p in _allPrograms) { if (p.IsSelected) queue.Add(p); }
            // With nothing selected, the method returns before any flag or footer changes.
            if (queue.Count == 0) return;

            // Clearing the cancel flag here means an earlier stop or close request cannot abort
            // the new run.
            _isInstalling = true; _cancelRequested = false;
            _cancelInstallBtn.IsEnabled = true; _cancelInstallBtn.Content = "Durdur";

            _idleFooterGrid.Visibility = Visibility.Collapsed;
            _activeProgressGrid.Visibility = Visibility.Visible;

            long grandTotalBytes = 0;
            for (int i = 0; i < queue.Count; i++)
            {
                queue[i].StatusKind = "queued"; queue[i].StatusText = "Sırada (#" + (i + 1) + ")";
                // Each item counts as at least 65536 bytes, so entries without a size still move
                // the overall bar and the total is never zero. For example, sizes of 0 and
                // 1,000,000 give a grand total of 1,065,536.
                grandTotalBytes += Math.Max(queue[i].SizeBytes, 65536);
            }

            long completedQueueBytes = 0; double smoothedSpeedBps = 0;
            _activeStageTitle.Text = "Kuyruk Hazırlanıyor (" + queue.Count + " Program)";
            _activeStageStep.Text = "  —  Ortak mühendislik motoru kontrol ediliyor...";

            // The shared files and the sync agent are prepared before any program. Cancelling at
            // this stage skips the remaining shared files, and the loop below then exits before
            // its first item.
            await EnsureSharedRuntimeDownloadedAsync();
            await Task.Run(delegate ()
            {
                DesktopLauncherBuilder.EnsureCloudNameSyncAgentCompiled();
            });

            int finalInstalledCount = 0;

            // Cancellation is checked before each item starts, so items still queued keep their
            // queued status after a stop.
            for (int qIdx = 0; qIdx < queue.Count; qIdx++)
            {
                if (_cancelRequested) break;
                ProgramItem current = queue[qIdx];
                current.IsCurrentlyInstalling = true; current.StatusKind = "active"; current.StatusText = "İndiriliyor %0";
                if (current.IconSource != null) _activeStageIcon.Source = current.IconSource;

                _activeStageTitle.Text = "Sıra " + (qIdx + 1) + " / " + queue.Count + "  •  " + current.Name;
                _activeStageStep.Text = "  —  Bulut sunucusuna bağlanılıyor...";
                // The item bar is reset to zero, and the overall bar shows only the bytes credited
                // to items that have completed.
                SetBars(0.0, grandTotalBytes == 0 ? 0.0 : ((double)completedQueueBytes / grandTotalBytes));

                try
                {
                    // Each program installs into BaseRootDir/Studios/Studio_{id}, and its package
                    // is saved there as index.html.
                    string studioDir = IOPath.Combine(DesktopLauncherBuilder.BaseRootDir, "Studios", "Studio_" + current.Id);
                    Directory.CreateDirectory(studioDir);
                    string hubIndexFile = IOPath.Combine(studioDir, "index.html");
                    string icoPath = IOPath.Combine(studioDir, "app.ico");
                    string pngPath = IOPath.Combine(studioDir, "app.png");
                    string metaPath = IOPath.Combine(studioDir, "studio_meta.json");

                    _activeStageStep.Text = "  —  Özel yüksek çözünürlüklü logo alınıyor...";
                    // Each icon file is fetched only if it is missing or no larger than 256 bytes,
                    // and download errors are swallowed. A missing icon does not stop the install.
                    await DownloadSmallAssetIfNeededAsync(current.IconIcoUrl, icoPath);
                    await DownloadSmallAssetIfNeededAsync(current.IconPngUrl, pngPath);

                    // If the background icon loader has not set IconSource yet, the PNG that was
                    // just downloaded is used for both the row and the footer.
                    if (current.IconSource == null && File.Exists(pngPath))
                    {
                        try
                        {
                            var wb = new BitmapImage();
                            using (var fs = new FileStream(pngPath, FileMode.Open, FileAccess.Read))
                            {
                                wb.BeginInit();
                                wb.CacheOption = BitmapCacheOption.OnLoad;
                                wb.StreamSource = fs;
                                wb.EndInit();
                                wb.Freeze();
                            }
                            current.IconSource = wb;
                            _activeStageIcon.Source = wb;
                        }
                        catch { }
                    }

                    _activeStageStep.Text = "  —  Buluttan uygulama paketi indiriliyor...";
                    // The 64 KiB floor also serves as the expected length when the server sends no
                    // Content-Length, and it is this item's share of the overall bar.
                    long fileTotal = Math.Max(current.SizeBytes, 65536);
                    var workTimer = Stopwatch.StartNew();
                    // These values mark the last speed sample. The speed is computed from the
                    // bytes read since that sample divided by the time elapsed.
                    long spdTickMs = 0; long spdTickBytes = 0;

                    // The callback runs on the download's thread-pool thread. Dispatcher.Invoke is
                    // synchronous, so the download pauses until the UI has applied each update.
                    await DownloadFileWithLiveProgressAsync(current.PackageUrl, hubIndexFile, fileTotal, delegate (long readSoFar, long totalLen)
                    {
                        // The download fills only the first 88% of the item bar, and the last
                        // steps are left for installation. For example, 5 MB read of 10 MB gives
                        // 0.5 × 0.88 = 0.44, shown as 44.
                        double itemFrac = Math.Min(0.88, ((double)readSoFar / Math.Max(1, totalLen)) * 0.88);
                        // The overall bar is capped at 99% while any item is still downloading.
                        double overallFrac = Math.Min(0.99, ((double)(completedQueueBytes + readSoFar)) / Math.Max(1, grandTotalBytes));
                        int pctInt = (int)Math.Round(itemFrac * 100);
                        long curMs = workTimer.ElapsedMilliseconds;
                        // The UI is updated at most about every 90 ms, and always on the chunk
                        // that reaches the expected total.
                        if (curMs - spdTickMs >= 90 || readSoFar >= totalLen)
                        {
                            // A floor of 50 ms on the interval keeps a quick sample from producing
                            // a huge spike in speed.
                            double dtSec = Math.Max(0.05, (curMs - spdTickMs) / 1000.0);
                            double instantBps = (readSoFar - spdTickBytes) / dtSec;
                            // The speed is an exponential moving average. The first positive
                            // sample is taken as is; after that, the new value is 72% old plus 28%
                            // new. For example, an old 2,000,000 B/s and a new 1,000,000 B/s give
                            // 1,720,000 B/s.
                            if (instantBps > 0) smoothedSpeedBps = (smoothedSpeedBps <= 1.0) ? instantBps : (smoothedSpeedBps * 0.72 + instantBps * 0.28);
                            spdTickMs = curMs; spdTickBytes = readSoFar;

                            // The remaining bytes are this item's unread bytes plus every later
                            // queue item at its 64 KiB-floored size. The ETA covers the whole
                            // queue, not just this item.
                            long remCur = Math.Max(0, totalLen - readSoFar);
                            long futureRem = 0;
                            for (int futIdx = qIdx + 1; futIdx < queue.Count; futIdx++)
                            {
                                futureRem += Math.Max(queue[futIdx].SizeBytes, 65536);
                            }
                            long totalRemainingBytes = remCur + futureRem;

                            Dispatcher.Invoke(new Action(() =>
                            {
                                current.StatusText = "İndiriliyor %" + pctInt;
                                SetBars(itemFrac, overallFrac);
                                _telemetryBytesText.Text = "İndirilen: " + InstallerApp.FormatBytes(readSoFar) + " / " + InstallerApp.FormatBytes(totalLen);
                                // The displayed speed never shows below 64 KiB/s, but the ETA is
                                // computed from the unfloored smoothed value.
                                _telemetrySpeedText.Text = "Hız: " + InstallerApp.FormatBytes((long)Math.Max(smoothedSpeedBps, 65536.0)) + "/sn";
                                _telemetryEtaText.Text = FormatEtaDisplay(totalRemainingBytes, smoothedSpeedBps);
                            }));
                        }
                    });

                    // When a stop request arrives during the package download, the row is marked
                    // cancelled and the queue loop ends. DownloadFileWithLiveProgressAsync has
                    // already deleted the partial file by then.
                    if (_cancelRequested) { current.IsCurrentlyInstalling = false; current.StatusKind = "ready"; current.StatusText = "İptal Edildi"; break; }
                    // Downloads that finish in under 420 ms get a 320 ms pause, so the download
                    // stage stays visible on screen.
                    if (workTimer.ElapsedMilliseconds < 420) await Task.Delay(320);

                    _activeStageStep.Text = "  —  Özel logolu Masaüstü uygulaması kuruluyor...";
                    current.StatusText = "Kuruluyor %94";
                    SetBars(0.94, Math.Min(0.99, ((double)(completedQueueBytes + fileTotal) / Math.Max(1, grandTotalBytes))));

                    // The metadata file is written before the launcher is built, and the build
                    // runs on the thread pool.
                    DesktopLauncherBuilder.WriteStudioMetaJson(metaPath, current.Id, current.Name, current.PackageUrl);
                    await Task.Run(delegate () { return DesktopLauncherBuilder.BuildNativeDesktopAppExe(current, studioDir, icoPath); });

                    // The item is credited with fileTotal rather than the bytes actually read,
                    // which matches how grandTotalBytes was summed.
                    completedQueueBytes += fileTotal;
                    finalInstalledCount++;
                    current.IsCurrentlyInstalling = false; current.StatusKind = "done"; current.StatusText = "Masaüstüne Kuruldu ✓";
                    SetBars(1.0, (double)completedQueueBytes / Math.Max(1, grandTotalBytes));
                    await Task.Delay(180);
                }
                catch { current.IsCurrentlyInstalling = false; current.StatusKind = "error"; current.StatusText = "Bağlantı Hatası"; }
            }

            // Clearing the flag before the footer swap unlocks selection and refresh again.
            _isInstalling = false;
            _activeProgressGrid.Visibility = Visibility.Collapsed;
            _idleFooterGrid.Visibility = Visibility.Visible;

            // The success text appears only if at least one item installed and no stop was
            // requested. Items that finished are unticked, and the message is queued at
            // ApplicationIdle priority, so it replaces the summary text written after those
            // untickings. The start button's enabled state stays as that summary left it.
            if (finalInstalledCount > 0 && !_cancelRequested)
            {
                foreach (ProgramItem p in queue) { if (p.StatusKind == "done") { p.IsSelected = false; p.OnProp(nameof(p.RowBorderBrush)); } }
                await Dispatcher.InvokeAsync(delegate ()
                {
                    _selectionSummaryTitle.Text = "✓ " + finalInstalledCount + " program özel logolarıyla Masaüstünüze başarıyla kuruldu!";
                    _selectionSummarySub.Text = "Masaüstünüzdeki simgelere çift tıklayarak programları doğrudan tam ekran çalıştırabilirsiniz.";
                    _installActionBtn.Content = "Kurulum Tamamlandı ✓";
                }, DispatcherPriority.ApplicationIdle);
            }
            else { UpdateSelectionSummary(); }
        }

        /// <summary>
        /// Clamps both fractions to the range 0 to 1, sizes the fills from the track widths and
        /// writes the two percentage labels. For example, a 400 px track at 0.44 gives a 176 px
        /// fill and the label %44. It touches controls, so it must run on the UI thread.
        /// </summary>
        private void SetBars(double itemFrac, double overallFrac)
        {
            itemFrac = Math.Max(0, Math.Min(1.0, itemFrac));
            overallFrac = Math.Max(0, Math.Min(1.0, overallFrac));
            double itemW = Math.Max(0, _activeProgressTrack.ActualWidth * itemFrac);
            double overW = Math.Max(0, _overallProgressTrack.ActualWidth * overallFrac);
            _activeProgressFill.Width = itemW; _overallProgressFill.Width = overW;
            _activeStagePercent.Text = "%" + (int)Math.Round(itemFrac * 100);
            _overallQueueLabel.Text = "Toplam Kuyruk: %" + (int)Math.Round(overallFrac * 100);
        }

        /// <summary>
        /// Turns the remaining bytes and the speed into a time-left string and a local clock time
        /// for the finish. For example, 30,000,000 bytes at 1,000,000 B/s gives ceil(30) + 0.6 =
        /// 30.6, which rounds to 31, shown as "~31 sn". 150,000,000 bytes gives 151 s, shown as "~2
        /// dk 31 sn".
        /// </summary>
        private static string FormatEtaDisplay(long remainingBytes, double speedBps)
        {
            if (remainingBytes <= 0) return "Kalan Süre: Tamamlanıyor...";
            // Speeds of 1024 B/s or less are treated as not yet measured, which also covers the 0
            // before the first sample.
            if (speedBps <= 1024) return "Kalan Süre: Hesaplanıyor...";
            double rawSec = Math.Ceiling(remainingBytes / speedBps) + 0.6;
            int s = Math.Max(1, (int)Math.Round(rawSec));
            DateTime finTime = DateTime.Now.AddSeconds(s);
            string txtTime = s < 60 ? ("~" + s + " sn") : ("~" + (s / 60) + " dk " + (s % 60) + " sn");
            return "Kalan Süre: " + txtTime + "  (Tahmini Bitiş: " + finTime.ToString("HH:mm:ss") + ")";
        }

        /// <summary>
        /// Downloads each shared runtime file into BaseRootDir/Common. Entries without a URL or
        /// path are skipped, as are files that already exist and are larger than 256 bytes. After a
        /// stop request, the loop keeps running but skips every remaining entry.
        /// </summary>
        private async Task EnsureSharedRuntimeDownloadedAsync()
        {
            string sharedRootDir = IOPath.Combine(DesktopLauncherBuilder.BaseRootDir, "Common");
            foreach (SharedRuntimeItem s in _sharedRuntime)
            {
                if (_cancelRequested || string.IsNullOrEmpty(s.Url) || string.IsNullOrEmpty(s.RelPath)) continue;
                // Leading slashes are trimmed and forward slashes mapped to the OS separator. For
                // example, "/lib/core.js" becomes Common\lib\core.js on Windows.
                string dst = IOPath.Combine(sharedRootDir, s.RelPath.TrimStart('/').Replace('/', IOPath.DirectorySeparatorChar));
                if (File.Exists(dst) && new FileInfo(dst).Length > 256) continue;
                await DownloadSmallAssetIfNeededAsync(s.Url, dst);
            }
        }

        /// <summary>
        /// Downloads a small file in one go on the thread pool, unless it already exists and is
        /// larger than 256 bytes. All errors are swallowed, so a failure leaves the target as it
        /// was.
        /// </summary>
        private async Task DownloadSmallAssetIfNeededAsync(string url, string targetPath)
        {
            if (string.IsNullOrEmpty(url)) return;
            await Task.Run(delegate ()
            {
                try
                {
                    if (File.Exists(targetPath) && new FileInfo(targetPath).Length > 256) return;
                    Directory.CreateDirectory(IOPath.GetDirectoryName(targetPath));
                    var req = (HttpWebRequest)WebRequest.Create(url);
                    req.Timeout = 15000; req.UserAgent = "MivaRel/2026.4";
                    using (var resp = req.GetResponse())
                    using (Stream respStream = resp.GetResponseStream())
                    using (FileStream fs = new FileStream(targetPath + ".tmp", FileMode.Create, FileAccess.Write))
                    {
                        // The body goes to a .tmp file first and is renamed only after a complete
                        // copy, so the target path never holds a half-written file.
                        respStream.CopyTo(fs);
                    }
                    if (File.Exists(targetPath)) File.Delete(targetPath);
                    File.Move(targetPath + ".tmp", targetPath);
                }
                catch { }
            });
        }

        /// <summary>
        /// Streams url to destPath on the thread pool in 16 KiB reads and reports the bytes read
        /// and the expected total after each chunk. Unlike the small-asset helper, it lets
        /// exceptions propagate through the Task, so the caller's try/catch marks the item as an
        /// error.
        /// </summary>
        private Task<long> DownloadFileWithLiveProgressAsync(string url, string destPath, long fallbackTotal, Action<long, long> onProgress)
        {
            return Task.Run(delegate ()
            {
                Directory.CreateDirectory(IOPath.GetDirectoryName(destPath));
                string tempPath = destPath + ".part";
                var req = (HttpWebRequest)WebRequest.Create(url);
                req.Timeout = 30000; req.ReadWriteTimeout = 30000;
                req.UserAgent = "MivaRel/2026.4";
                req.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;

                long totalRead = 0;
                using (var resp = req.GetResponse())
                {
                    // Content-Length is used when the server sends a positive value; otherwise the
                    // caller's floored size is used.
                    long expectedTotal = resp.ContentLength > 0 ? resp.ContentLength : fallbackTotal;
                    using (Stream respStream = resp.GetResponseStream())
                    using (FileStream fs = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, 32768))
                    {
                        byte[] buf = new byte[16384]; int read;
                        while ((read = respStream.Read(buf, 0, buf.Length)) > 0)
                        {
                            // The flag is checked after each read and before the write, so a stop
                            // takes effect within one more chunk.
                            if (_cancelRequested) break;
                            fs.Write(buf, 0, read);
                            totalRead += read;
                            // If more bytes arrive than expected, as when decompressed data
                            // outgrows the header's length, the expected total grows with them.
                            // The reported fraction therefore never goes above 1.
                            if (totalRead > expectedTotal) expectedTotal = totalRead;
                            if (onProgress != null) onProgress(totalRead, expectedTotal);
                        }
                    }
                }

                // The .part file replaces destPath only on a completed, uncancelled download. On
                // cancel it is deleted, and any earlier destPath is left untouched.
                if (!_cancelRequested)
                {
                    if (File.Exists(destPath)) File.Delete(destPath);
                    File.Move(tempPath, destPath);
                }
                else { try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { } }
                // Returns the number of bytes actually read; the install loop does not use this
                // value.
                return totalRead;
            });
        }

        /// <summary>
        /// Passes the current program list to DesktopLauncherBuilder. RefreshCatalogFromCloudAsync
        /// calls it on a thread-pool thread right after parsing.
        /// </summary>
        private void SyncInstalledDesktopNamesWithCloud()
        {
            DesktopLauncherBuilder.SyncInstalledDesktopNamesWithCloud(_allPrograms);
        }

        /// <summary>
        /// Static pass-through to DesktopLauncherBuilder that reads no window state.
        /// </summary>
        private static void EnsureCloudNameSyncAgentCompiled()
        {
            DesktopLauncherBuilder.EnsureCloudNameSyncAgentCompiled();
        }
    }
}
