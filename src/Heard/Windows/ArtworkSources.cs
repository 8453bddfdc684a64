using System.Net.Http;

namespace Heard.Windows;

internal static class ArtworkSources
{
    internal static string First(params string?[] candidates)
    {
        // Returns the first candidate that has text, trimmed. Returns an empty string when there
        // is none.
        return candidates.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? "";
    }

    internal static Uri[] Https(params string?[] candidates)
    {
        // Keeps only absolute https URLs, dropping duplicates but keeping the original order.
        return candidates
            .Select(value => Uri.TryCreate(value?.Trim(), UriKind.Absolute, out var uri) &&
                             uri.Scheme == Uri.UriSchemeHttps
                ? uri
                : null)
            .OfType<Uri>()
            .Distinct()
            .ToArray();
    }

    internal static async Task<Uri?> TryLoadAsync(
        IEnumerable<Uri> sources,
        Func<Uri, CancellationToken, Task<Uri?>> load,
        CancellationToken token,
        Action<Exception>? onFailure = null)
    {
        foreach (var source in sources)
        {
            try
            {
                // The first source that loads without throwing wins, even when it returns null.
                return await load(source, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                onFailure?.Invoke(ex);
            }
        }
        return null;
    }
}
