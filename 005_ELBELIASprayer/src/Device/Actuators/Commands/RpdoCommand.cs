/*
 * Base for peer-to-peer commands that are sent repeatedly. StartSending sends SendData once with
 * the configured timeout and then turns on cyclic sending by restoring the original interval.
 * StopSending sets the interval to null. A command timeout calls StopSending before the base
 * handling, so a timed-out command stops repeating. Replies are ignored and IsHandler is false.
 */
using ELBELIA.Devices;
using ELBELIA.Devices.VCG;
using ELBELIA.Devices.VCG.Commands;
using GARRINIX.Devices.Commands;
using System;

namespace ELBELIA.Sprayer.Device.Actuators.Commands
{
    public abstract class RpdoCommand : VCGCommand, IDisposable
    {
        #region Constructors                                                                            
        protected RpdoCommand(int commandKey, IVCGCommunication device,
            byte receiverNodeId, byte pdoIndex,
            int cyclicSendInterval, int timeout) :
            base(commandKey, device)
        {
            PdoIndex = pdoIndex;
            ReceiverNodeId = receiverNodeId;
            // Kept apart from CyclicalSendInterval so StartSending can restore it after
            // StopSending has cleared the interval to null.
            OriginalCyclicSendInterval = cyclicSendInterval;
            Timeout = timeout;
        }
        #endregion                                                                                      

        #region Properties

        protected override CanCommandType Type => CanCommandType.PeerToPeer;

        public override bool IsHandler => false;

        public int OriginalCyclicSendInterval { get; }

        public byte PdoIndex { get; }

        public CanData LastSentData { get; protected set; }
        #endregion

        #region Methods                                                                                 
        public abstract void Dispose();

        protected override void OnCommandTimeout()
        {
            StopSending();
            base.OnCommandTimeout();
        }

        public override void ProcessReply(CanDataReceivedEventArgs args)
        {
        }

        public virtual IDeviceCommandResult StartSending()
        {
            var result = Send(false, default(CanCommandType), SendData, Timeout);

            // Set after the first Send, so cyclic sending resumes even when that Send's result
            // reports a failure.
            CyclicalSendInterval = OriginalCyclicSendInterval;

            return result;
        }

        public virtual void StopSending()
        {
            CyclicalSendInterval = null;
        }
        #endregion
    }
}
