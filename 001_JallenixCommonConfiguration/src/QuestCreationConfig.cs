/*
 * Sets the maximum item count for quest creation, 50 unless configured.
 */
namespace Jallenix.Common.Configuration;

public sealed class QuestCreationConfig
{
    public int MaximumItemCount { get; init; } = 50;
}
