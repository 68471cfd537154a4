/*
 * Declares how a write-it round for a grapheme is fetched by stable key.
 */
using Jallenix.Models.Games;

namespace Jallenix.Interface.Data.Games;

public interface IWritingGameContentRepository
{
    Task<WriteItRound?> GetTraceableGraphemeAsync(
        string stableKey,
        CancellationToken cancellationToken);
}
