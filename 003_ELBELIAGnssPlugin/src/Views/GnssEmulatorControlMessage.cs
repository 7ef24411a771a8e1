using System.ComponentModel;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using GARRINIX.Devices;

namespace ELBELIA.Gnss.Plugin.Views;

/// <summary>
/// Screen message for the floating emulator control: carries the emulator the control steers and
/// hands the screen lifecycle on to <see cref="GnssEmulatorControlViewModel"/>, like the plugin's
/// other screen messages.
/// </summary>
public sealed class GnssEmulatorControlMessage : ScreenChangeMessage<GnssEmulatorControlViewModel>
{
    public GnssEmulatorControlMessage()
        : base(ViewContext.None)
    {
    }

    public GnssEmulatorControlMessage(NmeaEmulator emulator)
        : this()
    {
        Emulator = emulator;
    }

    /// <summary>
    /// The emulator the control shows; null for the default message, which the view model then
    /// leaves as it is.
    /// </summary>
    public NmeaEmulator? Emulator { get; }

    protected override async Task OnAppearing(IViewNavigation viewHost, IViewModel? viewModel, bool isReshow)
    {
        await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);
        await ViewModel.OnAppearing(this).ConfigureAwait(false);
    }

    protected override async Task OnAppeared(IViewNavigation viewHost, IViewModel? viewModel, bool isReshow)
    {
        await ViewModel.OnAppeared(this).ConfigureAwait(false);
        await base.OnAppeared(viewHost, viewModel, isReshow).ConfigureAwait(false);
    }

    protected override async Task OnDisappeared(IViewNavigation viewHost)
    {
        if (ViewModel is not null)
            await ViewModel.OnDisappeared(this).ConfigureAwait(false);

        await base.OnDisappeared(viewHost).ConfigureAwait(false);
    }

    protected override async Task OnDisappearing(
        IViewNavigation viewHost, IViewModel? viewModel, bool isReshow, CancelEventArgs cancelEventArgs)
    {
        if (ViewModel is not null)
        {
            await ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);
            if (cancelEventArgs.Cancel)
                return;
        }

        await base.OnDisappearing(viewHost, viewModel, isReshow, cancelEventArgs).ConfigureAwait(false);
    }
}
