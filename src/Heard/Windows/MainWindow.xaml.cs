using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Interop;
using Microsoft.Web.WebView2.Core;

namespace Heard.Windows;

/// <summary>
/// Desktop settings as the page sees them; start at sign-in lives in the registry, not in
/// settings.json.
/// </summary>
internal sealed record NativeDesktopSettings(
    bool StartListeningOnLaunch,
    bool StartMinimized,
    bool NotificationsEnabled,
    bool StartAtSignIn);

/// <summary>
/// Hosts the web app and joins it to the native listening loop over one JSON channel: each
/// message is { type, payload }. Closing the window hides it to the tray icon.
/// </summary>
internal partial class MainWindow : Window
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly WindowsNotificationService _notifications;
    private readonly NativeCaptureService _capture = new(new HttpClient { Timeout = TimeSpan.FromSeconds(30) });
    private readonly System.Windows.Forms.NotifyIcon _trayIcon;
    private readonly TaskCompletionSource _pageLoaded = new();
    private Task? _pageStarted;
    private bool _contextReceived;
    private bool _exiting;

    public AppSettings Settings { get; } = AppSettings.Load();

    internal MainWindow(WindowsNotificationService notifications)
    {
        InitializeComponent();
        _notifications = notifications;
        _capture.TimingChanged += timing => Post("timing", timing);
        _capture.AccountSessionChanged += session => Post("session", session);
        _capture.SongIdentified += song => Dispatcher.InvokeAsync(() => AnnounceSongAsync(song));

        _trayIcon = new System.Windows.Forms.NotifyIcon
        {
            Icon = System.Drawing.SystemIcons.Application,
            Text = "heard",
            ContextMenuStrip = new System.Windows.Forms.ContextMenuStrip(),
            Visible = true
        };
        _trayIcon.ContextMenuStrip.Items.Add("Open heard", null, (_, _) => ShowAndActivate());
        _trayIcon.ContextMenuStrip.Items.Add("Exit", null, (_, _) => ExitApplication());
        _trayIcon.DoubleClick += (_, _) => ShowAndActivate();
    }

    public void ShowAndActivate()
    {
        Show();
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }
        Activate();
        StartPage();
    }

    /// <summary>
    /// The window gets its handle without being shown, so the page still loads and can start
    /// listening in the background.
    /// </summary>
    public void StartHidden()
    {
        new WindowInteropHelper(this).EnsureHandle();
        StartPage();
    }

    public async Task ShowAndHighlightIdentificationAsync(string? identifiedAt)
    {
        ShowAndActivate();
        await _pageLoaded.Task;
        if (identifiedAt is not null)
        {
            Post("highlight", new { identifiedAt });
        }
    }

    private void StartPage()
    {
        _pageStarted ??= StartPageAsync();
    }

    private async Task StartPageAsync()
    {
        try
        {
            var environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(AppSettings.AppDataDirectory, "WebView2"));
            await WebView.EnsureCoreWebView2Async(environment);
            WebView.CoreWebView2.WebMessageReceived += WebView_WebMessageReceived;
            WebView.CoreWebView2.NavigationCompleted += (_, args) =>
            {
                AppLog.Info($"Page navigation completed. Success={args.IsSuccess}; Status={args.WebErrorStatus}.");
                PostSettings();
                _pageLoaded.TrySetResult();
            };
            WebView.CoreWebView2.Navigate(Settings.SiteUrl);
        }
        catch (Exception ex)
        {
            AppLog.Error("The page could not be loaded.", ex);
        }
    }

    private void WebView_WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            using var message = JsonDocument.Parse(e.WebMessageAsJson);
            var payload = message.RootElement.TryGetProperty("payload", out var value) ? value : default;
            switch (message.RootElement.GetProperty("type").GetString())
            {
                case "context":
                    _capture.SetContext(payload.Deserialize<NativeListenerContext>(JsonOptions)!);
                    // Only the first context starts listening on launch; later ones just update it.
                    if (!_contextReceived && Settings.StartListeningOnLaunch)
                    {
                        _capture.Start();
                    }
                    _contextReceived = true;
                    break;
                case "start":
                    _capture.Start();
                    break;
                case "stop":
                    _capture.Stop();
                    break;
                case "sampling":
                    _capture.UpdateSampling(payload.Deserialize<NativeSamplingSettings>(JsonOptions)!);
                    break;
                case "settings":
                    SaveSettings(payload.Deserialize<NativeDesktopSettings>(JsonOptions)!);
                    break;
                case "diagnostics":
                    Post("diagnostics", ListeningDiagnosticsStore.ReadRecent());
                    break;
                default:
                    AppLog.Warning("Unknown page message: " + e.WebMessageAsJson);
                    break;
            }
        }
        catch (Exception ex)
        {
            AppLog.Error("A page message could not be handled.", ex);
        }
    }

    private void SaveSettings(NativeDesktopSettings settings)
    {
        Settings.StartListeningOnLaunch = settings.StartListeningOnLaunch;
        Settings.StartMinimized = settings.StartMinimized;
        Settings.NotificationsEnabled = settings.NotificationsEnabled;
        Settings.Save();
        if (settings.StartAtSignIn != StartupRegistration.IsEnabled())
        {
            StartupRegistration.SetEnabled(settings.StartAtSignIn);
        }
        PostSettings();
    }

    private void PostSettings()
    {
        Post("settings", new NativeDesktopSettings(
            Settings.StartListeningOnLaunch,
            Settings.StartMinimized,
            Settings.NotificationsEnabled,
            StartupRegistration.IsEnabled()));
    }

    /// <summary>
    /// Safe from any thread: the message is posted on the UI dispatcher.
    /// </summary>
    private void Post(string type, object payload)
    {
        var json = JsonSerializer.Serialize(new { type, payload }, JsonOptions);
        Dispatcher.InvokeAsync(() => WebView.CoreWebView2?.PostWebMessageAsJson(json));
    }

    /// <summary>
    /// The page always hears of the song. A Windows notification announces it when enabled;
    /// where that cannot be shown, heard's own popup does.
    /// </summary>
    private async Task AnnounceSongAsync(NativeSongIdentification song)
    {
        Post("identification", song);
        if (!Settings.NotificationsEnabled)
        {
            return;
        }
        var spotify = SpotifySongLink.Resolve(song.Artist, song.Title, song.SpotifyUrl);
        var shown = await _notifications.ShowSongAsync(
            song.Title,
            song.Artist,
            song.ArtworkUrl,
            song.IdentifiedAt,
            () => Settings.NotificationsEnabled,
            spotify,
            song.SourceArtworkUrl);
        if (shown)
        {
            return;
        }
        new SongNotificationPopup(
            song.Title,
            song.Artist,
            song.ArtworkUrl,
            () => _ = ShowAndHighlightIdentificationAsync(song.IdentifiedAt),
            () => Process.Start(new ProcessStartInfo(spotify.AbsoluteUri) { UseShellExecute = true }),
            new WindowInteropHelper(this).EnsureHandle(),
            this,
            song.SourceArtworkUrl).Show();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        if (!_exiting)
        {
            e.Cancel = true;
            Hide();
            _notifications.ShowBackgroundStatus(_capture.IsListening);
        }
        base.OnClosing(e);
    }

    private void ExitApplication()
    {
        _exiting = true;
        _capture.Dispose();
        _trayIcon.Dispose();
        Application.Current.Shutdown();
    }
}
