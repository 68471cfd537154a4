/*
 * Immutable listing data for one marketplace quest, pairing language, difficulty and pricing
 * details with the package blob's name, SHA-256 hash and size; description, difficulty and author
 * may be null.
 */
using System;

namespace Jallenix.Models.Quests
{
    public sealed record MarketplaceQuest(
        Guid QuestId,
        string StableKey,
        string Title,
        string? Description,
        string TargetLanguageCode,
        string MetadataLanguageCode,
        string? DifficultyScheme,
        string? DifficultyCode,
        string? Author,
        int ItemCount,
        int QuestVersion,
        string PackageBlobName,
        string PackageSha256,
        long PackageBytes,
        bool IsFree);
}
