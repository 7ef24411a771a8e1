namespace ELBELIA.Sprayer.Device.Sensors;


/// <summary>
/// Represents a location at which data should be logged when the plotmap restarts.
/// </summary>
public abstract record BackupData
{
    /// <summary>
    /// Records the supplied position's data to the current map.
    /// </summary>
    public abstract void Log();
}
