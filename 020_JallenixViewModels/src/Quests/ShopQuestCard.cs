namespace Jallenix.ViewModels.Quests;

/// <summary>
/// One quest as the shop lists it: Details joins language, difficulty, item count and author.
/// </summary>
public sealed record ShopQuestCard(string Title, string? Description, string Details, string PriceLabel);
