namespace ELBELIA.Gnss.Plugin
{
    /// <summary>
    /// Generic is the default value (0), so an unassigned ReceiverType means Generic, not Auto.
    /// </summary>
    public enum ReceiverType
    {
        Generic,
        PerformanceNmea,
        Auto,
        Hemisphere,
        Ublox,
        NovatelOem6
    }
}
