/*
 * Immutable record describing one published catalog snapshot: its schema version, revision,
 * publish time, blob name, SHA-256 hash and byte size.
 */
using System;

namespace Jallenix.Models.Quests
{
    public sealed record CatalogManifest(
        int SchemaVersion,
        long Revision,
        DateTimeOffset PublishedUtc,
        string SnapshotBlobName,
        string Sha256,
        long SizeBytes);
}
