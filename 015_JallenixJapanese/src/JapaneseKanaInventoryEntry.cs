/*
 * Immutable positional record of six properties per inventory entry, compared by value.
 */
namespace Jallenix.Japanese;

public sealed record JapaneseKanaInventoryEntry(
    string Character,
    string WritingSystemCode,
    string Transliteration,
    JapaneseKanaClass Class,
    string ScriptEquivalent,
    string BaseForm
);
