using System;
using CommunityToolkit.Mvvm.ComponentModel;
using DorneBex.Core;
using DorneBex.Mvvm.ViewModel;

namespace ELBELIA.Gnss.Plugin.ViewModels
{
  /// <summary>
  /// The view model displayed when the AB line capture setup fails.
  /// </summary>
  [Injectable(InjectAs.Transient)]
  public partial class HarvestAbLineCaptureSetupFailureViewModel : ViewModelBase, IHarvestAbLineCaptureSetupStep
  {
    [ObservableProperty]
    private string _message;

    /// <summary>
    /// Validity never changes on this screen, so handlers are discarded rather than stored.
    /// </summary>
    public event EventHandler ValidityChanged
    {
      add { }
      remove { }
    }

    /// <summary>
    /// The failure screen is terminal: the only way out is back to whichever step sent the user
    /// here.
    /// </summary>
    public bool CanMoveNext => false;
    public bool CanMovePrevious => true;
    public string ErrorMessage => null;
    public bool IsValid => false;
    public HarvestAbLineCaptureSetupStep Step => HarvestAbLineCaptureSetupStep.Failure;
    /// <summary>
    /// Set by the caller so that going back returns to the step that failed, not to a fixed step.
    /// </summary>
    public HarvestAbLineCaptureSetupStep PreviousStep { get; set; }

    // This VM does not support going to the next step.
    public HarvestAbLineCaptureSetupStep GetNextStep() => HarvestAbLineCaptureSetupStep.NoStep;

    public HarvestAbLineCaptureSetupStep GetPreviousStep() => PreviousStep;
  }
}
