// Stands in for the host's VCG device framework value types (ELBELIA.Devices.VCG, .Commands, .Emulator,
// .DeviceProperties): module modes, actuator states and types, command kinds, node
// states, well-known CAN addresses and commands, the property groups VCG settings are listed in, and the SDO
// attributes the emulated modules mark their object dictionary with.
using ELBELIA.Devices.DeviceProperties;

namespace ELBELIA.Devices.VCG
{
    public static class VCG
    {
        /// <summary>
        /// What a module's digital inputs read. The module's control PDO carries one bit (bit 2 of RPDO1): 0 for plain
        /// digital inputs, 1 for frequency readings. The firmware device asks for the frequency mode under the name
        /// DigitalInputDevice2SafetyFunction, the diagnostics look for RawFrequency and the emulator for Fill: one mode.
        /// </summary>
        public enum DigitalInputMode : byte
        {
            DigitalInput = 0,
            DigitalInputDevice2SafetyFunction = 1,
            RawFrequency = DigitalInputDevice2SafetyFunction,
            Fill = DigitalInputDevice2SafetyFunction,
        }

        public enum LEDState : byte
        {
            On = 1,
        }
    }

    /// <summary>The CANopen node states a module reports in its heartbeat.</summary>
    public enum NodeState : byte
    {
        BootUp = 0,
        Stopped = 4,
        Operational = 5,
        PreOperational = 127,
    }

    /// <summary>How the CAN adapter is reached.</summary>
    public enum CanCommunicationTransport
    {
        Serial,
        Usb,
    }

    /// <summary>CAN addresses with a fixed role on the bus.</summary>
    public static class WellKnownAddress
    {
        /// <summary>The cab's master console (remote enter button).</summary>
        public const byte CabMaster = 1;

        /// <summary>This program's node (the sender of its commands and its heartbeat).</summary>
        public const byte Host = 0x7E;

        /// <summary>The first actuator module; module n is at FirstActuatorModule + n - 1.</summary>
        public const byte FirstActuatorModule = 64;
    }

    /// <summary>Peer-to-peer command ids with a fixed meaning.</summary>
    public enum WellKnownCommand
    {
        RemoteEnterButtonPress = 0x20,
    }
}

namespace ELBELIA.Devices.VCG.Commands
{
    /// <summary>How an actuator output drives its valve.</summary>
    public enum ActuatorType
    {
        None = 0,
        Off = None,
        NormallyClosed = 1,
        GateSolenoid = 2,
        Latching = 3,
        Relay = 4,
        Vent = 5,
        BottomHatch = 6,
        Unknown = 255,
    }

    /// <summary>An actuator's state as its module reports it (TPDO4).</summary>
    public enum VCGActuatorState : byte
    {
        FullyOpen = 0,
        FullyClosed = 1,
        Opening = 2,
        Closing = 3,
        OpenedPartially = 4,
        OpeningForced = 5,
        ClosingForced = 6,
    }

    /// <summary>The command byte of an actuator command (RPDO2).</summary>
    public enum ActuatorCommandType : byte
    {
        None = 0,
        Open = 1,
        Close = 2,
        Cycle = 3,
    }

    public enum CanCommandType
    {
        PeerToPeer,
        Broadcast,
    }
}

namespace ELBELIA.Devices.VCG.DeviceProperties
{
    /// <summary>The groups VCG module settings are listed in.</summary>
    public static class VCGPropertyGroups
    {
        public static DevicePropertyGrouping SystemSettings { get; } = new("System", "SystemSettings", 0, 0);

        public static DevicePropertyGrouping DigitalInputsGrouping { get; } = new("System", "DigitalInputs", 0, 1);
    }

    /// <summary>Formats shared by the VCG module settings.</summary>
    public static class VCGProperties
    {
        /// <summary>Decimal values (coefficients, thresholds) with up to four whole digits and three decimals.</summary>
        public static IDevicePropertyValueFormatter DefaultFloatFormatter { get; } = new DecimalValueFormatter(4, 3);
    }
}

namespace ELBELIA.Devices.VCG.Emulator
{
    /// <summary>Marks an emulated module's property as the object dictionary entry at (index, sub-index).</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class SdoAttribute : Attribute
    {
        public SdoAttribute(int index, int subIndex)
        {
            Index = index;
            SubIndex = subIndex;
        }

        /// <summary>A member of a record entry: its sub-index within the record.</summary>
        public SdoAttribute(int subIndex) : this(-1, subIndex)
        {
        }

        public int Index { get; }
        public int SubIndex { get; }
    }

    /// <summary>Marks an array property as <paramref name="count"/> records at consecutive indexes from <paramref name="index"/>.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class MultiIndexSdoAttribute : Attribute
    {
        public MultiIndexSdoAttribute(int index, int count)
        {
            Index = index;
            Count = count;
        }

        public int Index { get; }
        public int Count { get; }
    }
}
