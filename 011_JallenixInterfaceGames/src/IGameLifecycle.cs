/*
 * Lets a running game be paused synchronously and resumed asynchronously.
 */
namespace Jallenix.Interface.Games;

public interface IGameLifecycle
{
    void Pause();

    Task ResumeAsync();
}
