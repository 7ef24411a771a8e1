/*
 * Routes the treatment legend screen and passes query parameters and lifecycle steps to
 * TreatmentLegendViewModel. A message built with a view model is tied to the harvest view context.
 * A message built from a Uri through Create gets its view model later, so its decoded query is
 * held until OnAppearing. Appearing runs the base step before the view model, while appeared,
 * disappearing and disappeared call the view model first, and a cancelled disappearing skips the
 * base.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Threading.Tasks;
using ELBELIA.Alta.ViewModels;
using DorneBex.Core;
using DorneBex.Mvvm.ViewModel;
using DorneBex.Mvvm;

namespace ELBELIA.Sprayer;

[ScreenMessage]
public class TreatmentLegendMessage : ScreenChangeMessage<TreatmentLegendViewModel>, IRoutableScreenRequest
{
    public string RouteName { get; } = "TreatmentLegend";

    public TreatmentLegendMessage(TreatmentLegendViewModel viewModel) : base(viewModel, MirusViewContext.Harvest)
    {
    }

    private TreatmentLegendMessage(Uri uri) : base(uri)
    {
    }

    public static TreatmentLegendMessage Create(Uri uri)
    {
        return new TreatmentLegendMessage(uri);
    }
    private NameValueCollection? _query;
    public void ApplyQueryAttributes(IDictionary<string, string> parameters)
    {
        var query = new NameValueCollection();
        foreach (var kvp in parameters)
        {
            // URL-decoding turns "%2F" into "/" and "+" into a space before the values reach any
            // handler.
            query.Add(kvp.Key, System.Net.WebUtility.UrlDecode(kvp.Value));
        }

        // Storing only when the view model is missing avoids delivering the same parameters twice,
        // because HandleQueryParameters below already reaches an existing view model.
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

        // Cleared once handed over, so a later reshow does not replay old parameters.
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
            // When the view model sets Cancel, the method returns here and the base disappearing
            // step is skipped.
            if (cancelEventArgs.Cancel) return;
        }

        await base.OnDisappearing(viewHost, viewModel, isReshow, cancelEventArgs).ConfigureAwait(false);
    }

    protected override void HandleQueryParameters(NameValueCollection nameValueCollection)
    {
        base.HandleQueryParameters(nameValueCollection);

        // The null check lets parameters arrive before a view model exists; those are replayed
        // from _query in OnAppearing.
        ViewModel?.HandleQueryParameters(nameValueCollection);
    }
}
