/*
 * Immutable result of an alpha tester access check, with identifiers, signup link and last
 * authorization time.
 */
namespace Jallenix.Access;

public sealed record AlphaTesterAccessStatus(
    AlphaTesterAccessState State,
    string Message,
    string? Email,
    string? TesterId,
    string? DeviceId,
    Uri SignupUri,
    DateTimeOffset? LastAuthorizedUtc)
{
   /// <summary>
   /// True only for the Authorized state; every other state reads as not authorized.
   /// </summary>
   public bool IsAuthorized =>
        State == AlphaTesterAccessState.Authorized;
}
