namespace Jallenix.Models.Content;

/// <summary>
/// An example sentence for one content item; the key is unique and matched by exact case.
/// </summary>
public sealed record ContentExample(
    string ContentItemStableKey,
    string Text,
    string Translation);
