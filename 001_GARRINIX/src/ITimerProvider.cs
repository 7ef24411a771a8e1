/*
 * Supplies the current time and ticks, and creates timers. Non-periodic timers take a callback and
 * an optional thread name; periodic ones take a period and a callback.
 */
using System;

#nullable enable
namespace GARRINIX
{
    public interface ITimerProvider
    {
        DateTime Now { get; }

        long Ticks { get; }
        DateTime UtcNow { get; }

        INonPeriodicHighPrecisionTimer CreateNonPeriodic(Action callback, string? threadName = null);

        IHighPrecisionTimer CreatePeriodic(TimeSpan period, Action callback);
    }
}
