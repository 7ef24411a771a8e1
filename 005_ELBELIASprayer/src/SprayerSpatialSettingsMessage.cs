/*
 * A screen message that routes to and carries a SprayerSpatialSettings view model. It is either
 * built around an existing view model or created from a URI by route. Query parameters are
 * URL-decoded and passed on at once; if no view model is attached yet, they are also kept, handed
 * to it during OnAppearing, then dropped. Each lifecycle override forwards to the view model in a
 * set order relative to the base, and a view model that cancels disappearing stops the base call.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Net;
using System.Threading.Tasks;

using ELBELIA.Alta.Properties;
using ELBELIA.Alta.Spatial;
using ELBELIA.Alta.Storage.Map;
using ELBELIA.Devices;

using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;

using Microsoft.Extensions.Logging;

using Property = ELBELIA.Alta.Properties.Resource;

namespace ELBELIA.Sprayer;

using Resource = ELBELIA.Sprayer.Properties.Resources;

[ScreenMessage]
public class SprayerSpatialSettingsMessage : ScreenChangeMessage<SprayerSpatialSettings>, IRoutableScreenRequest
{
    public string RouteName {get;} = "SprayerSpatialSettings";

    public SprayerSpatialSettingsMessage(SprayerSpatialSettings viewModel)
        : base(viewModel, ViewContext.None)
    {
    }

    private SprayerSpatialSettingsMessage(System.Uri uri)
        : base(uri)
    {
    }

    /// <summary>
    /// The URI constructor is private, so Create is the only way to build a message from a route.
    /// </summary>
    public static SprayerSpatialSettingsMessage Create(Uri uri) => new(uri);

    private NameValueCollection? _query;

    public void ApplyQueryAttributes(System.Collections.Generic.IDictionary<string, string> parameters)
    {
        var query = new NameValueCollection();
        foreach (var item in parameters)
        {
            // WebUtility.UrlDecode turns both "a%20b" and "a+b" into "a b" before the value is
            // stored.
            query.Add(item.Key, WebUtility.UrlDecode(item.Value));
        }

        // The query is kept only when ViewModel is null, which defers it to OnAppearing; when a
        // view model exists, HandleQueryParameters below already reaches it.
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
        // Clearing after use means a reshow does not apply the same query again.
        _query = null;

        await ViewModel.OnAppearing(this).ConfigureAwait(false);
    }

    protected sealed override async Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        // Here the view model runs before the base, the reverse of OnAppearing, where the base
        // runs first.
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

    protected sealed override async Task OnDisappearing(IViewNavigation viewHost,
        IViewModel viewModel,
        bool isReshow,
        CancelEventArgs cancelEventArgs)
    {
        if (ViewModel is not null)
        {
            await ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);
            // A cancel set by the view model returns before the base call, so the base never
            // processes a cancelled disappearance.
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
        ViewModel?.HandleQueryParameters(nameValueCollection);
    }
}
