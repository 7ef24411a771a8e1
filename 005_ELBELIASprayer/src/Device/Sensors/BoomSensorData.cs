/*
 * Turns each raw flow-sensor frequency reading into a flow rate and an application rate, writes
 * both to this boom's device settings, then raises ValuesReceived with the same two values. The
 * constructor subscribes to the frequency property's ValueReceived event, and Dispose
 * unsubscribes. ConfigureFlowRateToApplicationRateConversion can be called at any time to set the
 * ground coverage rate, and later readings use it as the divisor.
 */
using ELBELIA.Devices.DeviceProperties;
using SELVEREN.Common.Units;
using System;
using System.Threading.Tasks;

namespace ELBELIA.Sprayer.Device.Sensors;

public class BoomSensorData : IBoomSensorData, IDisposable
{
    /// <summary>
    /// Ground area covered per second, used as the divisor for the application rate. Until it is
    /// configured it stays 1, so each application rate equals the flow in liters per second.
    /// </summary>
    private double _groundCoverageHectaresPerSecond = 1;

    public BoomSensorData(
        IDeviceProperty flowRateFrequencyReading,
        DeviceProperty<double> flowRateCoefficient,
        IDeviceSetting flowRateProperty,
        IDeviceSetting applicationRateProperty,
        int boomNumber,
        int moduleNumber,
        bool isFirstSensorOnModule,
        bool isLastSensorOnModule)
    {
        FlowRateFrequencyReading = flowRateFrequencyReading;
        FlowRateCoefficient = flowRateCoefficient;
        FlowRateProperty = flowRateProperty;
        ApplicationRateProperty = applicationRateProperty;
        BoomNumber = boomNumber;
        ModuleNumber = moduleNumber;
        IsFirstSensorOnModule = isFirstSensorOnModule;
        IsLastSensorOnModule = isLastSensorOnModule;
        flowRateFrequencyReading.ValueReceived += ConvertFrequencyToFlowRateAndApplicationRate;
    }

    public event EventHandler<BoomSensorDataReceivedEventArgs>? ValuesReceived;
    public IDeviceProperty FlowRateFrequencyReading { get; }
    public DeviceProperty<double> FlowRateCoefficient { get; }
    public IDeviceSetting ApplicationRateProperty { get; }
    public int BoomNumber { get; }
    public IDeviceSetting FlowRateProperty { get; }
    public bool IsFirstSensorOnModule { get; }
    public bool IsLastSensorOnModule { get; }
    public int ModuleNumber { get; }

    public void ConfigureFlowRateToApplicationRateConversion(double plotWidthMeters, double driveSpeedMetersPerSecond)
    {
        // Drive speeds within 0.001 m/s of zero count as stopped, and coverage becomes exactly
        // zero so that readings report an application rate of 0.
        if (Math.Abs(driveSpeedMetersPerSecond) < 0.001)
        {
            _groundCoverageHectaresPerSecond = 0;
            return;
        }

        // Example: a 2 m plot at 1.5 m/s gives 3 m²/s, which converts to 0.0003 ha/s.
        var squareMetersPerSecond = plotWidthMeters * driveSpeedMetersPerSecond;

        _groundCoverageHectaresPerSecond = UnitConverter.ConvertValue(
            squareMetersPerSecond,
            Unit.SquareMeters,
            Unit.Hectares);
    }

    private async void ConvertFrequencyToFlowRateAndApplicationRate(object? sender, DevicePropertyValueReceivedEventArgs args)
    {
        var frequency = Convert.ToDouble(args.Value);

        // The coefficient is read again for each reading, so a change applies from the next
        // reading. Under double division a zero coefficient gives an infinite or NaN result.
        var flowRateLitersPerSecond = frequency / FlowRateCoefficient.Value;
        // The per-minute flow goes only to FlowRateProperty and the event. The application rate is
        // computed from the per-second flow.
        var flowRateLitersPerMinute = UnitConverter.ConvertValue(flowRateLitersPerSecond, Unit.Minutes, Unit.Seconds);

        double applicationRateLitersPerHectare;
        // Comparing against double.Epsilon only matches an exact zero, which is the value the
        // stopped case sets.
        if (Math.Abs(_groundCoverageHectaresPerSecond) < double.Epsilon)
        {
            applicationRateLitersPerHectare = 0;
        }
        else
        {
            // Continuing the example, 0.006 L/s divided by 0.0003 ha/s gives 20 L/ha.
            applicationRateLitersPerHectare = flowRateLitersPerSecond / _groundCoverageHectaresPerSecond;
        }

        // ValuesReceived is raised only after both settings writes inside HandleAsync have
        // finished.
        await args.HandleAsync(async () =>
        {
            await FlowRateProperty.SetValueAsync(flowRateLitersPerMinute).ConfigureAwait(false);
            await ApplicationRateProperty.SetValueAsync(applicationRateLitersPerHectare).ConfigureAwait(false);
        }).ConfigureAwait(false);
        ValuesReceived?.Invoke(this, new BoomSensorDataReceivedEventArgs(applicationRateLitersPerHectare, flowRateLitersPerMinute));
    }

    public void Dispose()
    {
        // After this runs, no further readings are converted and no further events are raised.
        FlowRateFrequencyReading.ValueReceived -= ConvertFrequencyToFlowRateAndApplicationRate;
    }
}
