/*
 * Routes the sprayer setup screen and passes each query parameter and screen lifecycle step on to
 * its view model. Query values that arrive before a view model exists are URL-decoded, stored, and
 * replayed once OnAppearing has run the base step; after that they pass straight through
 * HandleQueryParameters. Lifecycle calls keep a fixed order: the base runs first on appearing, and
 * the view model runs first on appeared, disappearing and disappeared. A view model that cancels
 * disappearing keeps the base step from running.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Threading.Tasks;
using ELBELIA.Sprayer.ViewModels;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;

namespace ELBELIA.Sprayer;

[ScreenMessage]
public class SprayerSetupMessage : ScreenChangeMessage<SprayerSetupViewModel>, IRoutableScreenRequest
{
    public string RouteName { get; } = "SprayerSetup";

    /// <summary>
    /// The parameterless form shows the screen with no view context. The Uri form, reached only
    /// through Create, leaves the request type to the base.
    /// </summary>
    public SprayerSetupMessage() : base(ViewContext.None)
    {
        Type = ScreenRequestType.Show;
    }

    private SprayerSetupMessage(Uri uri) : base(uri)
    {
    }

    public static SprayerSetupMessage Create(Uri uri)
    {
        return new SprayerSetupMessage(uri);
    }

    private NameValueCollection? _query;
    public void ApplyQueryAttributes(IDictionary<string, string> parameters)
    {
        var query = new NameValueCollection();
        foreach (var kvp in parameters)
        {
            // Values are URL-decoded, so "a%20b" and "a+b" both arrive as "a b".
            query.Add(kvp.Key, System.Net.WebUtility.UrlDecode(kvp.Value));
        }

        // Keeps the decoded set only while no view model exists, so OnAppearing can hand it over
        // later. When a view model is present the set is not kept, because the call below already
        // delivers it.
        _query = ViewModel is null ? query : null;

        HandleQueryParameters(query);
    }
    
    protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);

        if (_query is not null)
        {
            ViewModel.HandleQueryParameters(_query);
        }

        // Cleared after use, so a later reshow does not replay the same parameters.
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
        if (ViewModel is not null)
        {
            await ViewModel.OnDisappeared(this).ConfigureAwait(false);
        }

        await base.OnDisappeared(viewHost).ConfigureAwait(false);
    }

    protected sealed override async Task OnDisappearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow, CancelEventArgs cancelEventArgs)
    {
        if (ViewModel is not null)
        {
            await ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);
            // A cancel set by the view model ends the step here, so the base never sees the
            // disappearing request.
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
