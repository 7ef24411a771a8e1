using System.Collections.Immutable;
using ELBELIA.Alta;
using DorneBex.Mvvm;

namespace ELBELIA.Devices.Plugin.H2.Generic.Attachment;

/// <summary>
/// Supplies the settings screen's content for the generic attachment: the weight settings category keyed Weight
/// shows the element-mass icon (the same icon the straw weight button uses).
/// </summary>
public class H2SettingsContentProvider : SettingsContentProviderBase
{
    public H2SettingsContentProvider(IAsyncDispatcher dispatcher)
        : base(dispatcher)
    {
    }

    protected override ImmutableDictionary<string, object>.Builder ComposeSettingsContent(ImmutableDictionary<string, object>.Builder builder)
    {
        builder.Add("Weight", GetAppIconView(AppIcon.MaterialEquivalenceElementMass));
        return builder;
    }
}
