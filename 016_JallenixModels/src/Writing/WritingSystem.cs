/*
 * Immutable pair of a writing-system code and its display name.
 */
namespace Jallenix.Models.Writing
{
    public sealed record WritingSystem(
        string Code,
        string Name);
}
