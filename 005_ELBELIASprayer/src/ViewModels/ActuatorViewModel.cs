/*
 * Wraps one sprayer actuator for binding: it passes through the actuator's name, verbs and state,
 * and raises change notifications for IsClosed, IsOpen and State whenever the actuator reports a
 * state change.
 */
using System;


using ELBELIA.Devices.VCG.Commands;
using ELBELIA.Sprayer.Device.Actuators;
using DorneBex.Mvvm.ViewModel;

namespace ELBELIA.Sprayer.ViewModels;

public sealed class ActuatorViewModel : ViewModelBase
{
    public ActuatorViewModel(ISprayerActuator actuator)
    {
        Actuator = actuator ?? throw new ArgumentNullException(nameof(actuator));
        Actuator.StateChanged += WhenActuatorStateChanges;
    }
    public ISprayerActuator Actuator { get; }
    public string CloseVerb => Actuator.CloseVerb;
    public bool IsClosed => Actuator.IsClosed;
    public bool IsOpen => Actuator.IsOpen;
    public string Name => Actuator.DisplayName;
    public string OpenVerb => Actuator.OpenVerb;
    public VCGActuatorState State => Actuator.State;

    /// <summary>
    /// Unhooks the handler added in the constructor, so the actuator's event no longer references
    /// this wrapper after disposal.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        Actuator.StateChanged -= WhenActuatorStateChanges;
    }

    private void WhenActuatorStateChanges(object? sender, EventArgs e)
    {
        OnPropertyChanged(nameof(IsClosed));
        OnPropertyChanged(nameof(IsOpen));
        OnPropertyChanged(nameof(State));
    }
}
