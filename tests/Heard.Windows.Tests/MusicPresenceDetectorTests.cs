using Xunit;

namespace Heard.Windows.Tests;

public class MusicPresenceDetectorTests
{
    private static MusicPresenceResult Analyze(byte[] wav, string preset = "balanced", bool assist = false) =>
        MusicPresenceDetector.Analyze(wav, 0.01, new MusicDetectionSettings(preset, 0.5, 0.3, 0.1, 0.05, 0.6, 0.5, assist));

    [Fact]
    public void Music_passes_while_silence_and_a_voice_band_signal_are_rejected()
    {
        var music = Analyze(TestSupport.MusicWav());
        Assert.True(music.HasMusic);
        Assert.StartsWith("Local music gate passed the balanced profile", music.Reason);

        var silence = Analyze(TestSupport.Wav(2));
        Assert.False(silence.HasMusic);
        Assert.Equal("No frames exceeded the audio activity threshold.", silence.Reason);

        var voice = Analyze(TestSupport.Wav(3, (300, 0.2), (600, 0.15), (1200, 0.1), (2400, 0.05)));
        Assert.False(voice.HasMusic);
        Assert.True(voice.SpeechDominated);
        Assert.StartsWith("Local music gate rejected speech-dominant audio", voice.Reason);
    }

    [Fact]
    public void A_wav_that_is_not_16_bit_pcm_or_is_too_short_is_rejected_with_its_reason()
    {
        var eightBit = TestSupport.MusicWav();
        eightBit[34] = 8;
        Assert.Equal("The captured WAV format was not supported by the local detector.", Analyze(eightBit).Reason);
        Assert.Equal("The captured WAV format was not supported by the local detector.", Analyze("RIFF"u8.ToArray()).Reason);

        var tooShort = Analyze(TestSupport.Wav(0.02, (440, 0.5)));
        Assert.False(tooShort.HasMusic);
        Assert.Equal("The captured sample was too short for spectral analysis.", tooShort.Reason);
    }

    [Fact]
    public void Background_music_assist_relaxes_the_gate_and_prefixes_the_reason()
    {
        // Music whose bass and upper tones are quiet under a louder midrange.
        var quietMusic = TestSupport.Wav(3, (110, 0.1), (220, 0.1), (440, 0.15), (660, 0.1), (5000, 0.03));

        Assert.False(Analyze(quietMusic, "conservative").HasMusic);
        var assisted = Analyze(quietMusic, "conservative", assist: true);
        Assert.True(assisted.HasMusic);
        Assert.StartsWith("Conversation assist: Local music gate passed the sensitive profile", assisted.Reason);
    }
}
