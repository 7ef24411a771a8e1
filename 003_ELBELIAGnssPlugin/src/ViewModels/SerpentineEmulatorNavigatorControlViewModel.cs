/*
 * Provides the navigator control for an NMEA emulator through IEmulatorNavigatorControlViewModel
 * and keeps the emulator passed in at construction.
 */
using ELBELIA.Gnss.Plugin.Views;
using GARRINIX.Devices;

using DorneBex.Mvvm.ViewModel;

using Microsoft.Extensions.Logging;

using System.Windows.Controls;

namespace ELBELIA.Gnss.Plugin.ViewModels;

/// <summary>
/// ViewModel for <see cref="SerpentineEmulatorNavigatorControl"/> 
/// </summary>
public class SerpentineEmulatorNavigatorControlViewModel : ViewModelBase, IEmulatorNavigatorControlViewModel
{
    private readonly NmeaEmulator _emulator;

    public SerpentineEmulatorNavigatorControlViewModel(NmeaEmulator emulator, ILoggerFactory loggerFactory) : base(loggerFactory)
    {
        _emulator = emulator;
    }

    /// <summary>
    /// Builds a new control on each call instead of reusing one.
    /// </summary>
    public Control GetControl() => new SerpentineEmulatorNavigatorControl();
}
