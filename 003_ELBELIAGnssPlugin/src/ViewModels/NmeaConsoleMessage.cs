/*
 * Navigation message that opens the NMEA console view model and passes URL query parameters and
 * view lifecycle events on to it. It can be reached by the route name, and Create builds one from
 * a URI. Query values are URL-decoded. If no view model exists yet, they are held until
 * OnAppearing and then delivered. Lifecycle calls are forwarded to the view model, which can
 * cancel a disappearance.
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
public sealed class NmeaConsoleMessage : ScreenChangeMessage<NmeaConsoleViewModel>, IRoutableScreenRequest
{
    public string RouteName { get; } = "NmeaConsole";

    /// <summary>
    /// Holds query parameters that arrived before the view model existed. It is cleared after they
    /// are delivered.
    /// </summary>
    private NameValueCollection _query;

    public NmeaConsoleMessage() : base(ViewContext.None)
    {
    }

    private NmeaConsoleMessage(Uri uri) : base(uri)
    {
    }

    public static NmeaConsoleMessage Create(Uri uri)
    {
        return new NmeaConsoleMessage(uri);
    }

    public void ApplyQueryAttributes(IDictionary<string, string> parameters)
    {
        var nameValueCollection = new NameValueCollection();

        foreach (var parameter in parameters)
        {
            // Values are URL-decoded before they are stored, so a value such as "a%20b" becomes "a
            // b". A repeated key adds another value under the same name.
            nameValueCollection.Add(parameter.Key, WebUtility.UrlDecode(parameter.Value));
        }

        // The query is stored only when there is no view model yet. Otherwise the call below
        // delivers it at once, and storing it as well would deliver it twice.
        _query = ViewModel is null ? nameValueCollection : null;

        HandleQueryParameters(nameValueCollection);
    }

    protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);

        if (_query != null)
        {
            // Delivers parameters held from an earlier ApplyQueryAttributes, after the base
            // appearing step and before the view model's own OnAppearing.
            ViewModel.HandleQueryParameters(_query);
        }

        _query = null;
        await ViewModel.OnAppearing(this).ConfigureAwait(false);
    }

    protected sealed override async Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        // The view model is notified before the base handler here, the reverse of the order used
        // in OnAppearing.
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

            // If the view model cancels, the method returns before the base disappearing handler
            // runs.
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
        // The view model gets the parameters only if it already exists. Parameters that arrive
        // earlier are covered by the stored query.
        ViewModel?.HandleQueryParameters(nameValueCollection);
    }
}
