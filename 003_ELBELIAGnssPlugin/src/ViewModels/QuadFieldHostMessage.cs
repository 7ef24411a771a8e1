/*
 * Routes to the quad field host screen under the name QuadFieldHost and relays navigation
 * lifecycle calls and query parameters to its view model. Query attributes are URL-decoded into a
 * name-value collection and forwarded at once. If no view model is attached yet, the collection is
 * kept and replayed when the screen appears. Each lifecycle override calls the view model and the
 * base in a fixed order, and a view model that cancels disappearing stops the rest of that step.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Net;
using System.Threading.Tasks;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;

namespace ELBELIA.Gnss.Plugin.ViewModels;

[ScreenMessage]
public sealed class QuadFieldHostMessage : ScreenChangeMessage<QuadFieldHostViewModel>, IRoutableScreenRequest
{
    /// <summary>
    /// Parameters waiting for a view model; set only when ApplyQueryAttributes ran before one
    /// existed, and cleared on every appearing.
    /// </summary>
    private NameValueCollection _query;

    public string RouteName { get; } = "QuadFieldHost";

    /// <summary>
    /// Message with no view context; QuadFieldHostViewModel returns one of these as its default
    /// screen message.
    /// </summary>
    public QuadFieldHostMessage() : base(ViewContext.None)
    {
    }

    private QuadFieldHostMessage(Uri uri) : base(uri)
    {
    }

    public static QuadFieldHostMessage Create(Uri uri)
    {
        return new QuadFieldHostMessage(uri);
    }

    /// <inheritdoc />
    public void ApplyQueryAttributes(IDictionary<string, string> parameters)
    {
        var nameValueCollection = new NameValueCollection();
        foreach (var (key, s) in parameters)
        {
            // Values are stored decoded, so a raw value of a%20b is kept as "a b".
            nameValueCollection.Add(key, WebUtility.UrlDecode(s));
        }

        _query = ViewModel is null ? nameValueCollection : null;
        // Applied now, and again on appearing only when the view model did not exist yet when the
        // attributes arrived.
        HandleQueryParameters(nameValueCollection);
    }

    protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        // The base runs first, so ViewModel is expected to be attached before queued parameters
        // are replayed and the view model is notified.
        await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);

        if (_query != null)
        {
            ViewModel.HandleQueryParameters(_query);
        }

        _query = null;
        await ViewModel.OnAppearing(this).ConfigureAwait(false);
    }

    protected sealed override async Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        // On appearing the base runs before the view model, whereas here the view model is told
        // first and the base after.
        await ViewModel.OnAppeared(this).ConfigureAwait(false);
        await base.OnAppeared(viewHost, viewModel, isReshow).ConfigureAwait(false);
    }

    protected sealed override async Task OnDisappeared(IViewNavigation viewHost)
    {
        if (ViewModel != null)
        {
            await ViewModel.OnDisappeared(this).ConfigureAwait(false);
        }

        await base.OnDisappeared(viewHost).ConfigureAwait(false);
    }

    protected sealed override async Task OnDisappearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow,
                                                        CancelEventArgs cancelEventArgs)
    {
        if (ViewModel != null)
        {
            await ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);
            // When the view model sets Cancel, the base disappearing logic is skipped and the
            // screen change can be held back.
            if (cancelEventArgs.Cancel)
            {
                return;
            }
        }

        await base.OnDisappearing(viewHost, viewModel, isReshow, cancelEventArgs).ConfigureAwait(false);
    }

    protected override void HandleQueryParameters(NameValueCollection nameValueCollection)
    {
        base.HandleQueryParameters(nameValueCollection);
        // Null-conditional because parameters may arrive before a view model exists; that case is
        // covered by replaying _query in OnAppearing.
        ViewModel?.HandleQueryParameters(nameValueCollection);
    }
}
