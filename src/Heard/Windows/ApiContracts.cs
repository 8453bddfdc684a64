/*
 * Declares three records: a song identification, an account session's tokens and expiry, and a
 * listening cycle's phase, sample times and intervals.
 */
using System;

namespace Heard.Windows;

/// <summary>
/// SpotifyUrl and SourceArtworkUrl default to empty strings rather than null, so callers may omit
/// them.
/// </summary>
internal sealed record NativeSongIdentification(
    string Title,
    string Artist,
    string IdentifiedAt,
    string ArtworkUrl,
    string SpotifyUrl = "",
    string SourceArtworkUrl = "");

internal sealed record NativeAccountSession(
    string AccessToken,
    string RefreshToken,
    long ExpiresAt,
    string Email);

internal sealed record NativeListeningTiming(
    string Phase,
    DateTimeOffset UpdatedAt,
    DateTimeOffset? SampleStartedAt,
    DateTimeOffset? SampleEndsAt,
    DateTimeOffset? NextSampleAt,
    int SampleSeconds,
    int IntervalSeconds,
    string Message);
