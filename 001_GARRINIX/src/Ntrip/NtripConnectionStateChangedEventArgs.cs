/*
 * Carries the new and the previous NtripConnectionState for a reported connection state change,
 * with both values fixed at construction.
 */
using System;

namespace GARRINIX.Ntrip
{
    public class NtripConnectionStateChangedEventArgs : EventArgs
    {
        /// <inheritdoc />
        public NtripConnectionStateChangedEventArgs(NtripConnectionState newState, NtripConnectionState oldState)
        {
            NewState = newState;
            OldState = oldState;
        }

        public NtripConnectionState NewState { get; }

        public NtripConnectionState OldState { get; }
    }
}
