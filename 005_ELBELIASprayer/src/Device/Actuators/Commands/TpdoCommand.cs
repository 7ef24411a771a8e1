/*
 * Base for commands that only listen for frames from one node and never send. SendData is null and
 * IsHandler is true, and the node id passed in is stored as ReceiverNodeId. Subclasses compare
 * each frame's Sender against that id.
 */
using ELBELIA.Devices;
using ELBELIA.Devices.VCG;
using ELBELIA.Devices.VCG.Commands;
using System;

namespace ELBELIA.Sprayer.Device.Actuators.Commands
{
    public abstract class TpdoCommand : VCGCommand, IDisposable
    {
        #region Constructors                                                                            
        protected TpdoCommand(int commandKey, IVCGCommunication vcgCommunication, byte senderNodeId) :
            base(commandKey, vcgCommunication)
        {
            // The constructor parameter is the sending node, yet it is stored in ReceiverNodeId,
            // which is the name subclasses filter on.
            ReceiverNodeId = senderNodeId;
        }
        #endregion

        #region Properties

        protected override CanCommandType Type => CanCommandType.PeerToPeer;
        public override CanData SendData => null;

        public override bool IsHandler => true;

        #endregion

        #region Methods
        public abstract void Dispose();
        #endregion
    }
}
