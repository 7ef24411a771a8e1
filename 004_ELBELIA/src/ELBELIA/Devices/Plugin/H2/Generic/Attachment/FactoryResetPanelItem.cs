/*
 * Settings panel entry that factory-resets a VCGDevice. It shows only while the device is enabled
 * and never has children. Its view is a SettingDescriptionView whose content is a button wired to
 * the generated QueryFactoryResetCommand. Pressing the button shows a warning, and confirming runs
 * PerformFactoryReset: that shows a progress message, resets the device on a worker task, waits
 * one second, disables the device if it is not Operational, and then disposes the message.
 */
namespace ELBELIA.Devices.Plugin.H2.Generic.Attachment;

using System.Windows.Controls;
using ELBELIA.Alta.ViewModels.Setup;
using ELBELIA.Devices.VCG;
using DorneBex.Mvvm;
using Microsoft.Extensions.Logging;
using DorneBex.Mvvm.Notification;
using ELBELIA.Alta.Setup;
using DorneBex.Mvvm.ViewModel;
using CommunityToolkit.Mvvm.Input;
using ELBELIA.Alta.Views.Setup;

public partial class FactoryResetPanelItem : SettingPanelItem
{
    public FactoryResetPanelItem
    (
        VCGDevice h2,
        IViewFactory viewFactory,
        IViewModelLocator viewModelLocator,
        ILoggerFactory loggerFactory
    ) : base(viewFactory, viewModelLocator, loggerFactory)
    {
        this.H2 = h2 ?? throw new ArgumentNullException(nameof(h2));
    }

    public override string DisplayName => ELBELIA.Alta.Properties.Resource.FactoryReset;

    public override string Name => ELBELIA.Alta.Properties.Resource.FactoryReset;

    public VCGDevice H2 { get; }

    public override bool HasChildren => false;

    public override bool IsVisible => this.H2.IsEnabled;
    /// <summary>
    /// Returns null instead of an empty list, matching HasChildren being false.
    /// </summary>
    protected override List<ISettingPanelItem> GetChildren()
    {
        return null;
    }

    protected override object OnCreateView()
    {
        var view = this.ViewFactory.CreateView<SettingDescriptionView>();

        // If the factory returns a different view type, the description and button are skipped but
        // the view is still bound and returned.
        if (view is SettingDescriptionView desc)
        {
            desc.Description = ELBELIA.Alta.Properties.Resource.FactoryResetDescription;
            desc.Title = this.DisplayName;
            desc.Content = new Button()
            {
                Command = this.QueryFactoryResetCommand,
                Content = this.DisplayName
            };
        }

        // The panel item itself serves as the view model.
        view.BindViewModel(this);

        return view;
    }

    private async Task PerformFactoryReset()
    {
        var msg = await ProgressMessage.ShowAsync(ELBELIA.Alta.Properties.Resource.ResettingToFactoryDefaultsMessage);
        try
        {
            // The one-second delay runs after the reset completes and before NodeState is checked.
            await Task.Run(async () =>
            {
                await this.H2.FactoryReset();

                await Task.Delay(TimeSpan.FromSeconds(1));
            });

            //Turn off for now to avoid confusion as the device won't turn
            //back on after being reset to factory defaults.
            if (this.H2.NodeState != NodeState.Operational)
            {
                await this.H2.Disable(true);
            }
        }
        finally
        {
            // Runs even when the reset throws, so the progress message is cleared. The exception
            // still propagates to the caller.
            if (msg is not null)
            {
                await msg.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// The CommunityToolkit generator turns this method into the QueryFactoryResetCommand property
    /// used by the button.
    /// </summary>
    [RelayCommand]
    private Task QueryFactoryReset()
    {
        // The reset runs only if the user picks the factory-reset action. Cancel does nothing.
        return UserNotification.ShowWarning(ELBELIA.Alta.Properties.Resource.InitiateFactoryResetMessage, this.DisplayName,
                NotificationAction.ForAction(() => this.PerformFactoryReset(), ELBELIA.Alta.Properties.Resource.FactoryReset, true),
                NotificationAction.NoOp(ELBELIA.Alta.Properties.Resource.Cancel_Button_Text));
    }
}
