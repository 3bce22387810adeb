/*
 * Supplies the default Windows-backed clock, sleeper and priority booster used by the benchmark.
 * The clock reads Stopwatch timestamps and converts a pair of them to milliseconds, and the
 * sleeper calls Thread.Sleep. The booster raises the calling thread to time-critical priority and
 * returns the previous level as a token, which Restore later applies again on that same thread.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace DravoLix.Modules.Monitor.Support
{
    public sealed class StopwatchHighResolutionClock : IHighResolutionClock
    {
        public long GetTimestamp() => Stopwatch.GetTimestamp();

        public double GetElapsedMilliseconds(long startTimestamp, long endTimestamp)
        {
            return Stopwatch.GetElapsedTime(startTimestamp, endTimestamp).TotalMilliseconds;
        }
    }

    public sealed class ThreadSleeper : ISleeper
    {
        public void Sleep(int milliseconds) => Thread.Sleep(milliseconds);
    }

    public sealed class Win32ThreadPriorityBooster : IThreadPriorityBooster
    {
        /// <summary>
        /// This is the Win32 THREAD_PRIORITY_TIME_CRITICAL level.
        /// </summary>
        private const int ThreadPriorityTimeCritical = 15;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GetCurrentThread();

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern int GetThreadPriority(IntPtr hThread);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetThreadPriority(IntPtr hThread, int nPriority);

        public object? Boost()
        {
            try
            {
                var hThread = GetCurrentThread();
                var original = GetThreadPriority(hThread);
                SetThreadPriority(hThread, ThreadPriorityTimeCritical);
                return original;
            }
            catch
            {
                // Sentinel token for a failed boost, such as when kernel32 can't be loaded;
                // Restore treats it as nothing to undo.
                return int.MinValue;
            }
        }

        public void Restore(object? token)
        {
            try
            {
                // Any token that isn't a boxed int, including null, is ignored.
                if (token is int original && original != int.MinValue)
                {
                    SetThreadPriority(GetCurrentThread(), original);
                }
            }
            catch
            {
                // Swallow exception on restore to preserve core benchmark cleanup and prevent stalls
            }
        }
    }
}
