namespace ELBELIA.Devices.Plugin.H2.Generic.PlotCollector;

/// <summary>
///     Plot collector for the H2Generic device.
/// </summary>
public interface IH2GenericPlotCollectorDevice
{
    /// <summary>
    ///     The current observer.
    /// </summary>
    int CurrentObserver { get; }

    /// <summary>
    ///     Add second observer cycle data.
    /// </summary>
    /// <param name="weightData"></param>
    void AddSecondObserverWeightCycleData( object weightData );

    /// <summary>
    ///     Add second observer plot data.
    /// </summary>
    /// <param name="weightData"></param>
    void AddSecondObserverWeightPlotData( object weightData );

    /// <summary>
    ///     Complete second observer cycle and switch back to first observer.
    /// </summary>
    Task CompleteSecondObserverCycle();

    /// <summary>
    ///     Disable twin mode.
    /// </summary>
    void DisableTwinMode();

    /// <summary>
    ///     Enable twin mode.
    /// </summary>
    void EnableTwinMode();

    /// <summary>
    ///     Trigger second observer cycle.
    /// </summary>
    /// <remarks> This is an asynchronous operation as we ensure all event dispatches are complete.</remarks>
    Task StartSecondObserverCycle();
}
