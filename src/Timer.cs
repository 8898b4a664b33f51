/*
 * Keeps one shared System.Threading.Timer so that it can be started later. SetTimer must be called
 * before StartTimer, which otherwise throws NullReferenceException.
 */
using System.Threading;

namespace LormeDor.iiko.Front.Tariffing
{
    internal static class Timer
    {
        private static System.Threading.Timer _timer;

        public static void SetTimer(System.Threading.Timer timer)
        {
            _timer = timer;
        }

        public static void StartTimer(int dueTime, int period)
        {
            _timer.Change(dueTime, period);
        }
    }
}
