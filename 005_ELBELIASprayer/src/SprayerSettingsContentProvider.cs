/*
 * Adds one settings entry, keyed "Actuator" and showing the toolbag app icon view, to the builder
 * the base class passes in, then returns that same builder.
 */
using ELBELIA.Alta;
using DorneBex.Mvvm;
using DorneBex.Wpf;
using System.Collections.Immutable;

namespace ELBELIA.Sprayer;

internal class SprayerSettingsContentProvider : SettingsContentProviderBase
{
    public SprayerSettingsContentProvider(IAsyncDispatcher dispatcher)
        : base(dispatcher)
    {
    }

    protected override ImmutableDictionary<string, object>.Builder ComposeSettingsContent(ImmutableDictionary<string, object>.Builder builder)
    {
        builder.Add("Actuator", GetAppIconView(AppIcon.Toolbag));
        return builder;
    }
}
