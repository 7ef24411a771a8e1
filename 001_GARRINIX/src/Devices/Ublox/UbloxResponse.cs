namespace GARRINIX.Devices.Ublox
{
    /// <summary>
    /// What completes a <see cref="UbloxCommand"/>: an ACK-ACK alone (CFG set commands), the reply
    /// frame with the command's class and id followed by an ACK-ACK (CFG polls), or the reply frame
    /// alone (polls outside the CFG class, such as MON-VER).
    /// </summary>
    public enum UbloxResponse
    {
        StandardAcknowledgement,
        CommandIdReplyAndStandardAcknowledgement,
        MatchedCommandId
    }
}
