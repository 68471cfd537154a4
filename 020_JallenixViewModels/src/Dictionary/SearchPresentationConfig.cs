namespace Jallenix.ViewModels.Dictionary;

/// <summary>
/// The search screen's texts and result limit; NoResultsText takes the query as {0}.
/// </summary>
public sealed class SearchPresentationConfig
{
    public string SearchPrompt { get; init; } = "Search words and kanji by English meaning.";
    public string AllLabel { get; init; } = "All";
    public string SearchingText { get; init; } = "Searching...";
    public int ResultLimit { get; init; } = 50;
    public string NoResultsText { get; init; } = "No results for \"{0}\".";
    public string FailureText { get; init; } = "Search failed. Please try again.";
}
