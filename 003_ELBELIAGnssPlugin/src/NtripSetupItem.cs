/*
 * Adds an NTRIP entry with no sub-items to the settings panel, using the NTRIP resource string for
 * both its name and display name; its content is an NtripSetupView bound to an NtripSetupViewModel
 * requested for the setup context.
 */
using ELBELIA.Alta.Setup;
using ELBELIA.Alta.ViewModels;
using ELBELIA.Alta.ViewModels.Setup;
using ELBELIA.Gnss.Plugin.Properties;
using ELBELIA.Gnss.Plugin.ViewModels;
using ELBELIA.Gnss.Plugin.Views;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;

namespace ELBELIA.Gnss.Plugin
{
    public class NtripSetupItem : SettingPanelItem
    {
        /// <summary>
        /// Supplies the view model in OnCreateView; the constructor's separate viewModelLocator
        /// argument goes only to the base class.
        /// </summary>
        private readonly IViewModelLocator _locator;

        public NtripSetupItem(IViewModelLocator locator, IViewFactory viewFactory, IViewModelLocator viewModelLocator, ILoggerFactory loggerFactory) : base(viewFactory, viewModelLocator, loggerFactory)
        {
            _locator = locator;
        }

        public override string DisplayName => Resources.NTRIP;

        public override string Name => Resources.NTRIP;

        public override bool HasChildren => false;

        /// <summary>
        /// Returns null for the child list, matching HasChildren being false.
        /// </summary>
        protected override List<ISettingPanelItem> GetChildren()
        {
            return null;
        }

        protected override object OnCreateView()
        {
            var view = ViewFactory.CreateView<NtripSetupView>();
            var viewModel = _locator.GetViewModel<NtripSetupViewModel>(MirusViewContext.Setup);
            view.BindViewModel(viewModel);
            return view;
        }
    }
}
