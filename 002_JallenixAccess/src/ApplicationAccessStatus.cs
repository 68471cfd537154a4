/*
 * Immutable record of whether this build is authorized, whether a check is running, a user-facing
 * message, and the last authorization time.
 */
namespace Jallenix.Access;

public sealed record ApplicationAccessStatus(
    bool IsAuthorized,
    bool IsChecking,
    string Message,
    DateTimeOffset? LastAuthorizedUtc)
{
    /// <summary>
    /// One shared instance for an in-progress check, not yet authorized, with no earlier
    /// authorization time.
    /// </summary>
    public static ApplicationAccessStatus Checking { get; } = new(
        IsAuthorized: false,
        IsChecking: true,
        Message: "Checking this build's authorization…",
        LastAuthorizedUtc: null);
}
