/*
 * Adds a bindable display-name color to an icon button view model.
 */
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using DorneBex.Wpf.ViewModels;

namespace ELBELIA.Gnss.Plugin.ViewModels.SpatialField
{
  public partial class QuadFieldViewButtonViewModel : IconButtonViewModel
  {
    /// <summary>
    /// The toolkit generates a DisplayNameColor property that raises change notifications; until
    /// set, it holds the default Color with all channels zero.
    /// </summary>
    [ObservableProperty]
    private Color _displayNameColor;

    public QuadFieldViewButtonViewModel(ILoggerFactory loggerFactory) : base(loggerFactory)
    {
    }
  }
}
