/*
 * Emulates a receiver that moves at a speed and heading changed by hand. Update advances the given
 * position by Speed × interval along Heading and returns the new position together with both
 * values. The setters raise HeadingChanged or SpeedChanged on every assignment, even one that
 * keeps the same value.
 */
using DorneBex.Core;
using ELBELIA.Gnss.Plugin.Views;
using GARRINIX;
using GARRINIX.Geometry;
using GARRINIX.Positioning;
using SELVEREN.Common;

namespace ELBELIA.Gnss.Plugin;

#region ManualEmulatorNavigator

public class ManualEmulatorNavigator : ISpeedHeadingEmulatorNavigator, ISpeedChangeableNavigatorEmulator,
    IHeadingChangeableNavigatorEmulator
{
    #region Fields

    private double _heading;

    private double _speed;

    #endregion

    #region Constructor

    /// <summary>
    /// Both assignments go through the setters and so raise the change events, but no handler can
    /// be attached yet.
    /// </summary>
    public ManualEmulatorNavigator(double initialSpeed = 1d, double initialHeading = 0d)
    {
        Speed = initialSpeed;
        Heading = initialHeading;
    }

    #endregion

    #region IEmulatorNavigator

    public Tuple<GnssPosition, double, double> Update(double interval, GnssPosition position)
    {
        double distance = Speed * interval;

        GnssPosition destination = position.GetDestinationCoordinate(Heading, distance);

        return new Tuple<GnssPosition, double, double>(destination, Speed, Heading);
    }

    /// <summary>
    /// Only the heading returns to 0; speed stays as it is and the given position is not used.
    /// </summary>
    public Task Reset(GnssPosition position)
    {
        Heading = 0d;

        return Task.CompletedTask;
    }

    #endregion

    #region ISpeedHeadingEmulatorNavigator

    public event EventHandler<ValueChangedEventArgs<double>> HeadingChanged;

    public event EventHandler<ValueChangedEventArgs<double>> SpeedChanged;

    public double Heading
    {
        get => _heading;

        set
        {
            double old = _heading;
            _heading = value;
            HeadingChanged?.Invoke(this, new ValueChangedEventArgs<double>(value, old));
        }
    }

    public double Speed
    {
        get => _speed;

        set
        {
            double old = _speed;
            _speed = value;
            SpeedChanged?.Invoke(this, new ValueChangedEventArgs<double>(value, old));
        }
    }

    #endregion
}

#endregion
