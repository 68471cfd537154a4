/*
 * Record carrying a text form to resolve, with Category defaulting to Unknown.
 */
namespace Jallenix.Models.Content;

public sealed record LexemeResolutionRequest(
    string Representation,
    TextTokenCategory Category = TextTokenCategory.Unknown
);
