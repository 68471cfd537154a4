namespace Jallenix.ViewModels.Quests;

/// <summary>
/// One entry of a shop filter list; a null Code is the "All" entry that leaves the filter off.
/// Scheme is set only for difficulties.
/// </summary>
public sealed record ShopFilterChoice(string Label, string? Code = null, string? Scheme = null);
