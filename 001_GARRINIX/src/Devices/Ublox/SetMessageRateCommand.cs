/*
 * Builds a message-rate command from a three-byte payload (standard NMEA class, message id, rate),
 * sent under the CFG-MSG id and expecting the standard acknowledgement.
 */
namespace GARRINIX.Devices.Ublox
{
    public class SetMessageRateCommand : ConfigureUbloxCommand
    {
        public SetMessageRateCommand(UbloxNmeaMessages message, byte rate)
            : base(PollMessageConfigCommand.CfgMsgId, CreatePayload(message, rate), "SET-MSG-RATE-" + message)
        {
            CommandAcknowledgementReplyType = UbloxResponse.StandardAcknowledgement;
        }

        private static byte[] CreatePayload(UbloxNmeaMessages message, byte rate)
        {
            return new byte[] {StandardNmeaClass, (byte) message, rate};
        }
    }
}
