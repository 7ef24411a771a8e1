/*
 * Requests the GNSS port detection screen as a modal screen in the setup view context, and passes
 * navigation lifecycle calls and query parameters through to its view model. ApplyQueryAttributes
 * URL-decodes the incoming pairs and forwards them at once. When no view model exists yet, it also
 * keeps them in _query, and OnAppearing applies them once the base appearing step has run. On
 * disappearing the view model runs first and may cancel, which skips the base step.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Collections.Specialized;
using System.Net;
using ELBELIA.Alta.ViewModels;
using DorneBex.Core;
using DorneBex.Mvvm;

namespace ELBELIA.Gnss.Plugin.ViewModels
{
  /// <summary>
  /// Message/route for raising the <see cref="GNSSPortDetectionViewModel"/>.
  /// </summary>
  [ScreenMessage]
  public class GNSSPortDetectionMessage : ScreenChangeMessage<GNSSPortDetectionViewModel>, IRoutableScreenRequest
  {
    public int BaudRate { get; set; }

    public string PortName { get; set; }

    #region IRoutableScreenRequest implementation

    public string RouteName { get; } = "GNSSPortDetection";

    /// <summary>
    /// Decoded query kept only while no view model exists. It is cleared once replayed, or when a
    /// view model was already present.
    /// </summary>
    private NameValueCollection _query;

    public GNSSPortDetectionMessage() : base(MirusViewContext.Setup)
    {
      Type = ScreenRequestType.ShowModalScreen;
    }

    private GNSSPortDetectionMessage(System.Uri uri) : base(uri)
    {
    }

    /// <summary>
    /// Builds a message from a route URI through the private constructor, which hands the URI to
    /// the base class.
    /// </summary>
    public static GNSSPortDetectionMessage Create(System.Uri uri) => new GNSSPortDetectionMessage(uri);

    public void ApplyQueryAttributes(IDictionary<string, string> parameters)
    {
      var collection = new NameValueCollection();
      // Each value is URL-decoded, so COM%203 is stored as COM 3.
      foreach (var kvp in parameters)
        collection.Add(kvp.Key, WebUtility.UrlDecode(kvp.Value));

      // With no view model yet, the forwarding call below reaches only the base handler, so the
      // collection is parked for OnAppearing.
      _query = ViewModel is null ? collection : null;
      HandleQueryParameters(collection);
    }

    #endregion

    protected sealed override async Task OnAppearing(IViewNavigation viewHost, DorneBex.Mvvm.ViewModel.IViewModel viewModel, bool isReshow)
    {
      await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);

      if (_query != null)
        ViewModel.HandleQueryParameters(_query);
      // Cleared so that a later reshow does not apply the same query again.
      _query = null;

      await ViewModel.OnAppearing(this).ConfigureAwait(false);
    }

    protected sealed override async Task OnAppeared(IViewNavigation viewHost,
                                                    DorneBex.Mvvm.ViewModel.IViewModel viewModel,
                                                    bool isReshow)
    {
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
                                                        DorneBex.Mvvm.ViewModel.IViewModel viewModel,
                                                        bool isReshow,
                                                        CancelEventArgs cancelEventArgs)
    {
      if (ViewModel != null)
      {
        await ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);
        // A view model that sets Cancel keeps the base disappearing step from running.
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
