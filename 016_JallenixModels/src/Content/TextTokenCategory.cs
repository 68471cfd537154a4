/*
 * Word-class labels for text tokens, with Unknown as the zero default.
 */
namespace Jallenix.Models.Content;

public enum TextTokenCategory
{
    Unknown,
    Noun,
    Pronoun,
    Verb,
    Adjective,
    Adverb,
    Conjunction,
    Other,
    Number,
    Prefix
}
