/*
 * Shows a borderless, topmost song notification that does not take focus, with title, artist and
 * optional album art, anchored to the bottom-right of the work area on the monitor that holds a
 * given window. Colours and corner radius are dynamic resource keys: the constructor seeds
 * defaults, then ApplyTheme overwrites them from a source window, so later ApplyTheme calls
 * restyle the open popup. The song and Spotify buttons close the popup before running their
 * callbacks. Artwork loads after Loaded, and only then does the eight-second auto-dismiss timer
 * start; hovering stops it and leaving restarts it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Heard.Windows;

internal sealed class SongNotificationPopup : Window
{
    private readonly Image _artwork;
    /// <summary>
    /// Each tick closes the popup. It is stopped on hover and in the Closed handler, so it cannot
    /// fire after the window is gone.
    /// </summary>
    private readonly DispatcherTimer _dismissTimer = new() { Interval = TimeSpan.FromSeconds(8) };
    /// <summary>
    /// Set only by the Closed handler. It is checked after the artwork await so that a popup
    /// dismissed during the fetch neither shows art nor starts the timer.
    /// </summary>
    private bool _closed;
    /// <summary>
    /// Stays true until the artwork attempt finishes, whatever its outcome. Until then MouseLeave
    /// must not start the timer, or the popup could dismiss while it is still growing.
    /// </summary>
    private bool _artworkPending = true;

    /// <summary>
    /// prepareArtwork, when given, replaces the default cache download. It yields a local file Uri
    /// or null. monitorWindow is the native handle used to pick the monitor.
    /// </summary>
    internal SongNotificationPopup(string title, string artist, string artworkUrl, Action openSong, Action openSpotify, nint monitorWindow, Window appearanceSource, string? fallbackArtworkUrl = null, Func<Task<Uri?>>? prepareArtwork = null)
    {
        Title = "heard — song detected";
        Icon = appearanceSource.Icon;
        Width = 340;
        SizeToContent = SizeToContent.Height;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = true;
        // Defaults for keys the source window lacks; ApplyTheme overwrites only the keys the
        // source actually contains.
        Resources["ChromeBackground"] = Brushes.White;
        Resources["ChromeCaption"] = Brushes.WhiteSmoke;
        Resources["ChromeBorder"] = Brushes.Gray;
        Resources["ChromeText"] = Brushes.Black;
        Resources["ChromeMuted"] = Brushes.DimGray;
        Resources["ChromeHeading"] = Brushes.Black;
        Resources["ChromeHover"] = Brushes.LightGray;
        Resources["ChromeControlRadius"] = new CornerRadius(0);
        ApplyTheme(appearanceSource);
        // Resource references rather than fixed brushes, so replacing a Resources entry later
        // recolours the live window.
        SetResourceReference(BackgroundProperty, "ChromeBackground");
        SetResourceReference(ForegroundProperty, "ChromeText");

        var panel = new StackPanel { Margin = new Thickness(16) };
        var top = new DockPanel();
        var close = new Button { Content = "×", Width = 28, Height = 28, ToolTip = "Dismiss notification" };
        StyleButton(close);
        close.Click += (_, _) => Close();
        // Reserve its width first so the fixed header badge can never slide
        // behind the close button.
        DockPanel.SetDock(close, Dock.Right);
        top.Children.Add(close);
        var icon = new Image
        {
            Source = appearanceSource.Icon,
            Width = 18,
            Height = 18,
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        DockPanel.SetDock(icon, Dock.Left);
        top.Children.Add(icon);
        top.Children.Add(new TextBlock { Text = "heard · SONG DETECTED", FontSize = 11, VerticalAlignment = VerticalAlignment.Center });
        panel.Children.Add(top);

        // Collapsed until an image actually decodes, so a text-only popup has no blank gap.
        _artwork = new Image
        {
            Name = "NotificationAlbumArt",
            Height = 120,
            Stretch = Stretch.UniformToFill,
            Margin = new Thickness(0, 10, 0, 0),
            Visibility = Visibility.Collapsed
        };
        panel.Children.Add(_artwork);

        var songButton = new Button
        {
            Name = "NotificationOpenSong",
            Margin = new Thickness(0, 12, 0, 0),
            Padding = new Thickness(10),
            HorizontalContentAlignment = HorizontalAlignment.Left
        };
        StyleButton(songButton);
        var songText = new StackPanel();
        var songTitle = new TextBlock { Text = title, FontSize = 17, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
        songTitle.SetResourceReference(TextBlock.ForegroundProperty, "ChromeHeading");
        songText.Children.Add(songTitle);
        var songArtist = new TextBlock { Text = artist, FontSize = 13, TextWrapping = TextWrapping.Wrap };
        songArtist.SetResourceReference(TextBlock.ForegroundProperty, "ChromeMuted");
        songText.Children.Add(songArtist);
        songButton.Content = songText;
        songButton.ToolTip = "Open this song in heard";
        // Closing first means the popup is already gone when openSong runs, even if the callback
        // throws or shows another window.
        songButton.Click += (_, _) =>
        {
            Close();
            openSong();
        };
        panel.Children.Add(songButton);

        var spotify = new Button
        {
            Name = "NotificationSpotify",
            Content = "Open in Spotify",
            ToolTip = "View this song in Spotify",
            Margin = new Thickness(0, 10, 0, 0),
            Padding = new Thickness(12, 8, 12, 8),
            HorizontalContentAlignment = HorizontalAlignment.Center
        };
        StyleButton(spotify);
        spotify.Click += (_, _) =>
        {
            Close();
            openSpotify();
        };
        panel.Children.Add(spotify);

        var border = new Border { BorderThickness = new Thickness(1), Child = panel };
        border.SetResourceReference(BorderBrushProperty, "ChromeBorder");
        border.SetResourceReference(Border.CornerRadiusProperty, "ChromeControlRadius");
        Content = border;

        // Rough placement in physical pixels before the first render, when the real size is not
        // yet known; PositionOnMonitor corrects it once layout has run.
        SourceInitialized += (_, _) =>
        {
            // Use the work area of the monitor that holds the main window.
            var screen = System.Windows.Forms.Screen.FromHandle(monitorWindow).WorkingArea;
            SetWindowPos(new System.Windows.Interop.WindowInteropHelper(this).Handle, nint.Zero, screen.Right - 360, screen.Bottom - 260, 0, 0, 21u);
        };
        Loaded += async (_, _) =>
        {
            // ActualWidth and ActualHeight are only valid after layout, which is why the exact
            // anchoring waits for Loaded.
            PositionOnMonitor();
            await LoadArtworkAsync(prepareArtwork ?? (() => WindowsNotificationService.CacheArtworkWithRetryAsync(artworkUrl, fallbackArtworkUrl)));
            // Start the timer only after the layout has either grown for the
            // artwork or settled on its text-only height.
            _artworkPending = false;
            // If the pointer is already over the popup, the timer stays off here; the next
            // MouseLeave starts it, because _artworkPending is now false.
            if (!_closed && !IsMouseOver)
            {
                _dismissTimer.Start();
            }
        };
        // SizeToContent grows the height when the artwork becomes visible, so the window is
        // re-anchored to keep its bottom edge 16 pixels above the work area.
        SizeChanged += (_, _) => PositionOnMonitor();
        MouseEnter += (_, _) => _dismissTimer.Stop();
        MouseLeave += (_, _) =>
        {
            if (!_artworkPending)
            {
                _dismissTimer.Start();
            }
        };
        _dismissTimer.Tick += (_, _) => Close();
        Closed += (_, _) =>
        {
            _closed = true;
            _dismissTimer.Stop();
        };

        // Treats the work area as physical pixels and divides by the DPI scale to get WPF units,
        // then subtracts the window size. Example: Right 3840 at scale 1.5 gives 3824 / 1.5 ≈
        // 2549.3, minus a 340 width, so Left ≈ 2209.3.
        void PositionOnMonitor()
        {
            var screen = System.Windows.Forms.Screen.FromHandle(monitorWindow).WorkingArea;
            var dpi = VisualTreeHelper.GetDpi(this);
            Left = (screen.Right - 16) / dpi.DpiScaleX - ActualWidth;
            Top = (screen.Bottom - 16) / dpi.DpiScaleY - ActualHeight;
        }
    }

    /// <summary>
    /// Copies only the keys present in the source window, including ChromeAccent, which the
    /// constructor does not seed. The font changes only when NotificationFont is a FontFamily;
    /// otherwise the current font stays.
    /// </summary>
    internal void ApplyTheme(Window source)
    {
        foreach (var key in new[] { "ChromeBackground", "ChromeCaption", "ChromeBorder", "ChromeText", "ChromeMuted", "ChromeHeading", "ChromeAccent", "ChromeHover", "ChromeControlRadius" })
        {
            if (source.Resources.Contains(key))
            {
                Resources[key] = source.Resources[key];
            }
        }
        if (source.Resources.Contains("NotificationFont") && source.Resources["NotificationFont"] is FontFamily font)
        {
            FontFamily = font;
        }
    }

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int cx, int cy, uint flags);

    /// <summary>
    /// Replaces the default button template with a Border around a ContentPresenter, both bound to
    /// the button's own properties. The default chrome's hover and press visuals are therefore
    /// lost, so hover is redone by hand below.
    /// </summary>
    private static void StyleButton(Button button)
    {
        button.SetResourceReference(Control.BackgroundProperty, "ChromeCaption");
        button.SetResourceReference(Control.ForegroundProperty, "ChromeText");
        button.SetResourceReference(Control.BorderBrushProperty, "ChromeBorder");
        button.BorderThickness = new Thickness(1);
        var borderFactory = new FrameworkElementFactory(typeof(Border));
        borderFactory.SetResourceReference(Border.CornerRadiusProperty, "ChromeControlRadius");
        borderFactory.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        borderFactory.SetBinding(Border.BorderBrushProperty, new System.Windows.Data.Binding("BorderBrush") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        borderFactory.SetBinding(Border.BorderThicknessProperty, new System.Windows.Data.Binding("BorderThickness") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        borderFactory.SetBinding(Border.PaddingProperty, new System.Windows.Data.Binding("Padding") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetBinding(ContentPresenter.ContentProperty, new System.Windows.Data.Binding("Content") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        // Maps HorizontalContentAlignment onto the presenter, so the song button's text sits left
        // and the Spotify label is centred.
        presenter.SetBinding(FrameworkElement.HorizontalAlignmentProperty, new System.Windows.Data.Binding("HorizontalContentAlignment") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        borderFactory.AppendChild(presenter);
        button.Template = new ControlTemplate(typeof(Button)) { VisualTree = borderFactory };
        // Re-pointing the resource reference, instead of assigning a brush, keeps the hover colour
        // following later theme changes.
        button.MouseEnter += (_, _) => button.SetResourceReference(Control.BackgroundProperty, "ChromeHover");
        button.MouseLeave += (_, _) => button.SetResourceReference(Control.BackgroundProperty, "ChromeCaption");
    }

    /// <summary>
    /// Returns quietly, leaving the art collapsed, when the popup has closed, the result is null,
    /// the Uri is not a file, or the file is missing.
    /// </summary>
    private async Task LoadArtworkAsync(Func<Task<Uri?>> prepareArtwork)
    {
        try
        {
            var file = await prepareArtwork();
            if (_closed || file is null)
            {
                return;
            }
            if (!file.IsFile || !System.IO.File.Exists(file.LocalPath))
            {
                return;
            }

            var image = new BitmapImage();
            image.BeginInit();
            // CacheOption.OnLoad lets the file handle close while WPF keeps only
            // the decoded pixels.
            image.CacheOption = BitmapCacheOption.OnLoad;
            // EndInit must run inside the using block: with OnLoad it decodes the whole stream
            // right there, so disposing the stream afterwards is fine. Freeze makes the bitmap
            // immutable before it is assigned.
            using (var stream = System.IO.File.OpenRead(file.LocalPath))
            {
                image.StreamSource = stream;
                image.EndInit();
                image.Freeze();
                _artwork.Source = image;
                _artwork.Visibility = Visibility.Visible;
            }
        }
        catch (Exception exception)
        {
            // Notification art is optional and must never make heard appear
            // broken when the network, Spotify, or cache write is unavailable.
            AppLog.Error("Popup artwork unavailable; keeping the text notification.", exception);
        }
    }
}
