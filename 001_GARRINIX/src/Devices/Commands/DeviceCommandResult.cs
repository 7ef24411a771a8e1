using System;
using System.Diagnostics;
using System.Threading;


namespace GARRINIX.Devices.Commands
{
    /// <summary>
    ///     Represents and contains the results of a synchronous/asynchronous device command. When the command is completed,
    ///     the <see cref="CommandWaitHandle" /> will reflect the completion state of the device command.
    /// </summary>
    /// <seealso cref="System.IDisposable" />
    public class DeviceCommandResult : IDeviceCommandResult, IDisposable
    {
        /// <summary>
        /// Started in the constructor, so CompletionTime covers the span from creation to the first
        /// completion.
        /// </summary>
        private readonly Stopwatch _stopWatch = new Stopwatch();

        private ManualResetEvent _errorDecisionWaitHandle;

        private bool _hasErrorDecision;

        private bool _isComplete;

        /// <summary>
        /// Both handles are created only when first requested.
        /// </summary>
        private ManualResetEvent _waitHandle;

        /// <summary>
        /// Guards the flags and handles. Monitor locks are re-entrant, so the nested locks in
        /// setters, signal methods and Dispose(bool) do not block.
        /// </summary>
        protected object Locker { get; } = new object();

        /// <summary>
        /// CommandId stays null with this constructor.
        /// </summary>
        protected internal DeviceCommandResult()
        {
            _stopWatch.Start();
        }
            
        /// <summary>
        /// Initializes a new instance of the <see cref="DeviceCommandResult"/> class.
        /// </summary>
        public DeviceCommandResult(string commandId)
            : this()
        {
            CommandId = commandId;
        }

        /// <summary>
        /// Gets a value indicating whether this instance is disposed..
        /// </summary>
        /// <value>
        ///     <c>true</c> if this instance is disposed; otherwise, <c>false</c>.
        /// </value>
        public bool Disposed { get; private set; }

        /// <summary>
        ///     Gets a value indicating whether to abort the current result.
        /// </summary>
        /// <value>
        ///     <c>true</c> if abort; otherwise, <c>false</c>.
        /// </value>
        public bool Abort { get; private set; }

        /// <summary>
        ///     Gets or sets the command identifier.
        /// </summary>
        /// <value>
        ///     The command identifier.
        /// </value>
        public string CommandId { get; set; }

        /// <summary>
        ///     Gets the wait handle which indicates the command has completed.
        /// </summary>
        /// <value>
        ///     The wait handle.
        /// </value>
        public WaitHandle CommandWaitHandle
        {
            get
            {
                lock (Locker)
                {
                    if (Disposed)
                    {
                        throw new ObjectDisposedException("The device command result has been disposed.");
                    }

                    // The initial state comes from IsComplete, so a handle first requested after
                    // completion is already signalled. Complete sets only handles that already
                    // exist.
                    return _waitHandle ?? (_waitHandle = new ManualResetEvent(IsComplete));
                }
            }
        }

        /// <summary>
        ///     Gets a value indicating whether completed successfully.
        /// </summary>
        /// <value>
        ///     <c>true</c> if [completed successfully]; otherwise, <c>false</c>.
        /// </value>
        public bool CompletedSuccessfully { get; private set; }

        /// <summary>
        ///     Gets a value indicating whether completed synchronously.
        /// </summary>
        /// <value>
        ///     <c>true</c> if [completed synchronously]; otherwise, <c>false</c>.
        /// </value>
        public bool CompletedSynchronously { get; private set; }

        /// <summary>
        ///     Gets a wait handle which indicates an error decision has been made.
        /// </summary>
        /// <value>
        ///     The error decision wait handle.
        /// </value>
        public WaitHandle ErrorDecisionWaitHandle
        {
            get
            {
                lock (Locker)
                {
                    if (Disposed)
                    {
                        throw new ObjectDisposedException("The device command result has been disposed.");
                    }

                    // Same pattern: a handle created after a decision starts signalled.
                    return _errorDecisionWaitHandle ?? (_errorDecisionWaitHandle = new ManualResetEvent(HasErrorDecision));
                }
            }
        }

        /// <summary>
        ///     Gets the exception if the command failed with an exception.
        /// </summary>
        /// <value>
        ///     The exception.
        /// </value>
        public Exception Exception { get; private set; }

        /// <summary>
        ///     Gets a value indicating whether the device command has completed and had an error decision made..
        /// </summary>
        /// <value>
        ///     <c>true</c> if this instance has error decision; otherwise, <c>false</c>.
        /// </value>
        public bool HasErrorDecision
        {
            get
            {
                lock (Locker)
                {
                    return _hasErrorDecision;
                }
            }
            private set
            {
                lock (Locker)
                {
                    _hasErrorDecision = value;
                }
            }
        }

        /// <summary>
        ///     Gets a value indicating whether this instance is complete..
        /// </summary>
        /// <value>
        ///     <c>true</c> if this instance is complete; otherwise, <c>false</c>.
        /// </value>
        public bool IsComplete
        {
            get => _isComplete;
            private set
            {
                lock (Locker)
                {
                    _isComplete = value;
                }
            }
        }

        /// <summary>
        ///     Gets a value indicating whether to retry the current command.
        /// </summary>
        /// <value>
        ///     <c>true</c> if retry; otherwise, <c>false</c>.
        /// </value>
        public bool Retry { get; private set; }

        /// <summary>
        ///     Gets or sets a value indicating whether this instance is pending.
        /// </summary>
        /// <value>
        ///     <c>true</c> if this instance is pending; otherwise, <c>false</c>.
        /// </value>
        public bool IsPending { get; internal set; }

        /// <summary>
        /// Gets the amount of time between the creation of this object and the completion of the command.
        /// </summary>
        /// <value>
        /// A time period representing the amount of time between the creation of this object and the command completed event.
        /// </value>
        public TimeSpan? CompletionTime { get; private set; }

        /// <summary>
        ///     Releases unmanaged and - optionally - managed resources.
        /// </summary>
        /// <filterpriority>2</filterpriority>
        public void Dispose()
        {
            lock (Locker)
            {
                Dispose(true);
            }
        }

        /// <summary>
        ///     Completes the device command with a successful result.
        /// </summary>
        /// <param name="completedSynchronously">if set to <c>true</c> signal that the command completed synchronously.</param>
        /// <summary>
        ///     Completes the device command with a successful result, asynchronously.
        /// </summary>
        public void Complete() => Complete(false);

        /// <summary>
        ///     Completes the device command with an exception, asynchronously.
        /// </summary>
        public void Complete(Exception exception) => Complete(exception, false);

        /// <summary>
        ///     A task that finishes when the command completes, successfully or not.
        /// </summary>
        public Task AsTask() => AsTask(Timeout.InfiniteTimeSpan);

        /// <summary>
        ///     A task that finishes when the command completes, or fails with a
        ///     <see cref="TimeoutException" /> when it has not completed within <paramref name="timeout" />.
        /// </summary>
        public Task AsTask(TimeSpan timeout)
        {
            var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            RegisteredWaitHandle registration = null;
            registration = ThreadPool.RegisterWaitForSingleObject(CommandWaitHandle, (_, timedOut) =>
            {
                registration?.Unregister(null);
                if (timedOut)
                {
                    completion.TrySetException(new TimeoutException($"Command {CommandId} did not complete within {timeout}."));
                }
                else
                {
                    completion.TrySetResult();
                }
            }, null, timeout, true);
            return completion.Task;
        }

        public virtual void Complete(bool completedSynchronously)
        {
            // Only the first completion is timed, and later calls keep the earlier value.
            if (!CompletionTime.HasValue)
            {
                CompletionTime = _stopWatch.Elapsed;
            }

            lock (Locker)
            {
                IsComplete = true;
                CompletedSuccessfully = true;
                CompletedSynchronously = completedSynchronously;
                // Success counts as a decision, so anyone waiting on ErrorDecisionWaitHandle is
                // released without a DecideTo call.
                HasErrorDecision = true;

                SignalWaitHandle();
                SignalDecisionWaitHandle();
            }
        }

        /// <summary>
        ///     Completes the device command with an exception.
        /// </summary>
        /// <param name="exception">The exception.</param>
        /// <param name="completedSynchronously">if set to <c>true</c> signal that the command completed synchronously.</param>
        public void Complete(Exception exception, bool completedSynchronously)
        {
            if (!CompletionTime.HasValue)
            {
                CompletionTime = _stopWatch.Elapsed;
            }

            lock (Locker)
            {
                IsComplete = true;
                // A failure leaves HasErrorDecision as it was. Decision waiters stay blocked until
                // DecideToAbort, DecideToIgnore or DecideToRetry is called.
                CompletedSuccessfully = false;
                CompletedSynchronously = completedSynchronously;
                Exception = exception;

                SignalWaitHandle();
            }
        }

        /// <summary>
        ///     Makes a decision to abort following an error condition.
        /// </summary>
        public void DecideToAbort()
        {
            lock (Locker)
            {
                // Abort and Retry are exclusive, and each decision sets both.
                HasErrorDecision = true;
                Retry = false;
                Abort = true;

                SignalDecisionWaitHandle();
            }
        }

        /// <summary>
        ///     Makes a decision to ignore the command which failed.
        /// </summary>
        public void DecideToIgnore()
        {
            lock (Locker)
            {
                HasErrorDecision = true;
                Retry = false;
                // Ignore clears both, so the caller moves on past the failure.
                Abort = false;

                SignalDecisionWaitHandle();
            }
        }

        /// <summary>
        ///     Makes a decision to retry the command following an error condition.
        /// </summary>
        public void DecideToRetry()
        {
            lock (Locker)
            {
                HasErrorDecision = true;
                Retry = true;
                Abort = false;

                SignalDecisionWaitHandle();
            }
        }

        /// <summary>
        ///     Releases unmanaged and - optionally - managed resources
        /// </summary>
        /// <param name="disposing">
        ///     <c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged
        ///     resources.
        /// </param>
        protected virtual void Dispose(bool disposing)
        {
            lock (Locker)
            {
                // Only the first disposal does work, and later calls return quietly.
                if (disposing && !Disposed)
                {
                    // Set first so the signal methods skip handles once disposal starts. Complete
                    // and DecideTo calls after this still update flags but signal nothing.
                    Disposed = true;

                    _waitHandle?.Dispose();

                    if (_errorDecisionWaitHandle != null)
                    {
                        _errorDecisionWaitHandle.Dispose();
                        _errorDecisionWaitHandle = null;
                    }

                    _stopWatch.Stop();
                }
            }
        }

        private void SignalDecisionWaitHandle()
        {
            lock (Locker)
            {
                // A missing handle is fine, because its later creation reads the flag.
                if (!Disposed && _errorDecisionWaitHandle != null)
                {
                    _errorDecisionWaitHandle.Set();
                }
            }
        }

        private void SignalWaitHandle()
        {
            lock (Locker)
            {
                if (!Disposed && _waitHandle != null)
                {
                    _waitHandle.Set();
                }
            }
        }
    }
}
