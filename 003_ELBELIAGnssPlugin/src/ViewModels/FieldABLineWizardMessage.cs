/*
 * Defines the navigation message that opens the AB line wizard screen, either directly or from a
 * URI route, and passes the screen's lifecycle events on to the wizard view model. Query
 * parameters that arrive before a view model exists are held and applied when the screen appears.
 * The view model can cancel disappearing before the base handler runs.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using System.Net;
using ELBELIA.Alta.ViewModels;
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;

namespace ELBELIA.Gnss.Plugin.ViewModels;

[ScreenMessage]
public class FieldABLineWizardMessage : DorneBex.Mvvm.ScreenChangeMessage<FieldABLineWizardViewModel>, IRoutableScreenRequest
{
    public string RouteName { get; } = "FieldABLineWizard";

    private NameValueCollection? _query;

    public FieldABLineWizardMessage()
        : base(MirusViewContext.Maps)
    {
        Type = ScreenRequestType.OpenScreen;
    }

    public bool IsFieldLayout { get; set; }

    private FieldABLineWizardMessage(Uri uri)
        : base(uri)
    {
    }

    public static FieldABLineWizardMessage Create(Uri uri) => new(uri);

    public void ApplyQueryAttributes(IDictionary<string, string> parameters)
    {
        var query = new NameValueCollection();
        // Values are URL-decoded, while keys are used as given.
        foreach (var pair in parameters) query.Add(pair.Key, WebUtility.UrlDecode(pair.Value));

        // The decoded query is kept only while no view model is attached, so OnAppearing can
        // replay it later; otherwise the call below already reaches the view model.
        _query = ViewModel is null ? query : null;
        HandleQueryParameters(query);
    }

    protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);
        // Replays parameters stored before the view model existed, then clears them so a reshow
        // does not apply them again.
        if (_query is not null) ViewModel!.HandleQueryParameters(_query);
        _query = null;
        await ViewModel!.OnAppearing(this).ConfigureAwait(false);
    }

    protected sealed override async Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        // The view model is told before the base handler runs, the reverse of the order in
        // OnAppearing.
        await ViewModel!.OnAppeared(this).ConfigureAwait(false);
        await base.OnAppeared(viewHost, viewModel, isReshow).ConfigureAwait(false);
    }

    protected sealed override async Task OnDisappeared(IViewNavigation viewHost)
    {
        if (ViewModel is not null) await ViewModel.OnDisappeared(this).ConfigureAwait(false);
        await base.OnDisappeared(viewHost).ConfigureAwait(false);
    }

    protected sealed override async Task OnDisappearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow,
        CancelEventArgs cancelEventArgs)
    {
        if (ViewModel is not null)
        {
            // If the view model sets Cancel, the method returns without running the base
            // disappearing step.
            await ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);
            // ReSharper disable once HeuristicUnreachableCode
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
