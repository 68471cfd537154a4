namespace Jallenix.Models.Games;

/// <summary>
/// PromptText is in the learner language and AnswerText in the target language; a lexeme with no
/// learner-language gloss repeats AnswerText as its prompt and has HasLearnerLanguagePrompt false.
/// </summary>
public sealed record GameContentItem(
    string StableKey,
    string ItemTypeCode,
    string WritingSystemCode,
    string PromptText,
    string AnswerText,
    string PronunciationText,
    bool IsSmall,
    bool HasLearnerLanguagePrompt);
