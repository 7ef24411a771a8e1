/*
 * A timer that schedules an event after a due time, with optional state, and can clear it.
 */
#nullable enable
namespace GARRINIX
{
    public interface INonPeriodicHighPrecisionTimer : IHighPrecisionTimer
    {
        void ClearEvent();
        void SetEvent(int dueTime, object? state = null);
    }
}
