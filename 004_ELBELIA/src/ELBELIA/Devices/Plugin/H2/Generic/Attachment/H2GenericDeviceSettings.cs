namespace ELBELIA.Devices.Plugin.H2.Generic.Attachment;

/// <summary>
///     H2 generic device settings.
/// </summary>
public class H2GenericDeviceSettings
{
    /// <summary>
    ///     Default CTOR
    /// </summary>
    public H2GenericDeviceSettings()
    {
    }
}
