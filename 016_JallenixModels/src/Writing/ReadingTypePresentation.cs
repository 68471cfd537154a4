/*
 * Immutable per-language display settings for a reading type: label, sort order and collapse
 * behaviour.
 */
namespace Jallenix.Models.Writing
{
    public sealed record ReadingTypePresentation(
        long ReadingTypeId,
        string LanguageCode,
        string Label,
        int SortOrder,
        bool IsCollapsible,
        bool IsInitiallyExpanded);
}
