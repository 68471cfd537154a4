/*
 * Splits text into tokens for the single language code it reports.
 */
using Jallenix.Models.Content;

namespace Jallenix.Interface.Content;

public interface ITextTokenizer
{
    string LanguageCode { get; }

    IReadOnlyList<TextToken> Tokenize(string text);
}
