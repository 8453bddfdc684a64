namespace Heard.Windows;

/// <summary>
/// Settings consumed by the music/non-music detector: a preset name and its thresholds.
/// </summary>
internal sealed record MusicDetectionSettings(
    string Preset,
    double MinimumActiveRatio,
    double MinimumTonalRatio,
    double MinimumBroadbandRatio,
    double MinimumContinuousRatio,
    double MaximumSpeechRatio,
    double MinimumConfidence,
    bool BackgroundMusicAssist = false);
