using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Heard.Windows;

public sealed class AppSettings
{
    public const string DesktopSiteUrl = "https://webapp.example/?desktop=1";

    [JsonPropertyName("siteUrl")]
    public string SiteUrl { get; set; } = DesktopSiteUrl;
    [JsonPropertyName("startListeningOnLaunch")]
    public bool StartListeningOnLaunch { get; set; } = true;
    [JsonPropertyName("startMinimized")]
    public bool StartMinimized { get; set; }
    [JsonPropertyName("notificationsEnabled")]
    public bool NotificationsEnabled { get; set; } = true;

    public static string AppDataDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "heard");

    public static string SettingsPath => Path.Combine(AppDataDirectory, "settings.json");

    public static AppSettings Load()
    {
        Directory.CreateDirectory(AppDataDirectory);
        if (!File.Exists(SettingsPath))
        {
            AppLog.Info("Settings file does not exist; creating defaults. Path=" + SettingsPath);
            var defaults = new AppSettings();
            defaults.Save();
            return defaults;
        }
        try
        {
            var settings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsPath));
            // Any other host or scheme is rejected and replaced by the defaults below.
            if (settings is null || !IsAllowedSite(settings.SiteUrl))
            {
                throw new InvalidDataException("Invalid site URL.");
            }
            // Saved only when the URL actually changed, so a normal load does not rewrite the
            // file.
            var migratedSiteUrl = EnsureDesktopMode(settings.SiteUrl);
            if (!string.Equals(settings.SiteUrl, migratedSiteUrl, StringComparison.Ordinal))
            {
                AppLog.Info("Migrating the configured site URL to native desktop mode.");
                settings.SiteUrl = migratedSiteUrl;
                settings.Save();
            }
            return settings;
        }
        catch (Exception ex)
        {
            // Unreadable JSON is overwritten with defaults, so the user's other settings are lost
            // as well.
            AppLog.Error("Settings could not be loaded; safe defaults will be written.", ex);
            var fallback = new AppSettings();
            fallback.Save();
            return fallback;
        }
    }

    public void Save()
    {
        Directory.CreateDirectory(AppDataDirectory);
        var json = JsonSerializer.Serialize(this, new JsonSerializerOptions
        {
            WriteIndented = true
        });
        File.WriteAllText(SettingsPath, json);
        AppLog.Info("Settings saved. Path=" + SettingsPath);
    }

    public static bool IsAllowedSite(string value)
    {
        return Uri.TryCreate(value, UriKind.Absolute, out var uri) &&
               uri.Scheme == Uri.UriSchemeHttps &&
               string.Equals(uri.Host, "webapp.example", StringComparison.OrdinalIgnoreCase);
    }

    public static string EnsureDesktopMode(string value)
    {
        // Anything not allowed becomes the fixed desktop URL.
        if (!IsAllowedSite(value) || !Uri.TryCreate(value, UriKind.Absolute, out var uri))
        {
            return DesktopSiteUrl;
        }
        var builder = new UriBuilder(uri);
        // Any existing desktop value is removed and desktop=1 is added last. For example,
        // "?a=2&desktop=0" becomes "?a=2&desktop=1".
        var parameters = builder.Query.TrimStart('?')
            .Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Where(parameter => !parameter.StartsWith("desktop=", StringComparison.OrdinalIgnoreCase))
            .Append("desktop=1");
        builder.Query = string.Join("&", parameters);
        return builder.Uri.AbsoluteUri;
    }
}
