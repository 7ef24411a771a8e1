/*
 * State of a command sent to a receiver. It has separate wait handles for completion and for an
 * error decision, and flags for retry or abort. It also holds the completion time and any
 * exception, and it extends IDisposable.
 */
using System;
using System.Threading;

#nullable enable
namespace GARRINIX.Devices.Commands
{
    public interface IDeviceCommandResult : IDisposable
    {
        bool Abort { get; }

        string CommandId { get; }
        WaitHandle CommandWaitHandle { get; }

        bool CompletedSuccessfully { get; }

        bool CompletedSynchronously { get; }

        TimeSpan? CompletionTime { get; }

        WaitHandle ErrorDecisionWaitHandle { get; }

        Exception? Exception { get; }

        bool HasErrorDecision { get; }

        bool IsComplete { get; }

        bool IsPending { get; }

        bool Retry { get; }
    }
}
