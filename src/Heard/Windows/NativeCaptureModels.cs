/*
 * Declares two immutable records, one bundling a native listener's endpoints, credentials,
 * sampling and music-detection thresholds and optional location, and one holding just sample
 * length and interval.
 */
using System.Net.Http;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Heard.Windows;

/// <summary>
/// BackgroundMusicAssist is the only parameter with a default, so callers may omit it; Latitude,
/// Longitude and LocationAccuracyMeters may be null.
/// </summary>
internal sealed record NativeListenerContext(
    string IdentifyUrl,
    string HistoryUrl,
    string DiagnosticsUrl,
    string ListenerUrl,
    string ListenerDeviceId,
    string ListenerDeviceName,
    string DeviceToken,
    string AccountToken,
    string RefreshToken,
    long AccountExpiresAt,
    string AccountEmail,
    string CognitoRegion,
    string CognitoClientId,
    int IntervalSeconds,
    int SampleSeconds,
    double Gain,
    double MinimumRms,
    string MusicSensitivityPreset,
    double MusicMinActiveRatio,
    double MusicMinTonalRatio,
    double MusicMinBroadbandRatio,
    double MusicMinContinuousRatio,
    double MusicMaxSpeechRatio,
    double MusicMinConfidence,
    int BusinessDistanceFeet,
    double? Latitude,
    double? Longitude,
    double? LocationAccuracyMeters,
    bool BackgroundMusicAssist = false);

/// <summary>
/// SampleSeconds comes first here, whereas IntervalSeconds precedes it in NativeListenerContext, so
/// positional construction must follow each record's own order.
/// </summary>
internal sealed record NativeSamplingSettings(
    int SampleSeconds,
    int IntervalSeconds);
