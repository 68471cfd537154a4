/*
 * Immutable tile pairing an Id with its Text, compared by value.
 */
namespace Jallenix.Models.Games;

public sealed record SpellItTile(string Id, string Text);
