#nullable enable

namespace DorneBex.CodeGen;

using global::DorneBex.Mvvm;
using global::ELBELIA.Cone.ViewModels;
using global::ELBELIA.Cone.Views;

/// <summary>
/// A view registerer class for transient registrations of views.
/// </summary>
public sealed class HMConeViewRegisterer : IViewRegisterer
{
    /// <inheritdoc/>
    public void RegisterViews(IViewFactory factory)
    {
        // The lambda builds a new view on each call, which matches the transient registration.
        factory.Register<ActuatorControlsViewModel, ActuatorControlsView>(() => new());
    }
}
