namespace Jallenix.Access;

public interface IAlphaTesterAccessService
{
    /// <summary>
    /// Checks the alpha signup of the e-mail with the registration service, or from a recent cached
    /// grant; with no e-mail the state is NeedsEmail.
    /// </summary>
    Task<AlphaTesterAccessStatus> CheckAsync(string? email = null, bool forceRefresh = false, CancellationToken cancellationToken = default);
}
