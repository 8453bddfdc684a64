using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace Heard.Windows;

/// <summary>
/// The native listening loop: capture a sample from the default microphone, gate it locally for
/// music, send a sample that passes to the identification API, then wait the interval. Each
/// cycle appends one diagnostic record and each phase is reported as a timing.
/// </summary>
internal sealed class NativeCaptureService : IDisposable
{
    // AUDCLNT_E_DEVICE_IN_USE: another program holds the microphone in exclusive mode.
    private const int DeviceInUse = unchecked((int)0x8889000A);
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _client;
    private readonly Func<int, double, CancellationToken, Task<byte[]>> _capture;
    private readonly object _gate = new();
    private NativeListenerContext? _context;
    private CancellationTokenSource? _loop;

    public event Action<NativeListeningTiming>? TimingChanged;
    public event Action<NativeSongIdentification>? SongIdentified;
    public event Action<NativeAccountSession>? AccountSessionChanged;

    /// <summary>
    /// Without a capture function the default microphone is recorded through WASAPI.
    /// </summary>
    internal NativeCaptureService(HttpClient client, Func<int, double, CancellationToken, Task<byte[]>>? capture = null)
    {
        _client = client;
        _capture = capture ?? CaptureMicrophoneAsync;
    }

    public bool IsListening
    {
        get { lock (_gate) return _loop is not null; }
    }

    public void SetContext(NativeListenerContext context)
    {
        lock (_gate) _context = context;
    }

    /// <summary>
    /// The running loop reads the context at the start of each cycle, so the new lengths apply
    /// from the next sample on.
    /// </summary>
    public void UpdateSampling(NativeSamplingSettings sampling)
    {
        lock (_gate)
        {
            if (_context is not null)
            {
                _context = _context with
                {
                    SampleSeconds = sampling.SampleSeconds,
                    IntervalSeconds = sampling.IntervalSeconds
                };
            }
        }
    }

    public void Start()
    {
        CancellationTokenSource loop;
        lock (_gate)
        {
            if (_loop is not null)
                return;
            if (_context is null)
            {
                AppLog.Warning("Listening was requested before the page handed over a listener context.");
                return;
            }
            _loop = loop = new CancellationTokenSource();
        }
        AppLog.Info("Native listening started.");
        _ = Task.Run(() => RunAsync(loop.Token));
    }

    public void Stop()
    {
        lock (_gate)
        {
            _loop?.Cancel();
            _loop = null;
        }
    }

    public void Dispose() => Stop();

    private NativeListenerContext CurrentContext()
    {
        lock (_gate) return _context!;
    }

    private async Task RunAsync(CancellationToken token)
    {
        var context = CurrentContext();
        while (!token.IsCancellationRequested)
        {
            context = CurrentContext();
            var started = DateTimeOffset.Now;
            Publish("sampling", context, started, started.AddSeconds(context.SampleSeconds), null, "Listening for music.");
            string phase = "waiting", message;
            try
            {
                var song = await RunCycleAsync(context, started, token);
                message = song is null ? "No song was identified in this sample." : $"Identified {song.Title} by {song.Artist}.";
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                phase = "error";
                message = ex.Message;
            }
            var next = DateTimeOffset.Now.AddSeconds(context.IntervalSeconds);
            Publish(phase, context, started, null, next, message);
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(context.IntervalSeconds), token);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
        AppLog.Info("Native listening stopped.");
        Publish("stopped", context, null, null, null, "Listening stopped.");
    }

    /// <summary>
    /// One capture and its processing. A failed capture is recorded here; everything after the
    /// capture is recorded by ProcessSampleAsync.
    /// </summary>
    private async Task<NativeSongIdentification?> RunCycleAsync(NativeListenerContext context, DateTimeOffset started, CancellationToken token)
    {
        byte[] wav;
        try
        {
            wav = await _capture(context.SampleSeconds, context.Gain, token);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            var message = ex.HResult == DeviceInUse ? DescribeBusyMicrophone() : "The microphone could not be recorded: " + ex.Message;
            AppLog.Error(message, ex);
            ListeningDiagnosticsStore.Append(Record(context, started, 0, 0, null, false, null, null, "capture-failed", message));
            throw new InvalidOperationException(message, ex);
        }
        return await ProcessSampleAsync(wav, context, started, token);
    }

    private static string DescribeBusyMicrophone()
    {
        AppLog.Warning("Microphone owners: " + MicrophoneOwnerDetector.DescribeActiveOwnersForLog());
        var owners = MicrophoneOwnerDetector.DescribeActiveOwners();
        return owners.Length == 0
            ? "Another app is using the microphone. Close it, and listening will try again."
            : $"The microphone is in use by {owners}. Close it, and listening will try again.";
    }

    /// <summary>
    /// Gates a captured WAV for music and, when it passes, asks the identification API. Appends
    /// the cycle's diagnostic record and returns the song, or null for no music or no match.
    /// </summary>
    internal async Task<NativeSongIdentification?> ProcessSampleAsync(byte[] wav, NativeListenerContext context, DateTimeOffset started, CancellationToken token)
    {
        var music = MusicPresenceDetector.Analyze(wav, context.MinimumRms, new MusicDetectionSettings(
            context.MusicSensitivityPreset,
            context.MusicMinActiveRatio,
            context.MusicMinTonalRatio,
            context.MusicMinBroadbandRatio,
            context.MusicMinContinuousRatio,
            context.MusicMaxSpeechRatio,
            context.MusicMinConfidence,
            context.BackgroundMusicAssist));
        if (!music.HasMusic)
        {
            ListeningDiagnosticsStore.Append(Record(context, started, wav.Length, music.Rms, music, false, null, null, "no-music", ""));
            return null;
        }

        Publish("identifying", context, started, DateTimeOffset.Now, null, "Identifying the song.");
        NativeSongIdentification? song;
        try
        {
            context = await EnsureAccountSessionAsync(context, token);
            song = await IdentifyAsync(wav, context, token);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !token.IsCancellationRequested)
        {
            AppLog.Error("Song identification failed.", ex);
            ListeningDiagnosticsStore.Append(Record(context, started, wav.Length, music.Rms, music, true, false, null, "api-failed", ex.Message));
            throw;
        }
        ListeningDiagnosticsStore.Append(Record(context, started, wav.Length, music.Rms, music, true, true, song, song is null ? "no-match" : "identified", ""));
        if (song is not null)
        {
            SongIdentified?.Invoke(song);
        }
        return song;
    }

    private async Task<NativeSongIdentification?> IdentifyAsync(byte[] wav, NativeListenerContext context, CancellationToken token)
    {
        var body = new JsonObject
        {
            ["audio"] = Convert.ToBase64String(wav),
            ["audioFormat"] = "wav",
            ["listenerDeviceId"] = context.ListenerDeviceId,
            ["listenerDeviceName"] = context.ListenerDeviceName,
            ["latitude"] = context.Latitude,
            ["longitude"] = context.Longitude,
            ["locationAccuracyMeters"] = context.LocationAccuracyMeters,
            ["businessDistanceFeet"] = context.BusinessDistanceFeet
        };
        using var request = new HttpRequestMessage(HttpMethod.Post, context.IdentifyUrl)
        {
            Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json")
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", context.AccountToken);
        request.Headers.Add("X-Device-Token", context.DeviceToken);
        using var response = await _client.SendAsync(request, token);
        response.EnsureSuccessStatusCode();
        var answer = await response.Content.ReadAsStringAsync(token);
        // No content, null or a song without a title is no match.
        var song = string.IsNullOrWhiteSpace(answer) ? null : JsonSerializer.Deserialize<NativeSongIdentification>(answer, JsonOptions);
        return string.IsNullOrWhiteSpace(song?.Title) ? null : song;
    }

    /// <summary>
    /// AccountExpiresAt is in Unix milliseconds. Once it is reached, the account token is renewed
    /// at the Cognito user pool with the refresh token (REFRESH_TOKEN_AUTH), kept for the
    /// following cycles and handed to the page.
    /// </summary>
    private async Task<NativeListenerContext> EnsureAccountSessionAsync(NativeListenerContext context, CancellationToken token)
    {
        if (string.IsNullOrEmpty(context.RefreshToken) ||
            DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() < context.AccountExpiresAt)
        {
            return context;
        }
        AppLog.Info("The account session expired; refreshing it.");
        var body = new JsonObject
        {
            ["AuthFlow"] = "REFRESH_TOKEN_AUTH",
            ["ClientId"] = context.CognitoClientId,
            ["AuthParameters"] = new JsonObject { ["REFRESH_TOKEN"] = context.RefreshToken }
        };
        using var request = new HttpRequestMessage(HttpMethod.Post, $"https://cognito-idp.{context.CognitoRegion}.amazonaws.com/")
        {
            Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/x-amz-json-1.1")
        };
        request.Headers.Add("X-Amz-Target", "AWSCognitoIdentityProviderService.InitiateAuth");
        using var response = await _client.SendAsync(request, token);
        response.EnsureSuccessStatusCode();
        var result = JsonNode.Parse(await response.Content.ReadAsStringAsync(token))?["AuthenticationResult"]
            ?? throw new InvalidDataException("The user pool returned no authentication result.");
        // The user pool returns a new refresh token only when it rotates them.
        var session = new NativeAccountSession(
            result["AccessToken"]!.GetValue<string>(),
            result["RefreshToken"]?.GetValue<string>() ?? context.RefreshToken,
            DateTimeOffset.UtcNow.AddSeconds(result["ExpiresIn"]!.GetValue<int>()).ToUnixTimeMilliseconds(),
            context.AccountEmail);
        NativeListenerContext Renew(NativeListenerContext value) => value with
        {
            AccountToken = session.AccessToken,
            RefreshToken = session.RefreshToken,
            AccountExpiresAt = session.ExpiresAt
        };
        lock (_gate)
        {
            if (_context is not null)
            {
                _context = Renew(_context);
            }
        }
        AccountSessionChanged?.Invoke(session);
        return Renew(context);
    }

    private static ListeningDiagnosticRecord Record(
        NativeListenerContext context,
        DateTimeOffset started,
        int audioBytes,
        double rms,
        MusicPresenceResult? music,
        bool apiCalled,
        bool? apiSucceeded,
        NativeSongIdentification? song,
        string outcome,
        string error) => new(
        Guid.NewGuid().ToString("N"),
        started,
        DateTimeOffset.Now,
        context.SampleSeconds,
        audioBytes,
        rms,
        music?.HasMusic,
        music?.Confidence,
        music?.Reason ?? "",
        apiCalled,
        apiSucceeded,
        song is not null,
        song?.Title ?? "",
        song?.Artist ?? "",
        outcome,
        error,
        context.ListenerDeviceName);

    private void Publish(string phase, NativeListenerContext context, DateTimeOffset? startedAt, DateTimeOffset? endsAt, DateTimeOffset? nextAt, string message)
    {
        TimingChanged?.Invoke(new NativeListeningTiming(
            phase,
            DateTimeOffset.Now,
            startedAt,
            endsAt,
            nextAt,
            context.SampleSeconds,
            context.IntervalSeconds,
            message));
    }

    /// <summary>
    /// Records the default microphone for the given seconds and returns 16-bit PCM WAV with the
    /// gain applied (clipped at full scale).
    /// </summary>
    private static async Task<byte[]> CaptureMicrophoneAsync(int seconds, double gain, CancellationToken token)
    {
        using var capture = new WasapiCapture();
        using var recorded = new MemoryStream();
        var stopped = new TaskCompletionSource<Exception?>(TaskCreationOptions.RunContinuationsAsynchronously);
        capture.DataAvailable += (_, e) => recorded.Write(e.Buffer, 0, e.BytesRecorded);
        capture.RecordingStopped += (_, e) => stopped.TrySetResult(e.Exception);
        capture.StartRecording();
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(seconds), token);
        }
        finally
        {
            capture.StopRecording();
        }
        if (await stopped.Task is { } error)
        {
            throw error;
        }
        recorded.Position = 0;
        var source = new RawSourceWaveStream(recorded, capture.WaveFormat);
        using var wav = new MemoryStream();
        WaveFileWriter.WriteWavFileToStream(wav, new SampleToWaveProvider16(source.ToSampleProvider()) { Volume = (float)gain });
        return wav.ToArray();
    }
}
