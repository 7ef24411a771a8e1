/*
 * Requests the harvest AB line capture setup screen and passes navigation lifecycle calls and
 * route query parameters through to its view model. Query values from ApplyQueryAttributes are
 * URL-decoded and handled at once. While no view model exists, they are also parked in _query so
 * that OnAppearing can apply them after the base appearing step. On disappearing the view model
 * runs first and may cancel, in which case the base step is skipped.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Collections.Specialized;
using System.Net;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;

namespace ELBELIA.Gnss.Plugin.ViewModels
{
  /// <summary>
  /// Route for raising the <see cref="HarvestAbLineCaptureSetupViewModel"/>.
  /// </summary>
  [ScreenMessage]
  public sealed class HarvestAbLineCaptureSetupMessage : ScreenChangeMessage<HarvestAbLineCaptureSetupViewModel>, IRoutableScreenRequest
  {
    public string RouteName { get; } = "HarvestAbLineCaptureSetup";

    private NameValueCollection _query;

    /// <summary>
    /// Uses ViewContext.None and assigns no request type of its own.
    /// </summary>
    public HarvestAbLineCaptureSetupMessage() : base(ViewContext.None)
    {
    }

    private HarvestAbLineCaptureSetupMessage(System.Uri uri) : base(uri)
    {
    }

    public static HarvestAbLineCaptureSetupMessage Create(System.Uri uri) => new HarvestAbLineCaptureSetupMessage(uri);

    public void ApplyQueryAttributes(IDictionary<string, string> parameters)
    {
      var collection = new NameValueCollection();
      foreach (var kvp in parameters)
        collection.Add(kvp.Key, WebUtility.UrlDecode(kvp.Value));

      // Kept only when the view model does not exist yet. Otherwise it is cleared, because the
      // forwarding call below already reaches the view model.
      _query = ViewModel is null ? collection : null;
      HandleQueryParameters(collection);
    }

    protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
      await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);

      if (_query != null)
        ViewModel.HandleQueryParameters(_query);
      // Reset after the replay so that a reshow does not reapply an old query.
      _query = null;

      await ViewModel.OnAppearing(this).ConfigureAwait(false);
    }

    protected sealed override async Task OnAppeared(IViewNavigation viewHost,
                                                    IViewModel viewModel,
                                                    bool isReshow)
    {
      // The view model is notified first and the base second, the reverse of the order in
      // OnAppearing.
      await ViewModel.OnAppeared(this).ConfigureAwait(false);
      await base.OnAppeared(viewHost, viewModel, isReshow).ConfigureAwait(false);
    }

    protected sealed override async Task OnDisappeared(IViewNavigation viewHost)
    {
      if (ViewModel != null)
        await ViewModel.OnDisappeared(this).ConfigureAwait(false);
      await base.OnDisappeared(viewHost).ConfigureAwait(false);
    }

    protected sealed override async Task OnDisappearing(IViewNavigation viewHost,
                                                        IViewModel viewModel,
                                                        bool isReshow,
                                                        CancelEventArgs cancelEventArgs)
    {
      if (ViewModel != null)
      {
        await ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);
        // If the view model sets Cancel, the base disappearing step does not run.
        if (cancelEventArgs.Cancel)
          return;
      }
      await base.OnDisappearing(viewHost, viewModel, isReshow, cancelEventArgs).ConfigureAwait(false);
    }

    protected override void HandleQueryParameters(NameValueCollection nameValueCollection)
    {
      base.HandleQueryParameters(nameValueCollection);
      ViewModel?.HandleQueryParameters(nameValueCollection);
    }
  }
}
