/*
 * Analyzes recorded speech and compares a learner's pronunciation analysis with a reference
 * analysis.
 */
using Jallenix.Models.Games;

namespace Jallenix.Interface.Games;

public interface IPronunciationAnalyzer
{
    PronunciationAnalysisResult Analyze(SpeechAudioData audio);

    PronunciationComparisonResult Compare(PronunciationAnalysisResult reference, PronunciationAnalysisResult learner);
}
