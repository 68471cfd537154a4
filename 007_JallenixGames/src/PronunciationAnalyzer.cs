/*
 * Analyze turns 16-bit PCM into mono, cuts it into overlapping frames, marks frames as voiced by
 * an adaptive loudness threshold, estimates pitch on voiced frames, and returns the voiced
 * duration with a 32-point pitch contour in semitones relative to its own median. Compare rates
 * two such results: timing from the ratio of voiced durations, and pitch from the mean
 * point-by-point gap between the contours. Because each contour is centred on its median, a
 * learner with a higher or lower voice than the reference is not marked down. Only the shape of
 * the melody counts.
 */
using Jallenix.Interface.Games;
using Jallenix.Models.Games;

namespace Jallenix.Games;

public sealed class PronunciationAnalyzer : IPronunciationAnalyzer
{
    private const int ContourPoints = 32;

    public PronunciationAnalysisResult Analyze(SpeechAudioData audio)
    {
        if (audio.SampleRate <= 0 || audio.Pcm16.Length < 2)
        {
            return Empty(audio.Duration);
        }

        var mono = ToMono(audio);
        // The window is 30 ms but at least 64 samples. At 16000 Hz it is 480 samples, and the step
        // is 240, so frames overlap by half.
        var window = Math.Max(64, (int)(audio.SampleRate * 0.03));
        var step = Math.Max(ContourPoints, window / 2);
        if (mono.Length < window)
        {
            return Empty(audio.Duration);
        }

        var frameRms = new List<double>();
        for (var start = 0; start + window <= mono.Length; start += step)
        {
            frameRms.Add(Rms(mono, start, window));
        }

        var sorted = frameRms.Order().ToArray();
        // The noise floor is the 20th-percentile frame RMS. The threshold is 2.5 times that,
        // capped at 35% of the peak and never below 0.008. For a floor of 0.01 and a peak of 0.2
        // it is min(0.025, 0.07) = 0.025.
        var noiseFloor = sorted.Length == 0 ? 0 : sorted[Math.Min(sorted.Length - 1, sorted.Length / 5)];
        var peakRms = frameRms.Count == 0 ? 0 : frameRms.Max();
        var threshold = Math.Max(0.008, Math.Min(noiseFloor * 2.5, peakRms * 0.35));
        var pitch = new List<double?>();
        for (var i = 0; i < frameRms.Count; i++)
        {
            // Frames below the threshold get a null pitch, and EstimatePitch can also return null
            // for a voiced frame.
            pitch.Add(frameRms[i] < threshold ? null : EstimatePitch(mono, i * step, window, audio.SampleRate));
        }

        var firstVoiced = frameRms.FindIndex(value => value >= threshold);
        var lastVoiced = frameRms.FindLastIndex(value => value >= threshold);
        if (firstVoiced < 0)
        {
            return Empty(audio.Duration);
        }

        var voicedFrameCount = frameRms.Count(value => value >= threshold);
        // Only pitches between the first and last voiced frames are kept, and null estimates are
        // dropped.
        var voicedPitch = pitch.Skip(firstVoiced).Take(lastVoiced - firstVoiced + 1)
            .Where(value => value.HasValue).Select(value => value!.Value).ToArray();
        // Only voiced frames count toward the duration, so pauses are left out. For example, 100
        // voiced frames × 240 samples / 16000 Hz gives 1.5 s.
        var duration = TimeSpan.FromSeconds((double)(voicedFrameCount * step) / audio.SampleRate);
        // With fewer than 5 pitch values the timing is still reported, but the contour is empty
        // and marked unusable.
        if (voicedPitch.Length < 5)
        {
            return new PronunciationAnalysisResult(audio.Duration, duration, [], false, voicedFrameCount);
        }

        // 12·log2(Hz) puts the pitch on a semitone scale, so 220 Hz and 110 Hz are exactly 12
        // apart.
        var semitones = voicedPitch.Select(value => 12.0 * Math.Log2(value)).ToArray();
        var median = semitones.Order().ElementAt(semitones.Length / 2);
        var normalized = semitones.Select(value => value - median).ToArray();
        return new(audio.Duration, duration, Resample(normalized, ContourPoints), true, voicedFrameCount);
    }

    public PronunciationComparisonResult Compare(
        PronunciationAnalysisResult reference,
        PronunciationAnalysisResult learner)
    {
        var durationRatio = reference.VoicedDuration.TotalMilliseconds <= 0
            ? (double?)null
            : learner.VoicedDuration.TotalMilliseconds / reference.VoicedDuration.TotalMilliseconds;
        // A ratio of 1.1 (learner 10% slower) rates Good; 1.3 rates Close; 1.5 rates
        // Different.
        var timingRating = durationRatio is null or <= 0
            ? PronunciationRating.NotEnoughData
            : durationRatio.Value is >= 0.85 and <= 1.15
                ? PronunciationRating.Good
                : durationRatio.Value is >= 0.65 and <= 1.35
                    ? PronunciationRating.Close
                    : PronunciationRating.Different;

        if (!reference.HasUsablePitchData || !learner.HasUsablePitchData)
        {
            return new(timingRating, PronunciationRating.NotEnoughData, false, durationRatio, null);
        }

        // Usable contours from Analyze have 32 points, and the minimum guards against contours of
        // different lengths.
        var comparedPoints = Math.Min(reference.NormalizedPitchContour.Count, learner.NormalizedPitchContour.Count);
        if (comparedPoints < 5)
        {
            return new(timingRating, PronunciationRating.NotEnoughData, false, durationRatio, null);
        }

        var error = Enumerable.Range(0, comparedPoints)
            .Average(i => Math.Abs(reference.NormalizedPitchContour[i] - learner.NormalizedPitchContour[i]));
        // The error is a mean absolute gap in semitones. Up to 1.5 rates Good and up to 3 rates
        // Close.
        var pitchRating = error <= 1.5 ? PronunciationRating.Good
            : error <= 3 ? PronunciationRating.Close
            : PronunciationRating.Different;
        return new(timingRating, pitchRating, true, durationRatio, error);
    }

    private static PronunciationAnalysisResult Empty(TimeSpan duration) => new(duration, TimeSpan.Zero, [], false, 0);

    private static double[] ToMono(SpeechAudioData audio)
    {
        // Samples take two bytes each and are interleaved by channel. Any trailing partial frame
        // is dropped.
        var frames = audio.Pcm16.Length / 2 / Math.Max(1, audio.ChannelCount);
        var result = new double[frames];
        for (var frame = 0; frame < frames; frame++)
        {
            long sum = 0;
            for (var channel = 0; channel < audio.ChannelCount; channel++)
            {
                sum += BitConverter.ToInt16(audio.Pcm16, (frame * audio.ChannelCount + channel) * 2);
            }
            // The channels are averaged and scaled to about −1..1. Removing the mean next takes
            // out any DC offset, which would otherwise inflate RMS and skew the autocorrelation
            // and zero-crossing counts.
            result[frame] = sum / (double)audio.ChannelCount / short.MaxValue;
        }
        var mean = result.Average();
        for (var i = 0; i < result.Length; i++) result[i] -= mean;
        return result;
    }

    private static double Rms(double[] values, int start, int count)
        => Math.Sqrt(Enumerable.Range(start, count).Average(i => values[i] * values[i]));

    private static double? EstimatePitch(double[] samples, int start, int count, int sampleRate)
    {
        // The lags cover pitches from 70 to 500 Hz. At 16000 Hz with a 480-sample window, minLag
        // is 32 and maxLag is min(240, 228) = 228.
        var minLag = Math.Max(1, sampleRate / 500);
        var maxLag = Math.Min(count / 2, sampleRate / 70);
        double best = 0;
        var bestLag = 0;
        var normalizations = new double[maxLag + 1];
        for (var lag = minLag; lag <= maxLag; lag++)
        {
            double cross = 0, first = 0, second = 0;
            for (var i = 0; i < count - lag; i++)
            {
                var left = samples[start + i];
                var right = samples[start + i + lag];
                cross += left * right;
                first += left * left;
                second += right * right;
            }
            // This is normalized autocorrelation. Epsilon keeps a silent stretch from dividing by
            // zero.
            var normalized = cross / Math.Sqrt(Math.Max(double.Epsilon, first * second));
            normalizations[lag] = normalized;
            if (normalized > best)
            {
                best = normalized;
                bestLag = lag;
            }
        }
        if (best >= 0.45 && bestLag > 0)
        {
            // The first local peak within 90% of the best wins, so a longer lag at a multiple of
            // the period that scores slightly higher does not halve the estimate.
            var firstPeakRequirement = Math.Max(0.45, best * 0.90);
            for (var lag = minLag + 1; lag < maxLag; lag++)
            {
                if (normalizations[lag] >= firstPeakRequirement &&
                    normalizations[lag] >= normalizations[lag - 1] &&
                    normalizations[lag] >= normalizations[lag + 1])
                {
                    return (double)sampleRate / lag;
                }
            }
            return (double)sampleRate / bestLag;
        }

        // As a fallback, rising zero crossings per second give the frequency, and the result is
        // accepted only between 70 and 500 Hz.
        var crossings = 0;
        for (var i = 1; i < count; i++)
        {
            if (samples[start + i - 1] <= 0 && samples[start + i] > 0) crossings++;
        }
        var fallback = (double)crossings * sampleRate / count;
        return fallback is >= 70 and <= 500 ? fallback : null;
    }

    private static IReadOnlyList<double> Resample(double[] source, int count)
    {
        // A single value is repeated. Otherwise the contour is linearly interpolated with both
        // ends pinned. With 5 source points, output index 31 maps to position 4, the last value.
        if (source.Length == 1) return Enumerable.Repeat(source[0], count).ToArray();
        var result = new double[count];
        for (var i = 0; i < count; i++)
        {
            var sourcePosition = i * (source.Length - 1d) / (count - 1);
            var low = (int)Math.Floor(sourcePosition);
            var high = Math.Min(source.Length - 1, low + 1);
            result[i] = source[low] + (source[high] - source[low]) * (sourcePosition - low);
        }
        return result;
    }
}
