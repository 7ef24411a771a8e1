/*
 * Extends IEmulatorNavigator with read-only Heading and Speed, each paired with a change event
 * carrying doubles.
 */
using System;
using ELBELIA.Gnss.Plugin;
using DorneBex.Core;

public interface ISpeedHeadingEmulatorNavigator : IEmulatorNavigator
{
    double Heading { get; }

    double Speed { get; }

    event EventHandler<ValueChangedEventArgs<double>> HeadingChanged;

    event EventHandler<ValueChangedEventArgs<double>> SpeedChanged;
}
