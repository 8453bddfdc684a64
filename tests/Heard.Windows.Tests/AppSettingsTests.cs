using System.Text.Json;
using Xunit;

namespace Heard.Windows.Tests;

public class AppSettingsTests
{
    [Fact]
    public void Defaults_are_written_when_there_is_no_file()
    {
        File.Delete(AppSettings.SettingsPath);

        var settings = AppSettings.Load();

        Assert.Equal((AppSettings.DesktopSiteUrl, true, false, true),
            (settings.SiteUrl, settings.StartListeningOnLaunch, settings.StartMinimized, settings.NotificationsEnabled));
        var saved = JsonDocument.Parse(File.ReadAllText(AppSettings.SettingsPath)).RootElement;
        Assert.Equal(AppSettings.DesktopSiteUrl, saved.GetProperty("siteUrl").GetString());
        Assert.True(saved.GetProperty("notificationsEnabled").GetBoolean());
    }

    [Fact]
    public void A_site_url_is_migrated_to_desktop_mode_and_saved()
    {
        File.WriteAllText(AppSettings.SettingsPath, """{"siteUrl":"https://webapp.example/listen?a=2&desktop=0","startMinimized":true}""");

        var settings = AppSettings.Load();

        Assert.Equal("https://webapp.example/listen?a=2&desktop=1", settings.SiteUrl);
        Assert.True(settings.StartMinimized);
        Assert.Equal(settings.SiteUrl, JsonDocument.Parse(File.ReadAllText(AppSettings.SettingsPath)).RootElement.GetProperty("siteUrl").GetString());
    }

    [Theory]
    [InlineData("""{"siteUrl":"https://elsewhere.example/?desktop=1","startMinimized":true}""")]
    [InlineData("""{"siteUrl":"http://webapp.example/?desktop=1","startMinimized":true}""")]
    [InlineData("""{"siteUrl": """)]
    public void A_foreign_site_or_broken_json_falls_back_to_defaults(string json)
    {
        File.WriteAllText(AppSettings.SettingsPath, json);

        var settings = AppSettings.Load();

        Assert.Equal((AppSettings.DesktopSiteUrl, false), (settings.SiteUrl, settings.StartMinimized));
        Assert.Equal(AppSettings.DesktopSiteUrl, JsonDocument.Parse(File.ReadAllText(AppSettings.SettingsPath)).RootElement.GetProperty("siteUrl").GetString());
    }
}
