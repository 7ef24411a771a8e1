/*
 * Plot dimension entry step of the AB line capture wizard. OnShow copies the parent's plot
 * dimensions into editable display-unit fields. MoveNext checks the view's own validation and that
 * every value is positive, converts to device units, and replaces the parent's PlotDimensions
 * before advancing to Step3. Parent must be set before OnShow or any of the unit label properties
 * is read.
 */
using ELBELIA.Devices;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Gnss.Plugin.Views;
using System;

namespace ELBELIA.Gnss.Plugin
{
    internal class HarvestAbLineCaptureSetupStep2 : GalaSoft.MvvmLight.ViewModelBase, IHarvestAbLineCaptureSetupStep
    {
        public HarvestAbLineCaptureSetupViewProvider _parent;

        private readonly HarvestAbLineCaptureSetupStep2View _view;

        private double _alleyLength;
        private double _plotLength;
        private int _rowsPerPlot;
        private double _rowWidth;

        public HarvestAbLineCaptureSetupStep2()
        {
            _view = new HarvestAbLineCaptureSetupStep2View
            {
                DataContext = this
            };
        }

        public double AlleyLength
        {
            get => _alleyLength;
            set => Set(ref _alleyLength, value);
        }

        /// <summary>
        /// The unit labels are read live from the parent's current PlotDimensions, so they follow
        /// any replacement made by PushChangesToParent.
        /// </summary>
        public string AlleyUnits => _parent.PlotDimensions.DisplayAlleyUnits;

        public HarvestAbLineCaptureSetupViewProvider Parent
        {
            get => _parent;
            set => _parent = value;
        }

        public double PlotLength
        {
            get => _plotLength;
            set => Set(ref _plotLength, value);
        }

        public string PlotLengthUnits => _parent.PlotDimensions.DisplayPlotLengthUnits;

        public int RowsPerPlot
        {
            get => _rowsPerPlot;
            set => Set(ref _rowsPerPlot, value);
        }

        public double RowWidth
        {
            get => _rowWidth;
            set => Set(ref _rowWidth, value);
        }

        public string RowWidthUnits => _parent.PlotDimensions.DisplayRowWidthUnits;

        #region Implementation of IHarvestAbLineCaptureSetupStep

        public bool CanMovePrevious => true;

        public bool CanMoveNext => IsValid;

        public bool IsValid => true;

        public event EventHandler ValidityChanged;

        public object View => _view;

        public bool MovePrevious()
        {
            // Always navigates back to Step1. Unsaved edits here are not pushed to the parent.
            _parent.CurrentStep = _parent.Step1;
            return true;
        }

        /// <summary>
        /// Returns true even when validation fails, in which case CurrentStep is left unchanged and
        /// the user stays on this step. Both checks run in order, and the positivity check is
        /// skipped when the view reports invalid input.
        /// </summary>
        public bool MoveNext()
        {
            if (_view.CheckValid() && Validate())
            {
                PushChangesToParent();
                _parent.CurrentStep = _parent.Step3;
            }
            return true;
        }

        public void OnShow()
        {
            ShowParentPlotDimensions();
        }

        #endregion

        #region Private

        private void PushChangesToParent()
        {
            // The fields hold display units, so each value is converted back to device units
            // before building the new PlotDimension.
            var alleyLength = DevicePropertyFormatter.ConvertBackToDeviceUnits(AlleyLength, PlotDimension.AlleyLengthUnits);
            var plotLength = DevicePropertyFormatter.ConvertBackToDeviceUnits(PlotLength, PlotDimension.PlotLengthUnits);
            var plotWidth = DevicePropertyFormatter.ConvertBackToDeviceUnits(RowWidth, PlotDimension.PlotWidthUnits);
            // The second argument is the total plot width, that is, row width times rows per plot.
            // For example, a 0.75 row width with 4 rows gives 3.0.
            var plotDimensions = new PlotDimension(RowsPerPlot, plotWidth * RowsPerPlot, plotLength, alleyLength);
            _parent.PlotDimensions = plotDimensions;
        }

        private void ShowParentPlotDimensions()
        {
            // Loads display-unit values, so the fields and their unit labels stay consistent.
            AlleyLength = _parent.PlotDimensions.DisplayAlleyLength;
            PlotLength = _parent.PlotDimensions.DisplayPlotLength;
            RowWidth = _parent.PlotDimensions.DisplayRowWidth;
            RowsPerPlot = _parent.PlotDimensions.RowsPerPlot;
        }

        /// <summary>
        /// Every value must be strictly positive, so a zero alley length is rejected along with
        /// negative entries.
        /// </summary>
        private bool Validate()
        {
            return AlleyLength > 0 && PlotLength > 0 && RowWidth > 0 && RowsPerPlot > 0;
        }

        #endregion
    }
}
