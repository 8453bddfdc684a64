using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Xunit;

namespace Heard.Windows.Tests;

public class ListeningTests
{
    private const string SongJson = """{"title":"Song & Co","artist":"Artist","identifiedAt":"2026-12-13T10:00:00Z","artworkUrl":"https://img.example/a.jpg","spotifyUrl":"https://open.spotify.com/track/1"}""";

    private static NativeListeningTiming NextTiming(BlockingCollection<NativeListeningTiming> timings, string phase)
    {
        while (timings.TryTake(out var timing, TimeSpan.FromSeconds(10)))
        {
            if (timing.Phase == phase)
                return timing;
        }
        throw new TimeoutException("No " + phase + " timing arrived.");
    }

    [Fact]
    public async Task A_sample_that_passes_the_gate_is_identified_and_recorded()
    {
        using var server = new IdentifyServer { Answer = SongJson };
        var service = new NativeCaptureService(new HttpClient());
        NativeSongIdentification? announced = null;
        service.SongIdentified += song => announced = song;
        var wav = TestSupport.MusicWav();

        var song = await service.ProcessSampleAsync(wav, TestSupport.Context(server.Url, "passing"), DateTimeOffset.Now, CancellationToken.None);

        Assert.Equal(new NativeSongIdentification("Song & Co", "Artist", "2026-12-13T10:00:00Z", "https://img.example/a.jpg", "https://open.spotify.com/track/1"), song);
        Assert.Same(song, announced);
        var (request, body) = Assert.Single(server.Requests);
        Assert.Equal("POST", request.HttpMethod);
        Assert.Equal("Bearer account-token", request.Headers["Authorization"]);
        Assert.Equal("device-token", request.Headers["X-Device-Token"]);
        var json = JsonDocument.Parse(body).RootElement;
        Assert.Equal(wav, Convert.FromBase64String(json.GetProperty("audio").GetString()!));
        Assert.Equal("device-1", json.GetProperty("listenerDeviceId").GetString());
        Assert.Equal("passing", json.GetProperty("listenerDeviceName").GetString());
        Assert.Equal(51.5, json.GetProperty("latitude").GetDouble());
        Assert.Equal(250, json.GetProperty("businessDistanceFeet").GetInt32());

        var record = Assert.Single(ListeningDiagnosticsStore.ReadRecent(), r => r.DeviceName == "passing");
        Assert.True(record.MusicDetected);
        Assert.StartsWith("Local music gate passed", record.MusicDetectionReason);
        Assert.True(record.ExternalApiCalled);
        Assert.True(record.ExternalApiSucceeded);
        Assert.True(record.SongIdentified);
        Assert.Equal(("Song & Co", "Artist", "identified", wav.Length), (record.SongTitle, record.SongArtist, record.Outcome, record.AudioBytes));
        Assert.True(record.CaptureRms > 0);
    }

    [Fact]
    public async Task A_sample_the_gate_rejects_calls_no_api_and_records_why()
    {
        using var server = new IdentifyServer { Answer = SongJson };
        var service = new NativeCaptureService(new HttpClient());

        var song = await service.ProcessSampleAsync(TestSupport.Wav(2), TestSupport.Context(server.Url, "silent"), DateTimeOffset.Now, CancellationToken.None);

        Assert.Null(song);
        Assert.Empty(server.Requests);
        var record = Assert.Single(ListeningDiagnosticsStore.ReadRecent(), r => r.DeviceName == "silent");
        Assert.False(record.MusicDetected);
        Assert.Equal("No frames exceeded the audio activity threshold.", record.MusicDetectionReason);
        Assert.False(record.ExternalApiCalled);
        Assert.Null(record.ExternalApiSucceeded);
        Assert.Equal("no-music", record.Outcome);
    }

    [Fact]
    public async Task An_answer_without_a_song_is_no_match_and_a_failed_call_is_recorded()
    {
        using var server = new IdentifyServer { Answer = "null" };
        var service = new NativeCaptureService(new HttpClient());

        Assert.Null(await service.ProcessSampleAsync(TestSupport.MusicWav(), TestSupport.Context(server.Url, "no-match"), DateTimeOffset.Now, CancellationToken.None));
        var unreachable = TestSupport.Context("http://127.0.0.1:9/identify", "unreachable");
        await Assert.ThrowsAnyAsync<HttpRequestException>(() => service.ProcessSampleAsync(TestSupport.MusicWav(), unreachable, DateTimeOffset.Now, CancellationToken.None));

        var records = ListeningDiagnosticsStore.ReadRecent();
        var noMatch = Assert.Single(records, r => r.DeviceName == "no-match");
        Assert.Equal((true, true, false, "no-match"), (noMatch.ExternalApiCalled, noMatch.ExternalApiSucceeded, noMatch.SongIdentified, noMatch.Outcome));
        var failed = Assert.Single(records, r => r.DeviceName == "unreachable");
        Assert.Equal((true, false, "api-failed"), (failed.ExternalApiCalled, failed.ExternalApiSucceeded, failed.Outcome));
        Assert.NotEmpty(failed.ErrorMessage);
    }

    [Fact]
    public void The_loop_reports_each_phase_and_takes_a_sampling_change()
    {
        using var server = new IdentifyServer { Answer = SongJson };
        var lengths = new ConcurrentQueue<int>();
        var wav = TestSupport.MusicWav();
        var service = new NativeCaptureService(new HttpClient(), (seconds, _, _) =>
        {
            lengths.Enqueue(seconds);
            return Task.FromResult(wav);
        });
        var timings = new BlockingCollection<NativeListeningTiming>();
        service.TimingChanged += timings.Add;
        service.SetContext(TestSupport.Context(server.Url, "loop") with { IntervalSeconds = 1 });

        service.Start();
        var sampling = NextTiming(timings, "sampling");
        Assert.Equal(sampling.SampleStartedAt!.Value.AddSeconds(1), sampling.SampleEndsAt);
        Assert.Equal("identifying", timings.Take().Phase);
        var waiting = NextTiming(timings, "waiting");
        Assert.Equal("Identified Song & Co by Artist.", waiting.Message);
        Assert.NotNull(waiting.NextSampleAt);
        service.UpdateSampling(new NativeSamplingSettings(2, 1));
        var changed = NextTiming(timings, "sampling");
        service.Stop();

        Assert.Equal((2, 1), (changed.SampleSeconds, changed.IntervalSeconds));
        Assert.Equal("stopped", NextTiming(timings, "stopped").Phase);
        Assert.Equal([1, 2], lengths.Take(2));
        Assert.False(service.IsListening);
    }

    [Fact]
    public void An_expired_account_session_is_refreshed_and_its_token_used()
    {
        using var server = new IdentifyServer { Answer = SongJson };
        var cognitoBodies = new List<string>();
        var handler = new TestHandler(request =>
        {
            if (request.RequestUri!.Host != "cognito-idp.eu-west-1.amazonaws.com")
                return null;
            Assert.Equal("AWSCognitoIdentityProviderService.InitiateAuth", request.Headers.GetValues("X-Amz-Target").Single());
            cognitoBodies.Add(request.Content!.ReadAsStringAsync().Result);
            return new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent("""{"AuthenticationResult":{"AccessToken":"new-token","ExpiresIn":3600,"TokenType":"Bearer"}}""", Encoding.UTF8, "application/json")
            };
        });
        var wav = TestSupport.MusicWav();
        var service = new NativeCaptureService(new HttpClient(handler), (_, _, _) => Task.FromResult(wav));
        var sessions = new BlockingCollection<NativeAccountSession>();
        service.AccountSessionChanged += sessions.Add;
        var timings = new BlockingCollection<NativeListeningTiming>();
        service.TimingChanged += timings.Add;
        service.SetContext(TestSupport.Context(server.Url, "refresh") with { AccountExpiresAt = DateTimeOffset.UtcNow.AddMinutes(-1).ToUnixTimeMilliseconds(), IntervalSeconds = 1 });

        service.Start();
        NextTiming(timings, "waiting");
        NextTiming(timings, "waiting");
        service.Stop();

        Assert.True(sessions.TryTake(out var session));
        Assert.Equal(("new-token", "refresh-token", "listener@example.com"), (session.AccessToken, session.RefreshToken, session.Email));
        Assert.InRange(session.ExpiresAt, DateTimeOffset.UtcNow.AddMinutes(59).ToUnixTimeMilliseconds(), DateTimeOffset.UtcNow.AddMinutes(61).ToUnixTimeMilliseconds());
        var body = JsonDocument.Parse(Assert.Single(cognitoBodies)).RootElement;
        Assert.Equal("REFRESH_TOKEN_AUTH", body.GetProperty("AuthFlow").GetString());
        Assert.Equal("client-id", body.GetProperty("ClientId").GetString());
        Assert.Equal("refresh-token", body.GetProperty("AuthParameters").GetProperty("REFRESH_TOKEN").GetString());
        Assert.True(server.Requests.Count >= 2);
        Assert.All(server.Requests, entry => Assert.Equal("Bearer new-token", entry.Request.Headers["Authorization"]));
    }

    [Fact]
    public void A_busy_microphone_is_reported_with_generic_wording_when_no_owner_is_known()
    {
        var service = new NativeCaptureService(new HttpClient(), (_, _, _) =>
            throw new COMException("Device in use.", unchecked((int)0x8889000A)));
        var timings = new BlockingCollection<NativeListeningTiming>();
        service.TimingChanged += timings.Add;
        service.SetContext(TestSupport.Context("http://127.0.0.1:9/identify", "busy") with { IntervalSeconds = 60 });

        service.Start();
        var error = NextTiming(timings, "error");
        service.Stop();

        Assert.Equal("Another app is using the microphone. Close it, and listening will try again.", error.Message);
        var record = Assert.Single(ListeningDiagnosticsStore.ReadRecent(), r => r.DeviceName == "busy");
        Assert.Equal(("capture-failed", error.Message, false), (record.Outcome, record.ErrorMessage, record.ExternalApiCalled));
        using var log = new FileStream(AppLog.CurrentLogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        Assert.Contains("Windows did not disclose another active microphone application", new StreamReader(log).ReadToEnd());
    }
}
