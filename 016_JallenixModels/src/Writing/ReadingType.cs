/*
 * Immutable code-and-name pair; two instances with equal Code and Name compare equal.
 */
namespace Jallenix.Models.Writing;

public sealed record ReadingType(
    string Code,
    string Name);
