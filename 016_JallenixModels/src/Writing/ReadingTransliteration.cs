/*
 * Immutable record pairing transliterated Text with its SchemeCode, TargetWritingSystem and
 * SortOrder.
 */
namespace Jallenix.Models.Writing;

public sealed record ReadingTransliteration(
    string Text,
    string SchemeCode,
    WritingSystem TargetWritingSystem,
    int SortOrder);
