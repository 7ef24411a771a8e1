namespace GARRINIX.Devices.Hemisphere
{
    /// <summary>
    ///     Used to force a reboot on the Hemisphere receiver
    /// </summary>
    public class JResetCommand : JSaveCommand
    {
        /// <summary>
        ///     Initializes a new instance of the <see cref="JResetCommand" /> class.
        /// </summary>
        public JResetCommand()
            : base("JRESET", "$JRESET\r\n")
        {
        }

        /// <summary>
        ///     Forces a hard reset on apply
        ///     Might only be need on certain types, such as switch between GPS and GNSS
        ///     This will most likely cause a full reboot, should be used with caution
        /// </summary>
        public JResetCommand AsHardReset()
        {
            // Replaces the command text so the reset is sent with the BOOT argument; returns the
            // same instance so it can be chained.
            UpdateCommand("$JRESET,BOOT\r\n");
            return this;
        }
    }
}
