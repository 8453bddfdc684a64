using System.Xml.Linq;
using Xunit;

namespace Heard.Windows.Tests;

public class NotificationPayloadTests
{
    [Fact]
    public void A_song_payload_escapes_once_and_carries_artwork_spotify_and_the_identification()
    {
        var artwork = new Uri("file:///tmp/cover.jpg");
        var spotify = new Uri("https://open.spotify.com/track/1?si=kept");

        var xml = NativeNotificationPayload.Song("Song & <Title>", "Artist", "2026-11-10T00:00:00Z", artwork, spotify);
        var toast = XDocument.Parse(xml).Root!;

        Assert.Contains("Song &amp; &lt;Title&gt;", xml);
        Assert.Equal(["Song & <Title>", "Artist"], toast.Descendants("text").Select(text => text.Value));
        var image = Assert.Single(toast.Descendants("image"));
        Assert.Equal(("hero", artwork.AbsoluteUri), (image.Attribute("placement")!.Value, image.Attribute("src")!.Value));
        var action = Assert.Single(toast.Descendants("action"));
        Assert.Equal(("protocol", spotify.AbsoluteUri), (action.Attribute("activationType")!.Value, action.Attribute("arguments")!.Value));
        Assert.Equal("action=open-song&identifiedAt=2026-11-10T00%3A00%3A00Z", toast.Attribute("launch")!.Value);
    }

    [Fact]
    public void A_song_without_artwork_or_spotify_link_has_no_image_and_no_actions()
    {
        var toast = XDocument.Parse(NativeNotificationPayload.Song("Title", "Artist", "id", null, null)).Root!;

        Assert.Empty(toast.Descendants("image"));
        Assert.Empty(toast.Descendants("actions"));
    }

    [Theory]
    [InlineData("https://open.spotify.com/track/1", "https://open.spotify.com/track/1")]
    [InlineData("http://open.spotify.com/track/1", "https://open.spotify.com/search/Artist%20Title")]
    [InlineData("https://evil.example/track/1", "https://open.spotify.com/search/Artist%20Title")]
    [InlineData("https://user@open.spotify.com/track/1", "https://open.spotify.com/search/Artist%20Title")]
    [InlineData("https://open.spotify.com:8443/track/1", "https://open.spotify.com/search/Artist%20Title")]
    [InlineData(null, "https://open.spotify.com/search/Artist%20Title")]
    public void A_spotify_link_is_kept_only_on_open_spotify_com_over_https(string? link, string expected)
    {
        Assert.Equal(expected, SpotifySongLink.Resolve("Artist", "Title", link).AbsoluteUri);
    }
}
