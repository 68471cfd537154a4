/*
 * Decides whether a final speech-recognition result says one of the expected readings by
 * normalizing both sides with the same routine and comparing them by exact ordinal equality.
 * Normalization folds compatibility and width forms, strips whitespace and punctuation, and maps
 * katakana to hiragana, so a reading in either script matches.
 */
using System.Globalization;
using System.Text;
using Jallenix.Interface.Games;
using Jallenix.Models.Games;

namespace Jallenix.Japanese;

public sealed class JapaneseSpeechRecognitionMatcher
    : ISpeechRecognitionMatcher,
      IPronunciationNormalizer
{
    public bool IsMatch(
        IReadOnlyCollection<string> expectedReadings,
        SpeechRecognitionResult recognition)
    {
        // Interim results never match, however close their text is.
        if (!recognition.IsFinal)
        {
            return false;
        }

        // Readings that normalize to empty are dropped, so a blank or punctuation-only reading
        // cannot match an empty recognition.
        var expected = expectedReadings
            .Select(Normalize)
            .Where(value => value.Length > 0)
            .ToHashSet(StringComparer.Ordinal);
        // The primary text is checked alongside every alternative candidate, and a hit on any one
        // of them is enough.
        var candidates = recognition.Candidates
            .Prepend(new SpeechRecognitionCandidate(recognition.PrimaryText));

        return candidates
            .Select(value => Normalize(value.Text))
            .Any(expected.Contains);
    }

    public string Normalize(string text)
    {
        // Null becomes empty; NFKC first turns half-width katakana and full-width letters into
        // their standard forms, so the later range check sees them.
        var normalized = (text ?? string.Empty)
            .Normalize(NormalizationForm.FormKC);
        var result = new StringBuilder(normalized.Length);

        foreach (var rune in normalized.EnumerateRunes())
        {
            if (Rune.IsWhiteSpace(rune) ||
                Rune.GetUnicodeCategory(rune) is
                    UnicodeCategory.ConnectorPunctuation or
                    UnicodeCategory.DashPunctuation or
                    UnicodeCategory.OpenPunctuation or
                    UnicodeCategory.ClosePunctuation or
                    UnicodeCategory.InitialQuotePunctuation or
                    UnicodeCategory.FinalQuotePunctuation or
                    UnicodeCategory.OtherPunctuation)
            {
                continue;
            }

            var value = rune.Value;
            // Katakana U+30A1..U+30F6 sits 0x60 above hiragana, so ア (0x30A2) becomes あ (0x3042);
            // the long-vowel mark 0x30FC lies outside the range and is kept as is.
            if (value is >= 0x30a1 and <= 0x30f6)
            {
                value -= 0x60;
            }

            result.Append(char.ConvertFromUtf32(value));
        }

        return result.ToString();
    }
}
