/*
 * Adds one entry to the settings content composed by the base class, keyed "Actuator", whose value
 * is an actuator app icon view.
 */
using System.Collections.Immutable;
using ELBELIA.Alta;
using ELBELIA.Alta.Plugins;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Cone;

internal class ConeSettingsContentProvider : SettingsContentProviderBase
{
    public ConeSettingsContentProvider(IAsyncDispatcher dispatcher) : base(dispatcher)
    {
    }

    protected override ImmutableDictionary<string, object>.Builder ComposeSettingsContent(
        ImmutableDictionary<string, object>.Builder builder)
    {
        // ImmutableDictionary's Builder.Add throws if the builder already holds an "Actuator" key.
        builder.Add("Actuator", GetAppIconView(AppIcon.Actuator2));
        return builder;
    }
}
