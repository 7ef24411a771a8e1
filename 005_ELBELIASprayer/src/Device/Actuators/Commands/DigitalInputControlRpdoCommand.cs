/*
 * Sets a module's digital input mode by repeatedly sending RPDO1 at the 500 ms send interval until
 * the paired state-info TPDO reports the target mode. When the reported mode changes to the
 * target, sending stops and the command completes.
 */
namespace ELBELIA.Sprayer.Device.Actuators.Commands;

using System;
using Devices;
using VCG;
using Devices.VCG.Commands;
using Devices.VCG.Commands.Heartbeat;

public class DigitalInputControlRpdoCommand : RpdoCommand
{
    /// <summary>
    /// Read only when a command is constructed; changing it later leaves existing commands
    /// unchanged.
    /// </summary>
    public static int ReplyTimeout { get; set; } = 10000;
    
    private const int DigitalInputModeBit = 2;
    private const int SendInterval = 500;
    private readonly ActuatorModuleStateInfoTpdoCommand _actuatorModuleStateInfo;
    private DigitalInputMode _targetDigitalInputMode;

    public DigitalInputControlRpdoCommand(IVCGCommunication device, byte receiverNodeId, ActuatorModuleStateInfoTpdoCommand actuatorModuleStateInfo) : base(
        CustomCommandsHelper.GetRpdo1CommandKey(receiverNodeId),
        device,
        receiverNodeId,
        0,
        SendInterval,
        ReplyTimeout)
    {
        _actuatorModuleStateInfo = actuatorModuleStateInfo;
        _actuatorModuleStateInfo.DigitalInputModeChanged += WhenDigitalInputModeChanged;
    }
    
    private CanData BuildCanData()
    {
        byte b = 0;
        // Only bit 2 is used: Counter sends 0x04, and any other mode sends 0x00.
        b = b.SetBit(DigitalInputModeBit, _targetDigitalInputMode == DigitalInputMode.Counter);
        
        return CanData.CreateRpdo1Data(new[] { b }, ReceiverNodeId);
    }

    /// <inheritdoc />
    public override CanData SendData => BuildCanData();

    public IDeviceCommandResult ConfigureDigitalInputMode(DigitalInputMode mode)
    {
        if (_actuatorModuleStateInfo.DigitalInputMode == mode)
        {
            // The module is already in the target mode. No need to send xRPDO.
            return DeviceCommandResult.Completed(CommandKey);
        }
        // The target must be set before sending starts, because SendData builds each frame from
        // it.
        _targetDigitalInputMode = mode;
        return StartSending();
    }

    /// <inheritdoc />
    public override void Dispose()
    {
        _actuatorModuleStateInfo.DigitalInputModeChanged -= WhenDigitalInputModeChanged;
    }
    
    private void WhenDigitalInputModeChanged(object sender, EventArgs e)
    {
        // Mode changes to anything other than the target are ignored, so resending continues.
        if (_actuatorModuleStateInfo.DigitalInputMode != _targetDigitalInputMode)
        {
            // Not the target mode, keep sending RPDOs.
            return;
        }

        StopSending();
        CompleteCommand(false);
    }
}
