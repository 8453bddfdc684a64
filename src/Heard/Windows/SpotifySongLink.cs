/*
 * Uses the given URL only if it is HTTPS on open.spotify.com with no user info and the default
 * port. Otherwise it returns a Spotify search URL for the trimmed "artist title".
 */
namespace Heard.Windows;

internal static class SpotifySongLink {
    internal static Uri Resolve(string artist, string title, string? spotifyUrl) {
        if (Uri.TryCreate(spotifyUrl, UriKind.Absolute, out Uri? trackUrl)
            && trackUrl.Scheme == Uri.UriSchemeHttps
            && string.Equals(trackUrl.Host, "open.spotify.com", StringComparison.OrdinalIgnoreCase)
            && string.IsNullOrEmpty(trackUrl.UserInfo)
            && trackUrl.IsDefaultPort) {
            return trackUrl;
        }
        string query = (artist + " " + title).Trim();
        return new Uri("https://open.spotify.com/search/" + Uri.EscapeDataString(query));
    }
}
