/*
 * A disposable timer that starts and stops, and reports its elapsed time, running and disposed
 * state, and an integer Precision.
 */
using System;

namespace GARRINIX
{
    public interface IHighPrecisionTimer : IDisposable
    {
        TimeSpan Elapsed { get; }
        long ElapsedMilliseconds { get; }
        bool IsDisposed { get; }
        bool IsRunning { get; }
        int Precision { get; }

        void Start();

        void Stop();
    }
}
