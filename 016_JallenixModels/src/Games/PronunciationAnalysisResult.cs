using System;
using System.Collections.Generic;

namespace Jallenix.Models.Games;

/// <summary>
/// Lightweight handoff produced by pronunciation analysis after pitch extraction.
/// </summary>
/// <remarks>
/// Carries the total and voiced duration, a normalized pitch contour, whether the pitch
/// data is usable, and the number of voiced frames.
/// </remarks>
public sealed record PronunciationAnalysisResult(
    TimeSpan Duration,
    TimeSpan VoicedDuration,
    IReadOnlyList<double> NormalizedPitchContour,
    bool HasUsablePitchData,
    int VoicedFrameCount);
