namespace Jallenix.ViewModels.Dictionary;

/// <summary>
/// The search screen's texts and result limit; NoResultsText takes the query as {0}.
/// </summary>
public sealed class SearchPresentationConfig
{
    public required string SearchPrompt { get; init; }
    public required string AllLabel { get; init; }
    public required string SearchingText { get; init; }
    public required int ResultLimit { get; init; }
    public required string NoResultsText { get; init; }
    public required string FailureText { get; init; }
}
