/*
 * Exposes one planter actuator's name, verbs and open or closed state to the view, and
 * re-announces the state properties whenever the actuator reports a change.
 */
using ELBELIA.Cone.Device.Actuators;
using DorneBex.Mvvm.ViewModel;

namespace ELBELIA.Cone.ViewModels;

public class ActuatorViewModel : ViewModelBase
{
	public ActuatorViewModel(IPlanterActuator actuator)
	{
		Actuator = actuator ?? throw new ArgumentNullException(nameof(actuator));
		Actuator.StateChanged += WhenActuatorStateChanges;
	}
	public IPlanterActuator Actuator { get; }
	public string CloseVerb => Actuator.CloseVerb;
	public bool IsClosed => Actuator.IsClosed;
	public bool IsOpen => Actuator.IsOpen;
	public string Name => Actuator.DisplayName;
	public string OpenVerb => Actuator.OpenVerb;
	public Devices.VCG.Commands.VCGActuatorState State => Actuator.State;
	protected override void Dispose(bool disposing)
	{
		base.Dispose(disposing);
		// Unsubscribing stops the actuator from holding a reference to this view model.
		Actuator.StateChanged -= WhenActuatorStateChanges;
	}
	/// <summary>
	/// Name and the verbs are not re-announced; only the state-derived properties are.
	/// </summary>
	private void WhenActuatorStateChanges(object? sender, EventArgs e)
	{
		OnPropertyChanged(nameof(IsClosed));
		OnPropertyChanged(nameof(IsOpen));
		OnPropertyChanged(nameof(State));
	}
}
