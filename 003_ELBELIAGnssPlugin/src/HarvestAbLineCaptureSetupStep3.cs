/*
 * Final step of the AB line capture wizard. MovePrevious switches the parent back to Step2.
 * MoveNext returns false without changing the step, so finishing is left to the parent provider.
 */
using ELBELIA.Gnss.Plugin.Views;
using System;
using System.Runtime.CompilerServices;

namespace ELBELIA.Gnss.Plugin
{
    internal class HarvestAbLineCaptureSetupStep3 : GalaSoft.MvvmLight.ViewModelBase, IHarvestAbLineCaptureSetupStep
    {
        public HarvestAbLineCaptureSetupViewProvider _parent;
        private readonly HarvestAbLineCaptureSetupStep3View _view;

        public HarvestAbLineCaptureSetupStep3()
        {
            _view = new HarvestAbLineCaptureSetupStep3View { DataContext = this };
        }

        public HarvestAbLineCaptureSetupViewProvider Parent
        {
            get => _parent;
            set => _parent = value;
        }

        #region Implementation of IHarvestAbLineCaptureSetupStep

        public bool CanMovePrevious => true;

        public bool CanMoveNext => true;

        public bool IsValid => true;

        public event EventHandler ValidityChanged;

        public object View => _view;

        /// <summary>
        /// Navigates by setting the parent's CurrentStep directly and returns true to report that
        /// it did so.
        /// </summary>
        public bool MovePrevious()
        {
            _parent.CurrentStep = _parent.Step2;
            return true;
        }

        public bool MoveNext()
        {
            return false;
        }

        public void OnShow()
        {
        }

        #endregion
    }
}
