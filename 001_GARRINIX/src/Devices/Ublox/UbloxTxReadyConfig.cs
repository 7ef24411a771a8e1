namespace GARRINIX.Devices.Ublox
{
    /// <summary>
    /// TX ready pin setting of a port configuration (CFG-PRT); 0 turns the pin off.
    /// </summary>
    public enum UbloxTxReadyConfig : short
    {
        Disabled = 0
    }
}
