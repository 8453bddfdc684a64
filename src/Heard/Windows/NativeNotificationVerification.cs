/*
 * Self-test that runs the real notification pipeline without showing any window. It renders a flat
 * 64×64 PNG in memory and passes it through EncodeNotificationArtwork. The JPEG result is written
 * to a temp file and decoded again. It then builds song notifications with and without artwork and
 * checks the parsed payload XML. failedStep names the current stage so a failure reports where it
 * happened. The method returns 0 on success and 1 on failure, and the finally block always tries
 * to delete the temp file.
 */
using System.IO;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml.Linq;

namespace Heard.Windows;

internal static class NativeNotificationVerification {
    internal static int Run() {
        string path = Path.Combine(Path.GetTempPath(), $"heard-native-cover-{Guid.NewGuid():N}.jpg");
        string failedStep = "Create test artwork";
        try {
            // The buffer is 64·64·4 = 16384 bytes, one byte for each BGRA channel. The stride is
            // 64·4 = 256 bytes per row.
            byte[] pixels = Enumerable.Repeat((byte)120, 64 * 64 * 4).ToArray();
            BitmapSource source = BitmapSource.Create(64, 64, 96, 96, PixelFormats.Bgra32, null, pixels, 64 * 4);
            PngBitmapEncoder png = new();
            png.Frames.Add(BitmapFrame.Create(source));
            using MemoryStream pngStream = new();
            png.Save(pngStream);
            pngStream.Position = 0;
            failedStep = "Convert album artwork to JPEG";
            // A 64-pixel image is under the 512 limit, so the encoder is expected to leave its
            // size unchanged. The width check after decoding relies on this.
            File.WriteAllBytes(path, WindowsNotificationService.EncodeNotificationArtwork(pngStream));
            using FileStream jpegStream = File.OpenRead(path);
            BitmapFrame jpeg = BitmapDecoder.Create(
                jpegStream,
                BitmapCreateOptions.None,
                BitmapCacheOption.OnLoad).Frames[0];
            Check(jpeg.PixelWidth == 64, "Native notification JPEG failed to decode");

            Uri artwork = new(path);
            Uri spotify = new("https://open.spotify.com/track/example?si=kept&test=1");
            // Running both cases shows that an image element appears only when artwork is passed.
            // The Spotify action and the launch id must be present either way.
            foreach (bool withArtwork in new[] { true, false }) {
                failedStep = withArtwork ? "Build native notification with artwork" : "Build native notification without artwork";
                Microsoft.Windows.AppNotifications.AppNotification notification = WindowsNotificationService.BuildSongNotification(
                    "Song & <Title>",
                    "Artist",
                    "2026-11-10T00:00:00Z",
                    withArtwork ? artwork : null,
                    spotify);
                Check(!notification.SuppressDisplay, "Native Windows banner is suppressed");
                failedStep = "Validate native notification payload";
                XDocument payload = XDocument.Parse(notification.Payload);
                // The title contains '&' and '<', so this proves the text round-trips through XML
                // escaping unchanged.
                Check(payload.Descendants("text").First().Value == "Song & <Title>", "Song title was lost or escaped incorrectly");
                XElement[] images = payload.Descendants("image").ToArray();
                Check(images.Length == (withArtwork ? 1 : 0), "Incorrect or duplicate artwork in native toast");
                if (withArtwork) {
                    Check(images[0].Attribute("placement")?.Value == "hero", "Artwork is not placed above song text");
                    Check(new Uri(images[0].Attribute("src")!.Value) == artwork, "Native toast does not use the local artwork");
                }
                // Single() also fails if the action is duplicated.
                XElement action = payload.Descendants("action").Single();
                Check(action.Attribute("content")?.Value == "Open in Spotify", "Spotify button is missing");
                Check(action.Attribute("activationType")?.Value == "protocol", "Spotify button is not a native URI action");
                Check(new Uri(action.Attribute("arguments")!.Value) == spotify, "Spotify action uses the wrong song URL");
                // The launch value is unescaped before the search because the id was stored in
                // escaped form.
                Check(Uri.UnescapeDataString(payload.Root!.Attribute("launch")!.Value).Contains("2026-11-10T00:00:00Z"),
                    "Clicking the notification will not open the identified song");
            }

            Console.WriteLine("Native notification payload passed: banner enabled, local hero artwork, Spotify protocol action, song activation and no-art fallback. No custom windows displayed.");
            return 0;
        } catch (Exception ex) {
            // The base exception is printed separately so its HRESULT and message show up even
            // when the error is wrapped.
            Exception root = ex.GetBaseException();
            Console.Error.WriteLine("Native notification verification failed at: " + failedStep);
            Console.Error.WriteLine($"Cause: {root.GetType().FullName}; HRESULT=0x{root.HResult:X8}; {root.Message}");
            Console.Error.WriteLine(ex.ToString());
            AppLog.Error("Native notification verification failed at: " + failedStep, ex);
            return 1;
        } finally {
            // The using-declared streams belong to the try block, so they are disposed before this
            // delete runs. A failure during cleanup is only reported and does not change the
            // return value.
            try {
                if (File.Exists(path)) {
                    File.Delete(path);
                }
            } catch (Exception ex) {
                Console.Error.WriteLine("Test artwork cleanup: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Throwing sends every failed check into the catch above, which prints the failedStep current
    /// at the time.
    /// </summary>
    private static void Check(bool condition, string message) {
        if (!condition) {
            throw new InvalidOperationException(message);
        }
    }
}
