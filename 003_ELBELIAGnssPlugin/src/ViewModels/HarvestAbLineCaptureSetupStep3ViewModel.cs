/*
 * The last setup step. It is always valid, ends the sequence with NoStep and leads back to Step2.
 */
using System;
using DorneBex.Core;
using DorneBex.Mvvm.ViewModel;

namespace ELBELIA.Gnss.Plugin.ViewModels
{
  /// <summary>
  /// The view model for the third step of the harvest AB line capture setup.
  /// </summary>
  [Injectable(InjectAs.Transient)]
  public class HarvestAbLineCaptureSetupStep3ViewModel : ViewModelBase, IHarvestAbLineCaptureSetupStep
  {
    /// <summary>
    /// Validity never changes here, so handlers are discarded and the event is never raised.
    /// </summary>
    public event EventHandler ValidityChanged
    {
      add { }
      remove { }
    }

    public string ErrorMessage => null;
    public bool IsValid => true;
    public bool CanMovePrevious => true;
    public bool CanMoveNext => IsValid;
    public HarvestAbLineCaptureSetupStep Step => HarvestAbLineCaptureSetupStep.Step3;
    /// <summary>
    /// Returning NoStep means that no step follows this one.
    /// </summary>
    public HarvestAbLineCaptureSetupStep GetNextStep() => HarvestAbLineCaptureSetupStep.NoStep;

    public HarvestAbLineCaptureSetupStep GetPreviousStep() => HarvestAbLineCaptureSetupStep.Step2;
  }
}
