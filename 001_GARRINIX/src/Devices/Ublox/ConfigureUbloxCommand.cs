namespace GARRINIX.Devices.Ublox
{
    /// <summary>
    /// Represents a command to configure the L1C/A Ublox receiver 
    /// </summary>
    public class ConfigureUbloxCommand : UbloxCommand
    {
        /// <summary>
        /// Gets the class identifier for the standard NMEA command set.
        /// </summary>
        public const byte StandardNmeaClass = 0xF0;

        /// <summary>
        /// Initializes a new instance of the <see cref="ConfigureUbloxCommand"/> class.
        /// </summary>
        /// <param name="messageId">The identifier of the configuration message.</param>
        /// <param name="payload">The configuration payload.</param>
        /// <param name="commandName">Name of the command.</param>
        public ConfigureUbloxCommand(byte messageId, byte[] payload, string commandName = "CFG-MSG") : base(commandName, 0x06, messageId, (ushort)payload.Length, payload)
        {
            // Base for commands in configuration class 0x06; the payload length field comes from
            // the array, so payload must not be null.
            CommandAcknowledgementReplyType = UbloxResponse.StandardAcknowledgement;
        }
    }
}
