/*
 * Downloads remote album artwork over HTTPS and stores it as a validated JPEG in a local folder,
 * returning a file URI. The file name is the SHA-256 hex of the source URL. A cached file is
 * reused only if it still passes the validator; otherwise it is deleted and fetched again. The
 * semaphore lets only one call run at a time, so no two calls write or replace the same file
 * together. Re-encoding and validation are injected as delegates.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;

namespace Heard.Windows;

internal sealed class NotificationArtworkCache(
    HttpClient client,
    string directory,
    Func<Stream, byte[]> encodeJpeg,
    Func<string, bool> isValidImage) {
    /// <summary>
    /// The limit is 5 × 1024 × 1024 = 5,242,880 bytes of downloaded data, counted before
    /// re-encoding.
    /// </summary>
    private const int MaximumArtworkBytes = 5 * 1024 * 1024;
    private readonly HttpClient _client = client;
    private readonly string _directory = directory;
    private readonly Func<Stream, byte[]> _encodeJpeg = encodeJpeg;
    private readonly Func<string, bool> _isValidImage = isValidImage;
    private readonly SemaphoreSlim _gate = new(1, 1);

    internal async Task<Uri?> GetAsync(Uri source, CancellationToken cancellationToken) {
        if (!source.IsAbsoluteUri || source.Scheme != Uri.UriSchemeHttps) {
            throw new ArgumentException("Artwork must have an absolute HTTPS URL.", nameof(source));
        }
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        string? temporaryPath = null;
        try {
            Directory.CreateDirectory(_directory);
            string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(source.AbsoluteUri)));
            string artworkPath = Path.GetFullPath(Path.Combine(_directory, hash + ".jpg"));
            if (File.Exists(artworkPath)) {
                if (_isValidImage(artworkPath)) {
                    return new Uri(artworkPath, UriKind.Absolute);
                }
                File.Delete(artworkPath);
            }
            using HttpResponseMessage response = await _client.GetAsync(source, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            // This check rejects early when the server declares the size. Responses that declare
            // no length are limited by the loop below.
            if (response.Content.Headers.ContentLength is > MaximumArtworkBytes) {
                throw new InvalidDataException("Notification artwork exceeds the download limit.");
            }
            await using Stream input = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            using MemoryStream downloaded = new();
            byte[] buffer = new byte[81920];
            while (true) {
                int read = await input.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
                if (read == 0) {
                    break;
                }
                // For example, with 5,200,000 bytes already buffered, a read of 81,920 bytes gives
                // 5,281,920, which is over the limit, so the download is aborted.
                if (downloaded.Length + read > MaximumArtworkBytes) {
                    throw new InvalidDataException("Notification artwork exceeds the download limit.");
                }
                await downloaded.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
            }
            downloaded.Position = 0;
            byte[] jpeg = _encodeJpeg(downloaded);
            // The re-encoded JPEG must be between 1 byte and 1 MiB.
            if (jpeg.Length == 0 || jpeg.Length > 1024 * 1024) {
                throw new InvalidDataException("Notification JPEG is empty or too large.");
            }
            cancellationToken.ThrowIfCancellationRequested();
            // Writing to a unique temporary name and moving it only after validation means the
            // final path never holds a partial or undecodable file.
            temporaryPath = artworkPath + "." + Guid.NewGuid().ToString("N") + ".download";
            await File.WriteAllBytesAsync(temporaryPath, jpeg, cancellationToken).ConfigureAwait(false);
            if (!_isValidImage(temporaryPath)) {
                throw new InvalidDataException("Notification JPEG could not be decoded.");
            }
            File.Move(temporaryPath, artworkPath, true);
            return new Uri(artworkPath, UriKind.Absolute);
        } finally {
            // The inner finally releases the semaphore even if deleting the leftover temp file
            // throws.
            try { if (temporaryPath != null && File.Exists(temporaryPath)) { File.Delete(temporaryPath); } }
            finally { _gate.Release(); }
        }
    }
}
