namespace Jallenix.Access;

/// <summary>
/// Only Authorized lets the learner in.
/// </summary>
public enum AlphaTesterAccessState
{
    NeedsEmail,
    Authorized,
    SignupRequired,
    PendingApproval,
    Revoked,
    IdentityMismatch,
    Unavailable
}
