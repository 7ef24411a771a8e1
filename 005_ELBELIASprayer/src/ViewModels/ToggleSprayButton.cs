/*
 * Quad field view button that pauses and resumes spraying through the spray controller. Clicking
 * toggles IsPaused, whose change callback calls the controller and refreshes the icon, colour and
 * label. Spray and next-plot abort events also set IsPaused, with a flag that keeps that change
 * from sending another pause to the controller. The button also supplies its own views for its two
 * icons through a static converter event, and Dispose unsubscribes from that and both controller
 * events.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using ELBELIA.Alta;
using ELBELIA.Gnss.Plugin.ViewModels.SpatialField;
using ELBELIA.Sprayer.Device;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Wpf;
using DorneBex.Wpf.Converters;
using DorneBex.Wpf.Views;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Sprayer.ViewModels;

[Injectable(InjectAs.Transient)]
public sealed partial class ToggleSprayButton : QuadFieldViewButtonViewModel
{
    public const ButtonIcons PauseButtonIcon = DorneBex.Wpf.ButtonIcons.View_Player_Pause;

    public const ButtonIcons PlayButtonIcon = DorneBex.Wpf.ButtonIcons.View_Player_Play;

    public static readonly Color PausedTextColor = Colors.Red;

    public static readonly Color UnpausedTextColor = Colors.Black;

    private readonly ISprayController _sprayController;

    [ObservableProperty]
    private bool _isPaused;

    private bool _pauseTriggeredByAbort;

    public ToggleSprayButton(
        ISprayController sprayController, ILoggerFactory loggerFactory) : base(loggerFactory)
    {
        _sprayController = sprayController;

        _sprayController.SprayAborted += this.OnSprayAborted;
        _sprayController.NextPlotAborted += this.OnNextPlotAborted;
        // The converter event is static, so the handler stays attached after use unless Dispose
        // removes it.
        ButtonIconConverter.FindCustomIcon += this.OnFindCustomIcon;

        // Sets the starting look for the unpaused state: pause icon, black text.
        UpdateButtonState();
    }

    protected override Task OnClick()
    {
        IsPaused = !IsPaused;
        return Task.CompletedTask;
    }

    protected override void Dispose(bool disposing)
    {
        _sprayController.SprayAborted -= this.OnSprayAborted;
        _sprayController.NextPlotAborted -= this.OnNextPlotAborted;
        ButtonIconConverter.FindCustomIcon -= this.OnFindCustomIcon;

        base.Dispose(disposing);
    }

    partial void OnIsPausedChanged(bool value)
    {
        // A pause that comes from an abort skips PauseSpray, while any unpause always resumes
        // spraying.
        if (value && !_pauseTriggeredByAbort)
            _sprayController.PauseSpray();
        else if (!value)
            _sprayController.ResumeSpray();

        UpdateButtonState();
    }

    /// <summary>
    /// Only the pause and play icons are replaced with 24-sized app icons; any other icon is left
    /// alone.
    /// </summary>
    private void OnFindCustomIcon(object? sender, CustomButtonIconEventArgs e)
    {
        if (e.Icon == PauseButtonIcon)
            e.IconView = new AppIconView {Icon = AppIcon.Settings_Button_Pressed, IconSize = 24};
        else if (e.Icon == PlayButtonIcon)
            e.IconView = new AppIconView {Icon = AppIcon.Settings_Button_Unpressed, IconSize = 24};
    }

    private void OnNextPlotAborted(object? sender, EventArgs e)
    {
        // The flag holds only while the IsPaused setter runs its change callback. If the button is
        // already paused the value does not change, so the callback never runs.
        _pauseTriggeredByAbort = true;
        IsPaused = true;
        _pauseTriggeredByAbort = false;
    }

    private void OnSprayAborted(object? sender, EventArgs e)
    {
        _pauseTriggeredByAbort = true;
        IsPaused = true;
        _pauseTriggeredByAbort = false;
    }

    private void UpdateButtonState()
    {
        if (IsPaused)
        {
            // While paused the button shows the play icon and red paused text, so the icon shows
            // what a click will do.
            Icon = PlayButtonIcon;
            DisplayNameColor = PausedTextColor;
            DisplayName = Properties.Resources.ToggleSprayButton_PausedText;
        }
        else
        {
            Icon = PauseButtonIcon;
            DisplayNameColor = UnpausedTextColor;
            DisplayName = Properties.Resources.ToggleSprayButton_UnpausedText;
        }
    }
}
