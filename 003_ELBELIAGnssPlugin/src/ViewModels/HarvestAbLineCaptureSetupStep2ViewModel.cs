using System;
using CommunityToolkit.Mvvm.ComponentModel;
using ELBELIA.Alta.Gnss;
using ELBELIA.Devices.DeviceProperties;
using DorneBex.Core;
using DorneBex.Mvvm.ViewModel;

namespace ELBELIA.Gnss.Plugin.ViewModels
{
  /// <summary>
  /// The view model for the second step of the harvest AB line capture setup.
  /// </summary>
  [Injectable(InjectAs.Transient)]
  public partial class HarvestAbLineCaptureSetupStep2ViewModel : ViewModelBase, IHarvestAbLineCaptureSetupStep
  {
    /// <summary>
    /// Rows per plot moves in whole rows, one at a time.
    /// </summary>
    public const int RowsPerPlotStepSize = 1;

    /// <summary>
    /// Raised when the validity of the view model changes.
    /// </summary>
    public event EventHandler ValidityChanged;

    [ObservableProperty] private double _alleyLength;
    [ObservableProperty] private double _plotLength;
    [ObservableProperty] private int _rowsPerPlot;
    [ObservableProperty] private double _rowWidth;
    [ObservableProperty] private string _alleyUnits;
    [ObservableProperty] private string _plotLengthUnits;
    [ObservableProperty] private string _rowWidthUnits;

    /// <inheritdoc />
    public string ErrorMessage => null;

    /// <inheritdoc />
    public bool IsValid => (AlleyLength > 0) && (PlotLength > 0) && (RowWidth > 0) && (RowsPerPlot > 0);

    /// <inheritdoc />
    public bool CanMovePrevious => true;

    /// <inheritdoc />
    public bool CanMoveNext => IsValid;

    /// <inheritdoc />
    public HarvestAbLineCaptureSetupStep Step => HarvestAbLineCaptureSetupStep.Step2;

    /// <inheritdoc />
    public HarvestAbLineCaptureSetupStep GetNextStep() => HarvestAbLineCaptureSetupStep.Step3;

    /// <inheritdoc />
    public HarvestAbLineCaptureSetupStep GetPreviousStep() => HarvestAbLineCaptureSetupStep.Step1;
    
    /// <summary>
    /// Returns the <see cref="PlotDimension"/> that represents the view model's current values.
    /// </summary>
    /// <returns>A <see cref="PlotDimension"/> that represents the view model's current values.</returns>
    public PlotDimension? GetPlotDimensions()
    {
      // Returns null instead of building dimensions from zero or negative values.
      if (!IsValid)
        return null;

      // The UI works in display units; each value is converted back to device units before it is
      // stored.
      var alleyLength = DevicePropertyFormatter.ConvertBackToDeviceUnits(AlleyLength, PlotDimension.AlleyLengthUnits);
      var plotLength = DevicePropertyFormatter.ConvertBackToDeviceUnits(PlotLength, PlotDimension.PlotLengthUnits);
      var rowWidth = DevicePropertyFormatter.ConvertBackToDeviceUnits(RowWidth, PlotDimension.PlotWidthUnits);

      // Plot width is derived from row width times row count, e.g. 4 rows at 0.75 gives a width of
      // 3.0 in device units.
      return new PlotDimension(RowsPerPlot, rowWidth * RowsPerPlot, plotLength, alleyLength);
    }

    // Forwards a validity change notification to the ValidityChanged event, but don't
    // bother evaluating how often the validity actually changed. It's easier to forward all
    // notifications than it is to evaluate exactly when validity changed.
    private void RaiseValidityChanged() => ValidityChanged?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Initializes the view model with the specified plot dimensions.
    /// </summary>
    /// <param name="plotDimensions">The plot dimensions to initialize the view model with.</param>
    public void SetPlotDimensions(PlotDimension plotDimensions)
    {
      // The units strings change no validity, so only the four numeric fields raise
      // ValidityChanged.
      AlleyLength = plotDimensions.DisplayAlleyLength;
      PlotLength = plotDimensions.DisplayPlotLength;
      RowWidth = plotDimensions.DisplayRowWidth;
      RowsPerPlot = plotDimensions.RowsPerPlot;
      AlleyUnits = plotDimensions.DisplayAlleyUnits;
      PlotLengthUnits = plotDimensions.DisplayPlotLengthUnits;
      RowWidthUnits = plotDimensions.DisplayRowWidthUnits;
    }

    /// <summary>
    /// Each numeric change raises ValidityChanged so the wizard can recheck whether Next is
    /// enabled.
    /// </summary>
    partial void OnAlleyLengthChanged(double value) => RaiseValidityChanged();
    partial void OnPlotLengthChanged(double value) => RaiseValidityChanged();
    partial void OnRowsPerPlotChanged(int value) => RaiseValidityChanged();
    partial void OnRowWidthChanged(double value) => RaiseValidityChanged();
  }
}
