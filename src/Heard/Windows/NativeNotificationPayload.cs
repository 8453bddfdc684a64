/*
 * Builds the XML strings for Windows toast notifications: a song toast and a background-status
 * toast. Both use the ToastGeneric binding and are serialized without formatting. The song toast
 * places optional hero artwork before the title and artist lines. It carries an identification id
 * in its launch arguments, and it adds a Spotify protocol button only when a link is given. Caller
 * text goes through Clean first, so characters that XML cannot hold never reach the serializer.
 */
using System.Xml.Linq;
namespace Heard.Windows;

internal static class NativeNotificationPayload {
    internal static string Song(
        string title,
        string artist,
        string identificationId,
        Uri? artworkUri,
        Uri? spotifyLink) {
        XElement visual = new("binding",
            new XAttribute("template", "ToastGeneric"));
        // The hero image is emitted before the text elements, so the title stays the first text
        // element in the payload.
        if (artworkUri != null) {
            visual.Add(new XElement("image",
                new XAttribute("placement", "hero"),
                new XAttribute("src", artworkUri.AbsoluteUri),
                new XAttribute("alt", Clean("Cover art for " + title))));
        }
        visual.Add(
            new XElement("text", Clean(title)),
            new XElement("text", Clean(artist)));
        XElement toast = new("toast",
                new XAttribute("launch", "action=open-song&identifiedAt=" + Uri.EscapeDataString(Clean(identificationId))),
                new XAttribute("activationType", "foreground"),
                new XElement("visual", visual));
        if (spotifyLink != null) {
            toast.Add(new XElement("actions", new XElement("action",
                new XAttribute("content", "Open in Spotify"),
                new XAttribute("activationType", "protocol"),
                new XAttribute("arguments", spotifyLink.AbsoluteUri))));
        }
        return toast.ToString(SaveOptions.DisableFormatting);
    }

    internal static string Background(bool listening) => new XElement("toast",
        new XAttribute("launch", "action=open-app"),
        new XAttribute("activationType", "foreground"),
        new XElement("visual", new XElement("binding",
            new XAttribute("template", "ToastGeneric"),
            new XElement("text", "heard is still running"),
            new XElement("text", listening ? "Listening continues in the background. Open heard to stop or view your songs." : "Open heard from the system tray to start listening."))))
        .ToString(SaveOptions.DisableFormatting);

    /// <summary>
    /// Copies each valid XML character, keeps a valid surrogate pair together and puts the Unicode
    /// replacement character in place of anything else. IsXmlChar rejects a surrogate when it is
    /// tested alone, which is why pairs need their own branch. A lone surrogate is replaced.
    /// </summary>
    private static string Clean(string value) {
        System.Text.StringBuilder builder = new(value.Length);
        for (int index = 0; index < value.Length; index++) {
            if (System.Xml.XmlConvert.IsXmlChar(value[index])) {
                builder.Append(value[index]);
            } else if (char.IsSurrogatePair(value, index)) {
                // The index is advanced here so that the low surrogate is not looked at a second
                // time by the loop.
                builder.Append(value[index++]);
                builder.Append(value[index]);
            } else {
                builder.Append('�');
            }
        }
        return builder.ToString();
    }
}
