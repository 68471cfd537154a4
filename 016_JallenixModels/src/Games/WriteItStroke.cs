/*
 * Immutable stroke holding its Order number, PathData string and Type string.
 */
namespace Jallenix.Models.Games;

public sealed record WriteItStroke(
    int Order,
    string PathData,
    string Type);
