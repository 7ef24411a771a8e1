/*
 * Carries both the previous and the new value of a change to event handlers; both are set only by
 * the constructor.
 */
using System;

namespace ELBELIA.Gnss.Plugin
{
    public class ValueChangedEventArgs<T> : EventArgs
    {
        public ValueChangedEventArgs(T oldValue, T newValue)
        {
            OldValue = oldValue;
            NewValue = newValue;
        }

        public T NewValue { get; }

        public T OldValue { get; }
    }
}
