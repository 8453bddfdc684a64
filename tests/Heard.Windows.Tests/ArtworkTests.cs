using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace Heard.Windows.Tests;

public class ArtworkTests
{
    private readonly string Directory = Path.Combine(TestSupport.DataHome, "artwork-" + Guid.NewGuid().ToString("N"));

    private NotificationArtworkCache Cache(TestHandler handler) => new(
        new HttpClient(handler),
        Directory,
        stream => [.. new BinaryReader(stream).ReadBytes(16).Reverse()],
        path => File.ReadAllBytes(path) is [.., 0xFF]);

    private static TestHandler Serve(Func<HttpContent> content) =>
        new(_ => new HttpResponseMessage(HttpStatusCode.OK) { Content = content() });

    [Fact]
    public async Task A_source_that_is_not_https_is_refused_before_any_download()
    {
        var handler = Serve(() => new ByteArrayContent([0xFF]));

        await Assert.ThrowsAsync<ArgumentException>(() => Cache(handler).GetAsync(new Uri("http://img.example/a.jpg"), CancellationToken.None));

        Assert.Empty(handler.Answered);
    }

    [Fact]
    public async Task A_download_is_encoded_validated_and_cached_in_one_file_per_url()
    {
        var handler = Serve(() => new ByteArrayContent([0xFF, 1, 2]));
        var cache = Cache(handler);
        var source = new Uri("https://img.example/cover.jpg");

        var first = await cache.GetAsync(source, CancellationToken.None);
        var again = await cache.GetAsync(source, CancellationToken.None);
        var other = await cache.GetAsync(new Uri("https://img.example/other.jpg"), CancellationToken.None);

        Assert.Equal(first, again);
        Assert.NotEqual(first, other);
        Assert.Equal(2, handler.Answered.Count);
        Assert.Equal(Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(source.AbsoluteUri))) + ".jpg", Path.GetFileName(first!.LocalPath));
        Assert.Equal([2, 1, 0xFF], File.ReadAllBytes(first.LocalPath));
        Assert.Equal(2, System.IO.Directory.GetFiles(Directory).Length);
    }

    [Fact]
    public async Task An_encoding_that_does_not_validate_leaves_no_file()
    {
        var cache = Cache(Serve(() => new ByteArrayContent([1, 2, 0xFF])));

        await Assert.ThrowsAsync<InvalidDataException>(() => cache.GetAsync(new Uri("https://img.example/broken.jpg"), CancellationToken.None));

        Assert.DoesNotContain(System.IO.Directory.GetFiles(Directory), path => path.Contains(".download"));
    }

    [Theory]
    [InlineData(5 * 1024 * 1024, true, true)]
    [InlineData(5 * 1024 * 1024 + 1, true, false)]
    [InlineData(5 * 1024 * 1024 + 1, false, false)]
    public async Task The_5_MiB_download_limit_holds_with_or_without_a_declared_length(int size, bool declared, bool accepted)
    {
        var cache = Cache(Serve(() =>
        {
            var bytes = new byte[size];
            bytes[0] = 0xFF;
            var content = new ByteArrayContent(bytes);
            if (!declared)
                content.Headers.ContentLength = null;
            return content;
        }));

        var load = cache.GetAsync(new Uri($"https://img.example/{size}-{declared}.jpg"), CancellationToken.None);

        if (accepted)
            Assert.NotNull(await load);
        else
            Assert.Equal("Notification artwork exceeds the download limit.", (await Assert.ThrowsAsync<InvalidDataException>(() => load)).Message);
    }

    [Fact]
    public async Task Sources_keep_distinct_https_urls_and_a_failing_source_falls_through()
    {
        var sources = ArtworkSources.Https(" https://a.example/1.jpg ", "http://b.example/2.jpg", null, "https://a.example/1.jpg", "https://c.example/3.jpg");
        Assert.Equal(["https://a.example/1.jpg", "https://c.example/3.jpg"], sources.Select(uri => uri.AbsoluteUri));
        Assert.Equal("x", ArtworkSources.First(null, " ", " x "));

        var failures = new List<Exception>();
        var loaded = await ArtworkSources.TryLoadAsync(sources,
            (uri, _) => uri.Host == "a.example" ? throw new HttpRequestException("down") : Task.FromResult<Uri?>(uri),
            CancellationToken.None,
            failures.Add);

        Assert.Equal(sources[1], loaded);
        Assert.Equal("down", Assert.Single(failures).Message);
    }
}
