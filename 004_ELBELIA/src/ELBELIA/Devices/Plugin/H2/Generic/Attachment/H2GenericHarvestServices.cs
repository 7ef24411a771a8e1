/*
 * Ties harvest-mode behaviour to the shared cycle button and supplies a custom straw icon. The
 * constructor checks its arguments, sets an empty set of extra buttons and subscribes to the
 * static icon lookup on ButtonIconConverter. OnEnterHarvest resolves the cycle button state
 * machine from the service provider and hooks its preview click. OnExitHarvest unhooks it and
 * clears the reference. While harvesting, a click is refused with a warning toast as long as the
 * device is still busy with the previous plot.
 */
using ELBELIA.Alta;
using ELBELIA.Alta.Plugins;
using ELBELIA.Alta.ViewModels;
using ELBELIA.Devices.Plugin.H2.Generic.PlotCollector;
using DorneBex.Mvvm.Notification;
using DorneBex.Wpf.Converters;
using DorneBex.Wpf.Views;
using Microsoft.Extensions.Logging;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;

namespace ELBELIA.Devices.Plugin.H2.Generic.Attachment;

/// <summary>
///     Provides harvest-specific functionality.
/// </summary>
public class H2GenericHarvestServices : IHarvestService
{
    private readonly ILogger _logger;
    private readonly IServiceProvider _serviceProvider;

    /// <summary>
    ///      CTOR
    /// </summary>
    /// <param name="device"> The device. </param>
    /// <param name="serviceProvider"></param>
    /// <param name="configuration"> The plugin configuration for device creation. </param>
    /// <param name="logger"></param>
    public H2GenericHarvestServices(H2GenericAttachmentDevice device, IServiceProvider serviceProvider, PluginConfiguration configuration, ILogger<H2GenericHarvestServices> logger)
    {
        ArgumentNullException.ThrowIfNull(configuration, nameof( configuration ));
        ArgumentNullException.ThrowIfNull(serviceProvider);
        Device = device ?? throw new ArgumentNullException(nameof(device));
        _serviceProvider = serviceProvider;
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        HarvestButtons = Array.Empty<HarvestButton>();

        // Provide the custom Straw icon
        ButtonIconConverter.FindCustomIcon += OnProvideCustomIcon;
    }

    /// <summary>
    /// Set on harvest entry and null outside harvest; OnExitHarvest checks this to skip unhooking
    /// when entry never happened.
    /// </summary>
    public ICycleButtonStateMachine? CycleButton { get; private set; }

    /// <summary>
    ///     The associated device.
    /// </summary>
    public H2GenericAttachmentDevice Device { get; }

    /// <summary>
    ///    Extra harvest buttons
    /// </summary>
    public IEnumerable<HarvestButton> HarvestButtons { get; }

    /// <summary>
    ///     Called when the application enters harvest state.
    /// </summary>
    /// <param name="harvestConfiguration">The harvest configuration.</param>
    public Task OnEnterHarvest( HarvestConfiguration harvestConfiguration)
    {
       _logger.LogInformation("Entering Harvest with Straw Weigh enabled");
       // Unhooking the previously resolved instance first keeps a repeated entry from leaving a
       // second subscription behind.
       if (CycleButton is not null)
       {
           CycleButton.PreviewClick -= OnCycleButtonClicked;
       }
       CycleButton = _serviceProvider.GetRequiredService<ICycleButtonStateMachine>();
       CycleButton.PreviewClick += OnCycleButtonClicked;

        return Task.CompletedTask;
    }

    /// <summary>
    ///     Called when the application exits harvest state.
    /// </summary>
    public Task OnExitHarvest()
    {
        if (CycleButton is null)
        {
            return Task.CompletedTask;
        }

        CycleButton.PreviewClick -= OnCycleButtonClicked;
        CycleButton = null;
        return Task.CompletedTask;
    }

    private void OnCycleButtonClicked(object? sender, AsyncHandledEventArgs e)
    {
        // A disabled device leaves the event unhandled, so this plugin has no say in the cycle.
        if (!Device.IsEnabled)
        {
            return;
        }

        // Marking the preview handled is how the cycle request is refused while a plot is in
        // progress or still processing; the toast tells the operator why.
        if (Device.IsPlotInProgress || Device.IsProcessing)
        {
            e.SetHandled();
            ToastNotificationPost.SendWarning($"{Device.DisplayName} is still processing data from the previous plot.", "Cycle request ignored");
            return;
        }

        _logger.LogDebug("Cycle button clicked");
    }

    private void OnProvideCustomIcon(object? sender, CustomButtonIconEventArgs e)
    {
        switch (e.Icon)
        {
            // The plugin's own icon value is cast to the shared ButtonIcons type so it can match
            // e.Icon; any other icon leaves IconView unset.
            case (DorneBex.Wpf.ButtonIcons)CustomIconEnum.StrawWeight:
                _logger.LogDebug("Providing custom straw icon element");
                e.IconView = new AppIconView { Icon = AppIcon.MaterialEquivalenceElementMass };
                break;
        }
    }
}
