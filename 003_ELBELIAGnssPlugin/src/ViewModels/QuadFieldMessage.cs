/*
 * Routes to the quad field screen under the name QuadField and passes navigation lifecycle calls
 * and query parameters to its view model. Incoming query attributes are URL-decoded and applied
 * immediately. When no view model exists yet, they are also kept for a replay on appearing. The
 * order of view model and base calls differs per lifecycle phase, and a cancelled disappear on the
 * view model skips the base step.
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
public sealed class QuadFieldMessage : ScreenChangeMessage<QuadFieldViewModel>, IRoutableScreenRequest
{
    /// <summary>
    /// Parameters held for replay; non-null only when they arrived before a view model existed, and
    /// reset on each appearing.
    /// </summary>
    private NameValueCollection _query;

    public string RouteName { get; } = "QuadField";

    /// <summary>
    /// Message without a view context, for requests that supply no URI.
    /// </summary>
    public QuadFieldMessage() : base(ViewContext.None)
    {
    }

    private QuadFieldMessage(Uri uri) : base(uri)
    {
    }

    public static QuadFieldMessage Create(Uri uri)
    {
        return new QuadFieldMessage(uri);
    }

    /// <inheritdoc />
    public void ApplyQueryAttributes(IDictionary<string, string> parameters)
    {
        var nameValueCollection = new NameValueCollection();
        foreach (var (key, s) in parameters)
        {
            // Decoding happens here, so the view model receives plain values, for example "a b"
            // for a%20b.
            nameValueCollection.Add(key, WebUtility.UrlDecode(s));
        }

        // When a view model is already attached, nothing is stored, because the call below reaches
        // it directly.
        _query = ViewModel is null ? nameValueCollection : null;
        // Applied now, and again on appearing only when the view model was missing when the
        // attributes arrived.
        HandleQueryParameters(nameValueCollection);
    }

    protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        // The base call comes first, so ViewModel is expected to be non-null when the stored
        // parameters are replayed.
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
        // The view model is notified before the base here, the reverse of the appearing order.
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
            // A cancelled disappear returns early and leaves the base disappearing logic unrun.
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
        // Skipped when no view model is attached; the stored _query covers that case at the next
        // appearing.
        ViewModel?.HandleQueryParameters(nameValueCollection);
    }
}
