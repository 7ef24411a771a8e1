/*
 * Declares a host contract that finds actuators, exposes them as a full list, a connected list and
 * three named roles, reads or stores their settings each returning a bool, and disposes
 * asynchronously.
 */
using System.Collections.Concurrent;

using Microsoft.Extensions.Logging;

namespace ELBELIA.Cone.Device.Actuators
{
    public interface IPlanterActuatorHost : IAsyncDisposable
    {
        IReadOnlyList<IPlanterActuator> Actuators { get; }

        IPlanterActuator AlleyActuator { get; }

        IPlanterActuator ConeActuator { get; }

        IReadOnlyList<IPlanterActuator> ConnectedActuators { get; }

        IPlanterActuator SplitterActuator { get; }

        Task FindActuators();

        void InvalidateConnectedActuators();

        Task<bool> QueryMutableActuatorSettings();

        Task<bool> StoreImmutableActuatorSettings();

        Task<bool> StoreMutableActuatorSettings();
    }
}
