/*
 * Decides which setup step follows the first one, based on whether an AB line is to be captured
 * during harvest and on the current navigation direction.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using ELBELIA.Alta.Navigation;
using ELBELIA.Gnss.Plugin.Properties;
using DorneBex.Core;
using DorneBex.Mvvm.ViewModel;

namespace ELBELIA.Gnss.Plugin.ViewModels
{
  /// <summary>
  /// The view model for the first step of the harvest AB line capture setup.
  /// </summary>
  [Injectable(InjectAs.Transient)]
  public partial class HarvestAbLineCaptureSetupStep1ViewModel : ViewModelBase, IHarvestAbLineCaptureSetupStep
  {
    [ObservableProperty]
    private bool _captureAbLineInHarvest = true;

    public event EventHandler ValidityChanged
    {
      add { }
      remove { }
    }

    public string ErrorMessage { get; private set; }
    public bool IsValid => true;
    public bool CanMovePrevious => false;
    public bool CanMoveNext => IsValid;
    public NavigationDirection? NavigationDirection { get; set; }
    public HarvestAbLineCaptureSetupStep Step => HarvestAbLineCaptureSetupStep.Step1;

    /// <inheritdoc />
    public HarvestAbLineCaptureSetupStep GetNextStep()
    {
      // A MarkPatternA or MarkPatternB direction blocks capture, so the step records the warning
      // and sends the setup to Failure. A null direction does not match and passes. ErrorMessage
      // is not cleared on later calls.
      if (CaptureAbLineInHarvest && NavigationDirection is ELBELIA.Alta.Navigation.NavigationDirection.MarkPatternA or ELBELIA.Alta.Navigation.NavigationDirection.MarkPatternB)
      {
        ErrorMessage = Resources.Warning__Cannot_capture_AB_line_with_horizontal_navigator_pattern_;
        return HarvestAbLineCaptureSetupStep.Failure;
      }

      // With capture off the setup ends with NoStep. With capture on it continues to Step2.
      return !CaptureAbLineInHarvest ? HarvestAbLineCaptureSetupStep.NoStep : HarvestAbLineCaptureSetupStep.Step2;
    }

    public HarvestAbLineCaptureSetupStep GetPreviousStep() => HarvestAbLineCaptureSetupStep.NoStep;
  }
}
