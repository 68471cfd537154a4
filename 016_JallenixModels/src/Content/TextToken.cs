/*
 * Token record with surface and dictionary forms whose role and category default to Unknown when
 * omitted.
 */
namespace Jallenix.Models.Content;

public sealed record TextToken(
    string Surface,
    string DictionaryForm,
    TextTokenRole Role = TextTokenRole.Unknown,
    TextTokenCategory Category = TextTokenCategory.Unknown,
    string Reading = null
);
