/*
 * Implements IView by storing the view-model in DataContext, so binding and reading the view-model
 * use the same property.
 */
using System.Windows.Controls;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;

namespace ELBELIA.Gnss.Plugin.Views
{
    public partial class HarvestAbLineCaptureView : IView
    {
        public HarvestAbLineCaptureView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Null when DataContext holds no IViewModel.
        /// </summary>
        public IViewModel? ViewModel => DataContext as IViewModel;

        public void BindViewModel(IViewModel viewModel) => DataContext = viewModel;
    }
}
