namespace Jallenix.ViewModels.Dictionary;

/// <summary>
/// The entry to open: a word's lexeme key, or a character's grapheme key when IsGrapheme is true.
/// </summary>
public sealed class SearchNavigationRequestedEventArgs(string lexemeStableKey) : EventArgs
{
    public string StableKey { get; } = lexemeStableKey;
    public bool IsGrapheme { get; private init; }

    public static SearchNavigationRequestedEventArgs ForGrapheme(string graphemeStableKey) =>
        new(graphemeStableKey) { IsGrapheme = true };
}
