namespace Jallenix.Interface.Games;

public interface IWriteItGameService
{
    /// <summary>
    /// No default body, so every implementer must supply a reset.
    /// </summary>
    void ResetSession();
}
