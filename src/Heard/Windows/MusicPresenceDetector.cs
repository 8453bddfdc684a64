/*
 * Decodes a 16-bit PCM WAV byte array into mono floats and decides whether the audio holds music.
 * It slides a Hamming-windowed 2048-point FFT across up to 480 evenly spaced frames and labels
 * each loud-enough frame as tonal, broadband tonal or speech-like, using band energy ratios,
 * spectral flatness, crest, centroid and zero-crossing rate. Analyze first picks preset
 * thresholds, then collects per-frame counts and sums and turns them into ratios and averages. It
 * blends those into a weighted confidence score and reports music only if every gate passes and
 * speech does not dominate. TryReadPcm16Wave must succeed before any analysis, and Empty builds
 * the zero result for early exits.
 */
using System.Buffers.Binary;
using NAudio.Dsp;

namespace Heard.Windows;

// A bounded local spectral gate that decides whether a captured sample contains music:
// - tonal frames that also carry energy in the bass (60-180 Hz) and upper presence (4-10 kHz)
//   bands and outside the 180-4000 Hz voice band count as broadband tonal;
// - a continuous run of broadband tonal frames distinguishes music from isolated or
//   intermittent sounds;
// - voice-band-heavy frames lacking that broadband support count as speech-like and can veto
//   the result.
// No PCM is transmitted, persisted, or attached to diagnostics.
internal sealed record MusicPresenceResult(
    bool HasMusic,
    double Confidence,
    string Reason,
    int FramesAnalyzed,
    double Rms,
    double ActiveFrameRatio,
    double TonalFrameRatio,
    double BroadbandTonalFrameRatio,
    double LongestBroadbandTonalRunRatio,
    double SpeechLikeFrameRatio,
    bool SpeechDominated,
    double SpectralFlatness,
    double SpectralCrest,
    double SpectralCentroidHz,
    double MusicBandEnergyRatio,
    double VoiceBandEnergyRatio,
    double OutsideVoiceBandEnergyRatio,
    double BassEnergyRatio,
    double UpperPresenceEnergyRatio);

internal static class MusicPresenceDetector
{
    /// <summary>
    /// FftSize and FftPower must agree (2^11 = 2048), because the NAudio FFT call below takes the
    /// exponent rather than the length.
    /// </summary>
    private const int FftSize = 2048;
    private const int FftPower = 11;
    /// <summary>
    /// A hop of half a frame sets the nominal frame count for 50% overlap; at 48 kHz one
    /// 2048-sample frame spans about 42.7 ms.
    /// </summary>
    private const int HopSize = 1024;
    /// <summary>
    /// Caps the work per call; a longer sample is covered by spreading these frames across its
    /// whole length rather than by analysing it contiguously.
    /// </summary>
    private const int MaximumFrames = 480;

    public static MusicPresenceResult Analyze(
        byte[] wavBytes,
        double configuredMinimumRms,
        MusicDetectionSettings settings)
    {
        if (!TryReadPcm16Wave(wavBytes, out var samples, out var sampleRate))
            return Empty("The captured WAV format was not supported by the local detector.");

        if (samples.Length < FftSize)
            return Empty("The captured sample was too short for spectral analysis.");

        // Example: 48,000 samples gives 1 + 45952 / 1024 = 1 + 44 = 45 frames, and a sample
        // exactly FftSize long gives one frame.
        var frames = Math.Min(MaximumFrames, 1 + (samples.Length - FftSize) / HopSize);
        // The activity floor never drops below 0.0015 RMS on a full-scale-1.0 signal, even when
        // the configured minimum is lower or zero.
        var activeRmsThreshold = Math.Max(0.0015, configuredMinimumRms);
        // A null, blank or unknown preset falls back to sensitive; "balanced" and "custom" both
        // take the default arm of every switch below.
        var preset = (settings.Preset ?? string.Empty).Trim().ToLowerInvariant();
        if (preset is not ("sensitive" or "balanced" or "conservative" or "custom"))
            preset = "sensitive";
        // Assist forces the sensitive values first, and the block after the switches then loosens
        // several of them further.
        if (settings.BackgroundMusicAssist)
            preset = "sensitive";

        // Configured ratios are held to fixed ranges, so a setting of zero or above one still
        // leaves each gate in force.
        var minimumActiveRatio = Math.Clamp(settings.MinimumActiveRatio, 0.2, 0.9);
        var minimumTonalRatio = Math.Clamp(settings.MinimumTonalRatio, 0.1, 0.8);
        var minimumBroadbandRatio = Math.Clamp(settings.MinimumBroadbandRatio, 0.03, 0.6);
        var minimumContinuousRatio = Math.Clamp(settings.MinimumContinuousRatio, 0.01, 0.25);
        var maximumSpeechRatio = Math.Clamp(settings.MaximumSpeechRatio, 0.2, 0.9);
        var minimumConfidence = Math.Clamp(settings.MinimumConfidence, 0.25, 0.85);
        var flatnessCeiling = preset switch { "sensitive" => 0.64, "conservative" => 0.55, _ => 0.60 };
        var crestFloor = preset switch { "sensitive" => 4.2, "conservative" => 6.0, _ => 5.0 };
        var bassEnergyFloor = preset switch { "sensitive" => 0.003, "conservative" => 0.010, _ => 0.006 };
        var upperPresenceEnergyFloor = preset switch { "sensitive" => 0.010, "conservative" => 0.030, _ => 0.018 };
        var outsideVoiceEnergyFloor = preset switch { "sensitive" => 0.04, "conservative" => 0.09, _ => 0.06 };
        var minimumAverageCrest = preset switch { "sensitive" => 4.3, "conservative" => 6.0, _ => 5.0 };
        var speechVoiceBandFloor = preset switch { "sensitive" => 0.78, "conservative" => 0.68, _ => 0.72 };
        var speechPenaltyWeight = preset switch { "sensitive" => 0.16, "conservative" => 0.36, _ => 0.24 };
        // Background-music assist relaxes the thresholds so quieter music under a conversation
        // can still pass.
        if (settings.BackgroundMusicAssist)
        {
            // Min and Max only loosen here, so an already looser configured value is kept; the
            // energy floors, crest minimum and penalty weight are simply overwritten.
            minimumActiveRatio = Math.Min(minimumActiveRatio, 0.30);
            minimumTonalRatio = Math.Min(minimumTonalRatio, 0.12);
            minimumBroadbandRatio = Math.Min(minimumBroadbandRatio, 0.030);
            minimumContinuousRatio = Math.Min(minimumContinuousRatio, 0.010);
            maximumSpeechRatio = Math.Max(maximumSpeechRatio, 0.9);
            minimumConfidence = Math.Min(minimumConfidence, 0.25);
            outsideVoiceEnergyFloor = 0.025;
            upperPresenceEnergyFloor = 0.006;
            bassEnergyFloor = 0.0015;
            minimumAverageCrest = 3.6;
            speechPenaltyWeight = 0.06;
        }

        // One buffer is reused for every frame; the FFT works in place, so the inner loop rewrites
        // every element before each transform.
        var fftBuffer = new Complex[FftSize];
        double totalEnergy = 0;
        int totalSamples = 0;
        int activeFrames = 0;
        int tonalFrames = 0;
        int broadbandTonalFrames = 0;
        int currentContinuousRun = 0;
        int longestContinuousRun = 0;
        int speechLikeFrames = 0;
        double flatnessSum = 0;
        double crestSum = 0;
        double centroidSum = 0;
        double musicEnergyRatioSum = 0;
        double voiceEnergyRatioSum = 0;
        double outsideVoiceEnergyRatioSum = 0;
        double bassEnergyRatioSum = 0;
        double upperPresenceEnergyRatioSum = 0;
        // analyzableFrames counts every frame that fits, quiet ones included, while most averages
        // below divide by activeFrames instead.
        int analyzableFrames = 0;

        for (var frame = 0; frame < frames; frame++)
        {
            // Spread the analysed frames evenly across the whole sample.
            var offset = frames == 1 ? 0 : (int)((long)frame * (samples.Length - FftSize) / (frames - 1));
            if (offset + FftSize > samples.Length) break;

            double energy = 0;
            int zeroCrossings = 0;
            // Seeding previous with the first sample, together with the i > 0 test, means only the
            // 2047 transitions inside the frame are counted.
            var previous = samples[offset];
            for (var i = 0; i < FftSize; i++)
            {
                var sample = samples[offset + i];
                energy += sample * sample;
                // A crossing is a change between non-negative and negative, so zero counts on the
                // positive side.
                if (i > 0 && sample >= 0 != previous >= 0) zeroCrossings++;
                previous = sample;
                // The window shapes only the FFT input; energy and zero crossings use the raw
                // samples.
                fftBuffer[i].X = (float)(sample * FastFourierTransform.HammingWindow(i, FftSize));
                fftBuffer[i].Y = 0;
            }

            totalEnergy += energy;
            totalSamples += FftSize;
            analyzableFrames++;
            var frameRms = Math.Sqrt(energy / FftSize);
            // Quiet frames still count as analyzable and add to total energy, but they break the
            // continuous run and skip the FFT and every feature sum.
            if (frameRms < activeRmsThreshold)
            {
                currentContinuousRun = 0;
                continue;
            }

            activeFrames++;
            FastFourierTransform.FFT(true, FftPower, fftBuffer);

            double total = 0, peak = 0, logSum = 0;
            double musicBandEnergy = 0, voiceBandEnergy = 0, weighted = 0;
            double bassEnergy = 0, upperPresenceEnergy = 0;
            int bins = 0;
            // Bin 0 (DC) and the bins at and above the Nyquist index are never read.
            for (var bin = 1; bin < FftSize / 2; bin++)
            {
                // Example: at 48 kHz each bin spans 48000 / 2048 ≈ 23.4 Hz, so bin 3 (≈70.3 Hz)
                // lands in the bass band and bin 171 (≈4008 Hz) in upper presence.
                var frequency = bin * sampleRate / (double)FftSize;
                // Only 30 Hz to 16 kHz, or to Nyquist if that is lower, enters any sum.
                if (frequency < 30 || frequency > Math.Min(16000, sampleRate / 2.0)) continue;
                // Frequency, not raw DFT bin index, determines a band.
                double power = fftBuffer[bin].X * fftBuffer[bin].X + fftBuffer[bin].Y * fftBuffer[bin].Y + 1e-15;
                total += power;
                weighted += frequency * power;
                // The 1e-15 added to each power keeps this logarithm finite for empty bins.
                logSum += Math.Log(power);
                peak = Math.Max(peak, power);
                // Music band 60-10000 Hz, voice band 180-4000 Hz, bass 60-180 Hz and
                // upper presence 4-10 kHz.
                if (frequency is >= 60 and <= 10_000) musicBandEnergy += power;
                // The voice band wins first, and bass and upper presence never overlap it, while
                // the music band overlaps all three; energy from 30 to 60 Hz and above 10 kHz
                // counts only toward the total.
                if (frequency is >= 180 and <= 4000) voiceBandEnergy += power;
                else if (frequency is >= 60 and < 180) bassEnergy += power;
                else if (frequency is > 4000 and <= 10_000) upperPresenceEnergy += power;
                bins++;
            }

            // Guards the divisions below; a frame with no in-range bins breaks the run the same
            // way a quiet frame does.
            if (total <= 0 || bins == 0)
            {
                currentContinuousRun = 0;
                continue;
            }

            var arithmeticMean = total / bins;
            var geometricMean = Math.Exp(logSum / bins);
            // Flatness is the geometric over the arithmetic mean of bin power, in (0, 1]: near 1
            // for a flat, noise-like spectrum and low for a peaky one.
            var flatness = geometricMean / arithmeticMean;
            // Crest compares the strongest bin with the mean bin, so a single dominant partial
            // raises it.
            var crest = peak / arithmeticMean;
            var centroid = weighted / total;
            var musicBandRatio = musicBandEnergy / total;
            var voiceBandRatio = voiceBandEnergy / total;
            // Everything in range but outside 180-4000 Hz counts here, including the 30-60 Hz and
            // above-10 kHz energy that no named band takes.
            var outsideVoiceRatio = Math.Clamp(1.0 - voiceBandRatio, 0.0, 1.0);
            var zeroCrossingRate = zeroCrossings / (double)(FftSize - 1);
            // A frame is tonal only if all five tests hold; the music-band share must exceed 70%
            // of the in-range energy.
            var tonal = flatness < flatnessCeiling && crest > crestFloor && musicBandRatio > 0.7 &&
                        centroid is >= 70 and <= 9500 && zeroCrossingRate is >= 0.002 and <= 0.42;
            if (tonal) tonalFrames++;

            // Broadband tonal adds the preset bass, upper-presence and outside-voice floors on top
            // of the tonal tests.
            var broadbandTonal = tonal && bassEnergy / total >= bassEnergyFloor &&
                                 upperPresenceEnergy / total >= upperPresenceEnergyFloor &&
                                 outsideVoiceRatio >= outsideVoiceEnergyFloor;
            if (broadbandTonal)
            {
                broadbandTonalFrames++;
                currentContinuousRun++;
                // The longest run records the most consecutive broadband tonal frames; any quiet,
                // unusable or non-broadband frame resets the current run.
                longestContinuousRun = Math.Max(longestContinuousRun, currentContinuousRun);
            }
            else
            {
                currentContinuousRun = 0;
            }

            // Voice-band-heavy frames that lack broadband music support count as speech-like.
            var speechLike = voiceBandRatio >= speechVoiceBandFloor &&
                             centroid is >= 120 and <= 4200 &&
                             zeroCrossingRate is >= 0.006 and <= 0.32 &&
                             (bassEnergy / total < bassEnergyFloor * 1.8 ||
                              upperPresenceEnergy / total < upperPresenceEnergyFloor * 1.8 ||
                              outsideVoiceRatio < outsideVoiceEnergyFloor * 1.4);
            if (speechLike)
            {
                speechLikeFrames++;
            }

            // These sums grow only for active frames that reached feature extraction, matching the
            // activeFrames divisor used for the averages.
            flatnessSum += flatness;
            crestSum += crest;
            centroidSum += centroid;
            musicEnergyRatioSum += musicBandRatio;
            voiceEnergyRatioSum += voiceBandRatio;
            outsideVoiceEnergyRatioSum += outsideVoiceRatio;
            bassEnergyRatioSum += bassEnergy / total;
            upperPresenceEnergyRatioSum += upperPresenceEnergy / total;
        }

        // analyzableFrames can be zero only if the bounds check ends the loop on its first frame.
        if (analyzableFrames == 0 || totalSamples == 0)
            return Empty("No analyzable audio frames were found.");

        // Overall RMS includes quiet frames, and overlapping frames add some samples more than
        // once.
        var rms = Math.Sqrt(totalEnergy / totalSamples);
        var activityRatio = (double)activeFrames / analyzableFrames;
        // With no active frames every spectral average would divide by zero, so a fixed result is
        // returned with flatness set to 1, as in Empty.
        if (activeFrames == 0)
            return new MusicPresenceResult(false, 0, "No frames exceeded the audio activity threshold.", analyzableFrames, rms, activityRatio, 0, 0, 0, 0, false, 1, 0, 0, 0, 0, 0, 0, 0);

        var tonalRatioActive = (double)tonalFrames / activeFrames;
        var broadbandTonalRatio = (double)broadbandTonalFrames / activeFrames;
        // The run is measured against analyzable frames, not active ones, so quiet stretches
        // dilute it.
        var longestRunRatio = (double)longestContinuousRun / analyzableFrames;
        var speechLikeRatio = (double)speechLikeFrames / activeFrames;
        var averageFlatness = flatnessSum / activeFrames;
        var averageCrest = crestSum / activeFrames;
        var averageCentroid = centroidSum / activeFrames;
        var musicEnergyRatio = musicEnergyRatioSum / activeFrames;
        var voiceEnergyRatio = voiceEnergyRatioSum / activeFrames;
        var outsideVoiceEnergyRatio = outsideVoiceEnergyRatioSum / activeFrames;
        var bassEnergyRatio = bassEnergyRatioSum / activeFrames;
        var upperPresenceEnergyRatio = upperPresenceEnergyRatioSum / activeFrames;
        // && binds tighter than ||: speech dominates either when speech-like frames are frequent
        // and broadband tonal frames scarce, or, under the conservative preset only, when the
        // averaged bands are voice-heavy.
        var speechDominated = speechLikeRatio >= maximumSpeechRatio && broadbandTonalRatio < minimumBroadbandRatio ||
                              preset == "conservative" && voiceEnergyRatio >= 0.76 &&
                              outsideVoiceEnergyRatio <= 0.24 && bassEnergyRatio < 0.025 &&
                              upperPresenceEnergyRatio < 0.055;

        // The positive weights sum to 1.0, and each term saturates a little above its gate; e.g.
        // with minimumActiveRatio 0.5, activity saturates at 0.7, so 0.35 activity adds 0.16 * 0.5
        // = 0.08. The speech term can then subtract up to speechPenaltyWeight before the final
        // clamp.
        var confidence = Math.Clamp(
            0.16 * Clamp01(activityRatio / Math.Min(1.0, minimumActiveRatio + 0.2)) +
            0.20 * Clamp01(tonalRatioActive / Math.Min(1.0, minimumTonalRatio + 0.2)) +
            0.34 * Clamp01(broadbandTonalRatio / Math.Min(1.0, minimumBroadbandRatio + 0.18)) +
            0.10 * Clamp01(longestRunRatio / Math.Min(1.0, minimumContinuousRatio * 2)) +
            0.06 * Clamp01(bassEnergyRatio / Math.Max(0.02, bassEnergyFloor * 4)) +
            0.06 * Clamp01(upperPresenceEnergyRatio / Math.Max(0.05, upperPresenceEnergyFloor * 3)) +
            0.08 * Clamp01(outsideVoiceEnergyRatio / Math.Max(0.18, outsideVoiceEnergyFloor * 2.5)) -
            speechPenaltyWeight * Clamp01(speechLikeRatio / maximumSpeechRatio),
            0.0, 1.0);

        // Every gate must hold; a high confidence alone cannot pass a sample that fails any single
        // threshold.
        var hasMusic = activityRatio >= minimumActiveRatio &&
                   tonalRatioActive >= minimumTonalRatio &&
                   broadbandTonalRatio >= minimumBroadbandRatio &&
                   longestRunRatio >= minimumContinuousRatio &&
                   outsideVoiceEnergyRatio >= outsideVoiceEnergyFloor &&
                   bassEnergyRatio >= bassEnergyFloor &&
                   upperPresenceEnergyRatio >= upperPresenceEnergyFloor &&
                   averageCrest >= minimumAverageCrest &&
                   confidence >= minimumConfidence &&
                   !speechDominated;

        // The reason reports the first failing check: speech domination first, then the remaining
        // gates in the same order as hasMusic, and confidence last.
        var reason = hasMusic
            ? $"Local music gate passed the {preset} profile: {activityRatio:P0} active, {tonalRatioActive:P0} tonal, {broadbandTonalRatio:P0} broadband tonal, {longestRunRatio:P0} continuous, {outsideVoiceEnergyRatio:P0} outside the voice band, {confidence:P0} confidence."
            : speechDominated
                ? $"Local music gate rejected speech-dominant audio ({speechLikeRatio:P0} speech-like frames, {broadbandTonalRatio:P0} broadband tonal)."
                : activityRatio < minimumActiveRatio
                    ? $"Local music gate rejected the sample: activity was {activityRatio:P0}; {minimumActiveRatio:P0} is required."
                    : tonalRatioActive < minimumTonalRatio
                        ? "Too few active frames contained strong tonal structure."
                        : broadbandTonalRatio < minimumBroadbandRatio
                            ? "Tonal energy stayed too narrowly inside the speech band."
                            : longestRunRatio < minimumContinuousRatio
                                ? "Broadband tonal energy was too brief or intermittent to qualify as music."
                                : outsideVoiceEnergyRatio < outsideVoiceEnergyFloor
                                    ? "Too little energy was present outside the speech frequency band."
                                    : bassEnergyRatio < bassEnergyFloor
                                        ? "The sample did not contain enough sustained low-frequency musical energy."
                                        : upperPresenceEnergyRatio < upperPresenceEnergyFloor
                                            ? "The sample did not contain enough sustained upper-frequency musical energy."
                                            : averageCrest < minimumAverageCrest
                                                ? "The spectrum did not contain strong enough musical peaks."
                                                : $"The combined local music confidence was {confidence:P0}, below the {minimumConfidence:P0} API-call threshold.";
        // The prefix is added after the reason is chosen, so it marks both passed and rejected
        // results.
        if (settings.BackgroundMusicAssist)
            reason = $"Conversation assist: {reason}";

        return new MusicPresenceResult(hasMusic, confidence, reason, analyzableFrames, rms,
            activityRatio, tonalRatioActive, broadbandTonalRatio, longestRunRatio,
            speechLikeRatio, speechDominated, averageFlatness, averageCrest, averageCentroid, musicEnergyRatio,
            voiceEnergyRatio, outsideVoiceEnergyRatio, bassEnergyRatio, upperPresenceEnergyRatio);
    }

    /// <summary>
    /// Walks the RIFF chunk list, keeping the last fmt and data chunks seen, and accepts only
    /// uncompressed 16-bit integer PCM with at least one channel; on any failure it returns false
    /// with empty samples and a zero rate.
    /// </summary>
    private static bool TryReadPcm16Wave(byte[] wavBytes, out float[] samples, out int sampleRate)
    {
        samples = Array.Empty<float>();
        sampleRate = 0;
        // 44 bytes is the length of the smallest canonical PCM WAV header; both tags must match
        // before any chunk is read.
        if (wavBytes.Length < 44 || !wavBytes.AsSpan(0, 4).SequenceEqual("RIFF"u8) ||
            !wavBytes.AsSpan(8, 4).SequenceEqual("WAVE"u8)) return false;

        ushort format = 0, channels = 0, bitsPerSample = 0;
        int dataOffset = -1, dataLength = 0;
        for (int offset = 12; offset + 8 <= wavBytes.Length;)
        {
            int chunkLength = BinaryPrimitives.ReadInt32LittleEndian(wavBytes.AsSpan(offset + 4, 4));
            // A negative length or a chunk running past the buffer rejects the whole file rather
            // than reading out of bounds.
            if (chunkLength < 0 || offset + 8 + chunkLength > wavBytes.Length) return false;
            var chunkId = wavBytes.AsSpan(offset, 4);
            if (chunkId.SequenceEqual("fmt "u8) && chunkLength >= 16)
            {
                var fmt = wavBytes.AsSpan(offset + 8, chunkLength);
                format = BinaryPrimitives.ReadUInt16LittleEndian(fmt);
                channels = BinaryPrimitives.ReadUInt16LittleEndian(fmt[2..]);
                sampleRate = BinaryPrimitives.ReadInt32LittleEndian(fmt[4..]);
                bitsPerSample = BinaryPrimitives.ReadUInt16LittleEndian(fmt[14..]);
            }
            else if (chunkId.SequenceEqual("data"u8))
            {
                dataOffset = offset + 8;
                dataLength = chunkLength;
            }
            // RIFF pads odd-length chunks to an even size, so one extra byte is skipped after
            // them.
            offset += 8 + chunkLength + (chunkLength & 1);
        }

        // Format tag 1 is integer PCM; a file whose fmt chunk was never read keeps format 0 and is
        // rejected here.
        if (format != 1 || channels == 0 || bitsPerSample != 16 || sampleRate <= 0 || dataOffset < 0) return false;
        // Trailing bytes that do not fill a whole multichannel frame are dropped; e.g. 4001 bytes
        // of stereo give 4001 / 4 = 1000 frames.
        var frameCount = dataLength / (channels * sizeof(short));
        if (frameCount <= 0) return false;
        samples = new float[frameCount];
        var data = wavBytes.AsSpan(dataOffset, dataLength);
        for (var frame = 0; frame < frameCount; frame++)
        {
            double mixed = 0;
            for (var channel = 0; channel < channels; channel++)
            {
                var byteOffset = (frame * channels + channel) * sizeof(short);
                // Dividing by 32768 maps each 16-bit value into [-1, 1).
                mixed += BinaryPrimitives.ReadInt16LittleEndian(data[byteOffset..]) / 32768d;
            }
            // Channels are averaged into one mono sample, so signals that cancel between channels
            // are lost.
            samples[frame] = (float)(mixed / channels);
        }
        return true;
    }

    private static double Clamp01(double value) => Math.Clamp(value, 0, 1);

    /// <summary>
    /// Returns no music with zero confidence and flatness 1, the same shape as the no-active-frames
    /// result.
    /// </summary>
    private static MusicPresenceResult Empty(string reason) =>
        new(false, 0, reason, 0, 0, 0, 0, 0, 0, 0, false, 1, 0, 0, 0, 0, 0, 0, 0);
}
