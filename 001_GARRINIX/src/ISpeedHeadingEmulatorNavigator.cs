/*
 * An emulator navigator with read-only Heading and Speed. It raises events carrying
 * ValueChangedEventArgs when either value changes, so callers observe changes rather than set
 * values.
 */
using System;
using SELVEREN.Common;

#nullable enable
namespace GARRINIX
{
    public interface ISpeedHeadingEmulatorNavigator : IEmulatorNavigator
    {
        double Heading { get; }
        double Speed { get; }

        event EventHandler<ValueChangedEventArgs<double>> HeadingChanged;
        event EventHandler<ValueChangedEventArgs<double>> SpeedChanged;
    }
}
