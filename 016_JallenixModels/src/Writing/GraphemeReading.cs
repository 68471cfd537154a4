/*
 * Immutable reading record that carries both ReadingTypeId and the resolved ReadingType, plus a
 * SortOrder.
 */
namespace Jallenix.Models.Writing;

public sealed record GraphemeReading(
    long Id,
    string Text,
    WritingSystem WritingSystem,
    long ReadingTypeId,
    ReadingType ReadingType,
    int SortOrder);
