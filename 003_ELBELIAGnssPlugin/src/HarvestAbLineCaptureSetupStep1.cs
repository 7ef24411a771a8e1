/*
 * First step of the AB line capture wizard. It holds one choice, CaptureAbLine, which defaults to
 * true. When that is true, MoveNext sets the parent provider's CaptureFlag and switches the parent
 * to Step2. When it is false, MoveNext returns false and changes nothing. Parent must be assigned
 * before MoveNext is called, because it dereferences the parent.
 */
using ELBELIA.Gnss.Plugin.Views;
using System;
using System.Runtime.CompilerServices;
using ELBELIA.Alta.Views;

namespace ELBELIA.Gnss.Plugin
{
    internal class HarvestAbLineCaptureSetupStep1 : GalaSoft.MvvmLight.ViewModelBase, IHarvestAbLineCaptureSetupStep
    {
        /// <summary>
        /// Owning provider whose CurrentStep this step switches. The field is public and is also
        /// exposed through Parent.
        /// </summary>
        public HarvestAbLineCaptureSetupViewProvider _parent;
        private readonly IView _view;
        private bool _captureAbLine = true;
        private bool _isValid;

        public HarvestAbLineCaptureSetupStep1()
        {
            _view = new HarvestAbLineCaptureSetupStep1View { DataContext = this };
        }

        public bool CaptureAbLine
        {
            get => _captureAbLine;
            set => Set(ref _captureAbLine, value);
        }

        public HarvestAbLineCaptureSetupViewProvider Parent
        {
            get => _parent;
            set => _parent = value;
        }

        #region Implementation of IHarvestAbLineCaptureSetupStep

        public bool CanMovePrevious => true;

        public bool CanMoveNext => IsValid;

        public object View => _view;

        public bool IsValid => true;

        public event EventHandler ValidityChanged;

        public bool MovePrevious()
        {
            return false;
        }

        /// <summary>
        /// Returning true tells the caller this step already performed the navigation itself, by
        /// setting CurrentStep.
        /// </summary>
        public bool MoveNext()
        {
            if (CaptureAbLine)
            {
                _parent.CaptureFlag = true;
                _parent.CurrentStep = _parent.Step2;
                return true;
            }
            return false;
        }

        public void OnShow()
        {
        }

        #endregion
    }
}
