/*
 * Contract with paired Start and Stop calls that take and return nothing.
 */
namespace Jallenix.Interface.Platform.Diagnostics;

public interface IMainThreadResponsivenessWatchdog
{
   void Start();
   void Stop();
}
