/*
 * Routes a navigation request for the field layout screen to its view model and passes the
 * screen's lifecycle events on to it. Query parameters arrive through ApplyQueryAttributes and are
 * URL-decoded. They are forwarded at once, or kept in _query and replayed when the screen appears
 * if no view model is attached yet. Each lifecycle override calls the view model and the base
 * class in a fixed order, and the view model can cancel leaving the screen.
 */
using System;
using ELBELIA.Alta.Gnss;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Net;
using System.Threading.Tasks;

namespace ELBELIA.Gnss.Plugin.ViewModels;
[ScreenMessage]
public sealed class FieldLayoutMessage : ScreenChangeMessage<FieldLayoutViewModel>, IRoutableScreenRequest
{
    public string RouteName { get; } = "FieldLayout";
    /// <summary>
    /// Decoded query, kept only while no view model exists; OnAppearing replays it and then clears
    /// it.
    /// </summary>
    private NameValueCollection _query;

    public FieldLayoutMessage() : base(ViewContext.None)
    {
    }

    private FieldLayoutMessage(Uri uri) : base(uri)
    {
    }

    public static FieldLayoutMessage Create(Uri uri)
    {
        return new FieldLayoutMessage(uri);
    }

    public void ApplyQueryAttributes(IDictionary<string, string> parameters)
    {
        var collection = new NameValueCollection();
        foreach (KeyValuePair<string,string> pair in parameters)
        {
            collection.Add(pair.Key, WebUtility.UrlDecode(pair.Value));
        }

        // With a view model present, the collection is forwarded right away by
        // HandleQueryParameters below, so nothing is kept for replay.
        _query = ViewModel is null ? collection : null;
        HandleQueryParameters(collection);
    }

    protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);
        // Parameters that arrived before the view model existed are applied after the base call;
        // clearing afterwards stops a reshow from applying them again.
        if (_query != null)
        {
            ViewModel.HandleQueryParameters(_query);
        }
        _query = null;
        await ViewModel.OnAppearing(this).ConfigureAwait(false);
    }

    protected sealed override async Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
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

    protected sealed override async Task OnDisappearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow, CancelEventArgs cancelEventArgs)
    {
        if (ViewModel != null)
        {
            await ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);
            // A cancel from the view model skips the base handling, so the screen is not left.
            if (cancelEventArgs.Cancel) return;
        }

        await base.OnDisappearing(viewHost, viewModel, isReshow, cancelEventArgs).ConfigureAwait(false);
    }

    protected override void HandleQueryParameters(NameValueCollection nameValueCollection)
    {
        base.HandleQueryParameters(nameValueCollection);
        ViewModel?.HandleQueryParameters(nameValueCollection);
    }
}
