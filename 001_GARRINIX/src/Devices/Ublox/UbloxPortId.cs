namespace GARRINIX.Devices.Ublox
{
    /// <summary>
    /// Port identifiers of the receiver as used in the port configuration (CFG-PRT) payload.
    /// </summary>
    public static class UbloxPortId
    {
        public const byte UART_1 = 1;
    }
}
