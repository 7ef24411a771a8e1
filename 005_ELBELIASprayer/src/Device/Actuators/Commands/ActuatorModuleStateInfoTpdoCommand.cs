namespace ELBELIA.Sprayer.Device.Actuators.Commands;

using System;
using Devices;
using VCG;
using Devices.VCG.Commands;
using Devices.VCG.Commands.Heartbeat;

/// <summary>
/// Accepts information from the state info TPDO1 messages.
/// </summary>
public class ActuatorModuleStateInfoTpdoCommand : TpdoCommand
{
    private DigitalInputMode _digitalInputMode;

    /// <summary>
    /// Initializes a new instance of the <see cref="ActuatorModuleStateInfoTpdoCommand" /> class.
    /// </summary>
    /// <param name="vcgCommunication">Device that communicates with the node.</param>
    /// <param name="senderNodeId">Node ID for the other node that will send TPDO messages to us.</param>
    public ActuatorModuleStateInfoTpdoCommand(IVCGCommunication vcgCommunication, byte senderNodeId) : base(CustomCommandsHelper.GetTpdo1CommandKey(senderNodeId),
        vcgCommunication,
        senderNodeId)
    {
    }

    /// <summary>
    /// The current Digital Input mode querried from the ActuatorModule.
    /// </summary>
    public DigitalInputMode DigitalInputMode
    {
        get => _digitalInputMode;
        private set
        {
            // Raises the changed event only on a real change, so repeated TPDOs with the same mode
            // do not trigger listeners.
            if (value == DigitalInputMode)
                return;

            _digitalInputMode = value;
            DigitalInputModeChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public event EventHandler DigitalInputModeChanged;
        
    /// <inheritdoc />
    public override void Dispose()
    {
    }

    /// <inheritdoc />
    public override void ProcessReply(CanDataReceivedEventArgs args)
    {
        // Other packet types are left unhandled for other commands.
        if (args.Data.PacketType != PacketType.Tpdo1Rtr)
        {
            return;
        }

        // Bit 1 of the first data byte set means Counter, clear means LimitSwitch.
        DigitalInputMode = args.Data.Data[0].IsBitSet(1) ? DigitalInputMode.Counter : DigitalInputMode.LimitSwitch;
        
        args.Handled = true;
    }
}
