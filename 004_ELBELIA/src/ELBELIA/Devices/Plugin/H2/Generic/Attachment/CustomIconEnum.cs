namespace ELBELIA.Devices.Plugin.H2.Generic.Attachment;

/// <summary>
/// The plugin's own icon ids, outside the host's ButtonIcons range; the button icon converter asks the plugin for
/// their views (see H2GenericHarvestServices).
/// </summary>
public enum CustomIconEnum
{
    /// <summary>The straw weight icon (Views.StrawIcon.IconId).</summary>
    StrawWeight = 21335,
}
