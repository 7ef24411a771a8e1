using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using ELBELIA.Gnss.Plugin.Properties;
using DorneBex.Wpf.ViewModels;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Gnss.Plugin.ViewModels;

public abstract partial class ABLineWizardStep : DorneBex.Mvvm.WizardStep
{
    /// <summary>
    /// Every step starts with the shared wizard title; a step can replace it and the change is
    /// raised to bindings through the generated Header property.
    /// </summary>
    [ObservableProperty] 
    private string _header = Resources.AB_Line_Wizard;

    /// <summary>
    /// Steps are built only by the wizard view model that owns them, so a null parent is rejected
    /// at once rather than failing later in GnssDevice.
    /// </summary>
    protected ABLineWizardStep(FieldABLineWizardViewModel parent, ILoggerFactory loggerFactory)
        : base(loggerFactory)
    {
        Parent = parent ?? throw new ArgumentNullException(nameof(parent));
    }

    /// <summary>
    /// The available field action buttons for the Step
    /// </summary>
    public virtual IReadOnlyList<IconButtonViewModel> ActionButtons { get; } = Array.Empty<IconButtonViewModel>();

    /// <summary>
    /// The <see cref="IGnssPlugin"/>
    /// </summary>
    public IGnssPlugin GnssDevice => Parent.GnssDevice;

    /// <summary>
    /// False until the parent has a message, so a step checked before navigation sees normal mode,
    /// not field-layout mode.
    /// </summary>
    public bool IsFieldLayout => Parent?.Message?.IsFieldLayout ?? false;

    /// <summary>
    /// The parent <see cref="FieldABLineWizardViewModel"/>
    /// </summary>
    public FieldABLineWizardViewModel Parent { get; }

    /// <summary>
    /// Called when a wizard is appearing
    /// </summary>
    /// <param name="message">The <see cref="FieldABLineWizardMessage"/></param>
    public virtual Task OnAppeared(FieldABLineWizardMessage message) => Task.CompletedTask;

    /// <summary>
    /// Called when a wizard is preparing to disappear
    /// </summary>
    /// <param name="message">The <see cref="FieldABLineWizardMessage"/> being disappeared</param>
    /// <param name="cancelEventArgs">Cancel even args used to cancel disappearing</param>
    public virtual Task OnDisappearing(FieldABLineWizardMessage message, CancelEventArgs cancelEventArgs) => Task.CompletedTask;
}
