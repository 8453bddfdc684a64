/*
 * StartupRegistration turns launch at sign-in on or off with a per-user Run registry value that
 * holds the quoted executable path plus --background. WindowsNotificationService wraps the Windows
 * App SDK notification manager. Register attaches the click handler and sets the registered flag,
 * which the show methods require. ShowSongAsync first fetches artwork through the shared cache
 * with retries, then builds the payload and shows it. When a toast is clicked, the identifiedAt
 * launch argument is parsed and raised through Invoked.
 */
using System.IO;
using System.Net.Http;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Microsoft.Windows.AppNotifications;

namespace Heard.Windows;

internal static class StartupRegistration {
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "heard";

    public static bool IsEnabled() {
        using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RunKey, writable: false);
        // This only checks that a string value exists. It does not compare the value with the
        // current executable path.
        return key?.GetValue(ValueName) is string;
    }

    public static void SetEnabled(bool enabled) {
        using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RunKey, writable: true)
            ?? Registry.CurrentUser.CreateSubKey(RunKey, writable: true);
        if (enabled) {
            string executable = Environment.ProcessPath ?? throw new InvalidOperationException("Unable to resolve executable path.");
            // The path is quoted so that folders with spaces still parse as a single command.
            key.SetValue(ValueName, "\"" + executable + "\" --background", RegistryValueKind.String);
        } else {
            // Turning it off when it is already off does nothing and does not throw.
            key.DeleteValue(ValueName, throwOnMissingValue: false);
        }
    }
}

internal sealed class WindowsNotificationService : IDisposable {
    private const int ArtworkDownloadAttempts = 3;
    /// <summary>
    /// Each request gets 5 seconds. CacheArtworkWithRetryAsync also puts a 10-second limit on the
    /// whole retry loop.
    /// </summary>
    private static readonly HttpClient ArtworkClient = new() { Timeout = TimeSpan.FromSeconds(5) };
    /// <summary>
    /// The cache is static, so every service instance shares one folder and one download lock. Its
    /// encoder and validator are the static methods of this class.
    /// </summary>
    private static readonly NotificationArtworkCache ArtworkCache = new(
        ArtworkClient,
        Path.Combine(AppSettings.AppDataDirectory, "NotificationArtwork"),
        EncodeNotificationArtwork,
        IsValidCachedArtwork);
    /// <summary>
    /// This flag is set only after Register succeeds. The show methods check it first, and Dispose
    /// reads it to decide whether to unregister.
    /// </summary>
    private bool _registered;
    public event Action<string?>? Invoked;

    public bool Register() {
        AppNotificationManager? manager = null;
        try {
            manager = AppNotificationManager.Default;
            // The handler is attached before Register is called. If registration throws, the catch
            // detaches it again so no stale subscription is left.
            manager.NotificationInvoked += OnNotificationInvoked;
            manager.Register();
            _registered = true;
            AppLog.Info("Windows App SDK notification manager registered.");
            return true;
        } catch (Exception ex) {
            if (manager != null) { manager.NotificationInvoked -= OnNotificationInvoked; }
            System.Diagnostics.Trace.WriteLine($"heard: Windows notification registration failed: {ex}");
            return false;
        }
    }

    /// <summary>
    /// Returns true when the toast was shown and also when shouldDeliver declines it. Returns false
    /// when the service is not registered, notifications are disabled or an exception occurs.
    /// shouldDeliver is checked only after artwork preparation, which can take up to about 10
    /// seconds, so the caller can cancel if its state changed during the wait.
    /// </summary>
    public async Task<bool> ShowSongAsync(string title, string artist, string? artworkUrl, string? identificationId, Func<bool>? shouldDeliver = null, Uri? spotifyLink = null, string? fallbackArtworkUrl = null) {
        if (!_registered) {
            AppLog.Warning("Song notification skipped because the notification manager is not registered.");
            return false;
        }

        try {
            Uri? artworkUri = await CacheArtworkWithRetryAsync(artworkUrl, fallbackArtworkUrl).ConfigureAwait(false);
            AppLog.Info($"Notification artwork preparation completed. ArtworkAvailable={artworkUri != null}.");
            AppNotificationManager manager = AppNotificationManager.Default;
            if (manager.Setting != AppNotificationSetting.Enabled) {
                System.Diagnostics.Trace.WriteLine($"heard: Windows notifications are unavailable ({manager.Setting}).");
                return false;
            }
            if (shouldDeliver != null && !shouldDeliver()) {
                return true;
            }
            AppNotification notification = BuildSongNotification(title, artist, identificationId, artworkUri, spotifyLink);
            manager.Show(notification);
            AppLog.Info($"Windows notification submitted. Id={notification.Id}; Title={title}; Artist={artist}.");
            return true;
        } catch (Exception ex) {
            AppLog.Error("Windows notification delivery failed.", ex);
            return false;
        }
    }

    /// <summary>
    /// SuppressDisplay is false so the banner pops up instead of going straight to the notification
    /// center.
    /// </summary>
    internal static AppNotification BuildSongNotification(
        string title,
        string artist,
        string? identificationId,
        Uri? artworkUri,
        Uri? spotifyLink) => new(NativeNotificationPayload.Song(
        title,
        artist,
        identificationId!,
        artworkUri,
        spotifyLink))
        { SuppressDisplay = false };

    /// <summary>
    /// Any failure is logged and swallowed. The caller gets no result.
    /// </summary>
    internal void ShowBackgroundStatus(bool listening) {
        if (!_registered) { return; }
        try {
            AppNotificationManager manager = AppNotificationManager.Default;
            if (manager.Setting != AppNotificationSetting.Enabled) { return; }
            AppNotification notification = new(NativeNotificationPayload.Background(listening)) { SuppressDisplay = false };
            manager.Show(notification);
        } catch (Exception ex) {
            AppLog.Error("Windows background-status notification failed.", ex);
        }
    }

    /// <summary>
    /// Tries the HTTPS artwork sources up to three times inside one 10-second budget, with a
    /// 1.25-second pause before the second and third attempts. If the budget runs out during a
    /// pause or a download, the loop stops and null is returned, so the toast is shown without art.
    /// </summary>
    internal static async Task<Uri?> CacheArtworkWithRetryAsync(string? artworkUrl, string? fallbackArtworkUrl = null) {
        Uri[] sources = ArtworkSources.Https(artworkUrl, fallbackArtworkUrl);
        if (sources.Length == 0) {
            AppLog.Info("No HTTPS album artwork URLs were supplied for this notification.");
            return null;
        }
        using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(10));
        for (int attempt = 1; attempt <= ArtworkDownloadAttempts; attempt++) {
            AppLog.Info($"Notification artwork download attempt {attempt}/{ArtworkDownloadAttempts}.");
            if (attempt > 1) {
                try { await Task.Delay(TimeSpan.FromMilliseconds(1250), timeout.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
            try {
                // The cache's GetAsync is passed as the loader, and each failing source is logged
                // through the callback.
                Uri? result = await ArtworkSources.TryLoadAsync(sources, ArtworkCache.GetAsync, timeout.Token, ex => AppLog.Error("Album cover source failed; trying the next cover URL.", ex)).ConfigureAwait(false);
                if (result != null) {
                    AppLog.Info("Notification artwork downloaded and validated.");
                    return result;
                }
            } catch (OperationCanceledException) {
                break;
            }
        }
        System.Diagnostics.Trace.WriteLine("heard: artwork was not available before the notification deadline.");
        return null;
    }

    /// <summary>
    /// Accepts a file only if it decodes and each side is between 1 and 512 pixels, the same bounds
    /// that EncodeNotificationArtwork produces.
    /// </summary>
    private static bool IsValidCachedArtwork(string path) {
        try {
            using FileStream stream = File.OpenRead(path);
            BitmapFrame? frame = BitmapDecoder.Create(
                stream,
                BitmapCreateOptions.PreservePixelFormat,
                BitmapCacheOption.OnLoad).Frames.FirstOrDefault();
            return frame is { PixelWidth: > 0 and <= 512, PixelHeight: > 0 and <= 512 };
        } catch (Exception) {
            return false;
        }
    }

    /// <summary>
    /// Decodes the first frame and rejects images with a side under 1 or over 4096 pixels. It
    /// scales the image down with the aspect ratio kept so the longer side becomes 512. For
    /// example, 1000×600 gets scale 0.512 and comes out at about 512×307. The result is then
    /// converted to Bgr24 and encoded as a JPEG at quality 90.
    /// </summary>
    internal static byte[] EncodeNotificationArtwork(Stream downloaded) {
        BitmapFrame? frame = BitmapDecoder.Create(
            downloaded,
            BitmapCreateOptions.PreservePixelFormat,
            BitmapCacheOption.OnLoad).Frames.FirstOrDefault();
        if (frame is null || frame.PixelWidth is < 1 or > 4096 || frame.PixelHeight is < 1 or > 4096) {
            throw new InvalidDataException("Notification artwork has invalid image dimensions.");
        }
        BitmapSource source = frame;
        int maximumDimension = Math.Max(frame.PixelWidth, frame.PixelHeight);
        if (maximumDimension > 512) {
            double scale = 512d / maximumDimension;
            TransformedBitmap resized = new(
                frame,
                new System.Windows.Media.ScaleTransform(scale, scale));
            // The bitmap is frozen so it is read-only and can be used by the encoder.
            resized.Freeze();
            source = resized;
        }
        JpegBitmapEncoder encoder = new() { QualityLevel = 90 };
        // Toast artwork is JPEG, so remove any alpha channel before writing pixels.
        FormatConvertedBitmap opaque = new(
            source,
            System.Windows.Media.PixelFormats.Bgr24,
            null,
            0);
        opaque.Freeze();
        encoder.Frames.Add(BitmapFrame.Create(opaque));
        using MemoryStream output = new();
        encoder.Save(output);
        return output.ToArray();
    }

    private void OnNotificationInvoked(AppNotificationManager sender, AppNotificationActivatedEventArgs args) {
        AppLog.Info($"Windows notification invocation received. Arguments={args.Argument}");
        // Invoked receives the identification id from the launch arguments, or null if none is
        // usable.
        Invoked?.Invoke(ReadArgument(args.Argument, "identifiedAt"));
    }

    /// <summary>
    /// Splits the arguments on '&amp;', turns '+' into a space and unescapes both key and value.
    /// The first key that matches without regard to case wins. For example,
    /// "identifiedAt=abc%20123" gives "abc 123". A value that is empty after trimming or longer
    /// than 100 characters gives null.
    /// </summary>
    private static string? ReadArgument(string arguments, string name) {
        foreach (string segment in arguments.Split('&', StringSplitOptions.RemoveEmptyEntries)) {
            int separator = segment.IndexOf('=');
            string key = Uri.UnescapeDataString((separator >= 0 ? segment[..separator] : segment).Replace('+', ' '));
            if (!string.Equals(key, name, StringComparison.OrdinalIgnoreCase)) { continue; }
            string value = Uri.UnescapeDataString((separator >= 0 ? segment[(separator + 1)..] : string.Empty).Replace('+', ' ')).Trim();
            return value is { Length: > 0 and <= 100 } ? value : null;
        }
        return null;
    }

    /// <summary>
    /// Always tries to detach the click handler, calls Unregister only if registration succeeded,
    /// and ignores any errors.
    /// </summary>
    public void Dispose() {
        try {
            AppNotificationManager manager = AppNotificationManager.Default;
            manager.NotificationInvoked -= OnNotificationInvoked;
            if (_registered) { manager.Unregister(); }
        } catch { }
        _registered = false;
    }
}
