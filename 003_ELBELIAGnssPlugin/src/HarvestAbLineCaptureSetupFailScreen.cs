/*
 * A wizard step that only displays a message. It is always valid and allows moving in both
 * directions. Both navigation methods return false without changing anything, so any navigation is
 * left to whoever hosts the step.
 */
using ELBELIA.Gnss.Plugin.Views;
using System;
using System.Runtime.CompilerServices;
using ELBELIA.Alta.Views;
using Mvvm.Overlay;
using Ninject;

namespace ELBELIA.Gnss.Plugin
{
    internal class HarvestAbLineCaptureSetupFailScreen : GalaSoft.MvvmLight.ViewModelBase, IHarvestAbLineCaptureSetupStep
    {
        private string _message;

        public HarvestAbLineCaptureSetupFailScreen(string message)
        {
            Message = message;
            // The view binds to this instance, so the Message set just above is shown once the
            // view loads.
            View = new HarvestAbLineCaptureSetupFailScreenView { DataContext = this };
        }

        public string Message
        {
            get => _message;
            // Set raises PropertyChanged only when the value differs, so the bound view refreshes
            // on real changes.
            set => Set(ref _message, value);
        }

        #region Implementation of IHarvestAbLineCaptureSetupStep

        public bool CanMovePrevious => true;

        public bool CanMoveNext => true;

        public bool IsValid => true;

        public event EventHandler ValidityChanged;

        public object View { get; }

        public bool MovePrevious()
        {
            return false;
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
