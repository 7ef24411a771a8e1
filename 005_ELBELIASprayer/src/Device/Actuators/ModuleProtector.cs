using ELBELIA.Devices.VCG;
using ELBELIA.Devices.VCG.Commands;
using ELBELIA.Sprayer.Properties;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ELBELIA.Sprayer.Device.Actuators
{
    /// <summary>
    /// Limits how many actuators may be closed or pending at once so boom sensors keep working.
    /// </summary>
    public class ModuleProtector : IModuleProtector
    {
        void RaiseMaxSimultaneousActuationsChanged()
        {
            MaxSimultaneousActuationsChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Upper bound for ConfigureMaxSimultaneousActuations; no lower bound is checked.
        /// </summary>
        private const int AbsoluteMaxSimultaneousActuations = 3;

        readonly IList<IVCGActuator> _actuators = new List<IVCGActuator>();
        /// <summary>
        /// Serialises registration, close and open so two callers cannot both pass the limit check.
        /// </summary>
        readonly SemaphoreSlim _lock = new SemaphoreSlim(1,1);
        int _maxSimultaneousActuations = 2;

        public int MaxSimultaneousActuations
        {
            get => _maxSimultaneousActuations;
            private set
            {
                // Raised only on a real change, so repeating the same value stays quiet.
                bool raiseEvent = value != _maxSimultaneousActuations;
                _maxSimultaneousActuations = value;
                if (raiseEvent)
                {
                    RaiseMaxSimultaneousActuationsChanged();
                }
            }
        }

        public event EventHandler? MaxSimultaneousActuationsChanged;

        /// <summary>
        /// Registers an existing actuator
        /// </summary>
        /// <param name="actuator">Actuator to register</param>
        public void RegisterActuator(IVCGActuator actuator)
        {
            using var _ = _lock.WaitAsDisposable();
            // Duplicates are ignored so an actuator is counted only once.
            if (!_actuators.Contains(actuator))
            {
                _actuators.Add(actuator);
            }
        }

        /// <summary>
        /// Configures the number of simultaneous actuations that can occur at one time.
        /// </summary>
        /// <remarks>
        /// We require a maximum number of simultaneous actuations so that Boom sensors can function properly.
        /// </remarks>
        /// <param name="maxSimultaneousActuations">Value between 1 and 3</param>
        /// <exception cref="ArgumentOutOfRangeException">if greater than 3</exception>
        public void ConfigureMaxSimultaneousActuations(int maxSimultaneousActuations)
        {
            if (maxSimultaneousActuations > AbsoluteMaxSimultaneousActuations)
            {
                throw new ArgumentOutOfRangeException(nameof(maxSimultaneousActuations));
            }

            MaxSimultaneousActuations = maxSimultaneousActuations;
        }
        
        /// <summary>
        /// Whether another actuator could be closed.
        /// </summary>
        /// <remarks>
        /// We require a maximum number of simultaneous actuations so that Boom sensors can function properly.
        /// This method allows for the check if any actuation can be allowed.
        /// </remarks>
        public bool CanCloseAnotherActuator(IVCGActuator? actuatorToClose = null)
        {

            // Counts how many actuators are closed or have a pending action.
            var closedCount = _actuators.Count(actuator =>
            {
                // Excluding the target means closing an actuator that is already counted does not
                // count it twice.
                if ((actuatorToClose == null || actuator != actuatorToClose)
                    && actuator.ActuatorType != ActuatorType.Unknown)
                {
                    return !actuator.IsOpen || actuator.OpenPending || actuator.ClosePending || actuator.CyclePending;
                }

                return false;
            });

            // If the number of actuators that are closed is less than the max simultaneous active cutoffs, then
            // the actuator can be closed.
            return closedCount < MaxSimultaneousActuations;
        }

        /// <summary>
        /// Fails if too many actuators are subsequently activated.
        /// </summary>
        /// <remarks>
        /// We require a maximum number of simultaneous actuations so that Boom sensors can function properly.
        /// This method allows for the check if any actuation can be allowed.
        /// </remarks>
        /// <exception cref="TooManySimultaneousActuationsException">if another actuator cannot be closed</exception>
        public async Task CloseActuatorSafely(IVCGActuator actuator)
        {
            using var _ = await _lock.WaitAsyncAsDisposable();
            // An actuator that is already closed with no pending open or cycle needs no change.
            if (actuator.IsClosed && !actuator.CyclePending && !actuator.OpenPending && !actuator.CyclePending)
            {
                return;
            }

            // Checked under the lock, so the count cannot change between this check and the close.
            if (!CanCloseAnotherActuator(actuator))
            {
                throw new TooManySimultaneousActuationsException(string.Format(
                    Resources.Cannot_enable_more_than__0__actuators_on__1_, MaxSimultaneousActuations,
                    string.Format(Resources.ActuatorModuleNameFormat, actuator.ModuleNumber)));
            }

            await actuator.Close();
        }

        /// <summary>
        /// Opens the actuator while holding the module lock.
        /// </summary>
        public async Task OpenActuatorSafely(IVCGActuator actuator)
        {
            using var _ = await _lock.WaitAsyncAsDisposable();
            await actuator.Open();
        }
    }
}
