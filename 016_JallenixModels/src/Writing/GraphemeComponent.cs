/*
 * Immutable component record; Meaning, Position and Depth are optional, and SortOrder positions it
 * among its siblings.
 */
namespace Jallenix.Models.Writing;

public sealed record GraphemeComponent(
    string Text,
    string? Meaning,
    string? Position,
    bool IsFormalRadical,
    int? Depth,
    int SortOrder);
