namespace ELBELIA.Gnss.Plugin.ViewModels
{
    /// <summary>
    /// Gps is the default value (0).
    /// </summary>
    public enum SatelliteStatus
    {
        Gps,
        Glonass,
        Inactive,
        WaasEgnos
    }
}
