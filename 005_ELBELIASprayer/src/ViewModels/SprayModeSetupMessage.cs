/*
 * Screen message that routes navigation to the spray mode setup screen and passes lifecycle events
 * to its view model. Query parameters that arrive before a view model exists are kept and replayed
 * on appearing. On the way in the view model is notified after the base class, and on the way out
 * before it, so it can cancel leaving.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Threading.Tasks;
using DorneBex.Core;
using DorneBex.Mvvm;

namespace ELBELIA.Sprayer.ViewModels;

[ScreenMessage]
public sealed class SprayModeSetupMessage : ScreenChangeMessage<SprayModeSetupViewModel>, IRoutableScreenRequest
{
    public string RouteName { get; } = "SprayModeSetup";

    private NameValueCollection? _query;
    
    public SprayModeSetupMessage() : base(ViewContext.None) { }
    
    private SprayModeSetupMessage(Uri uri) : base(uri) { }

    public static SprayModeSetupMessage Create(Uri uri) => new(uri);

    public void ApplyQueryAttributes(IDictionary<string, string> parameters)
    {
        var nv = new NameValueCollection();
        foreach (var kv in parameters)
        {
            // Values are URL-decoded before they reach the view model.
            nv.Add(kv.Key, System.Net.WebUtility.UrlDecode(kv.Value));
        }
        // The copy is kept only while no view model is attached, so OnAppearing can apply it
        // later.
        _query = ViewModel is null ? nv : null;
        HandleQueryParameters(nv);
    }

    protected sealed override async Task OnAppearing(IViewNavigation viewHost, DorneBex.Mvvm.ViewModel.IViewModel viewModel, bool isReshow)
    {
        await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);
        // Replays the pending query once, then clears it so a reshow does not apply it again.
        if (_query is not null) ViewModel!.HandleQueryParameters(_query);
        _query = null;
        await ViewModel!.OnAppearing(this).ConfigureAwait(false);
    }

    protected sealed override async Task OnAppeared(IViewNavigation viewHost, DorneBex.Mvvm.ViewModel.IViewModel viewModel, bool isReshow)
    {
        await ViewModel!.OnAppeared(this).ConfigureAwait(false);
        await base.OnAppeared(viewHost, viewModel, isReshow).ConfigureAwait(false);
    }

    protected sealed override async Task OnDisappeared(IViewNavigation viewHost)
    {
        if(this.ViewModel is not null) await this.ViewModel.OnDisappeared(this).ConfigureAwait(false);
        await base.OnDisappeared(viewHost).ConfigureAwait(false);
    }

    protected sealed override async Task OnDisappearing(IViewNavigation viewHost, DorneBex.Mvvm.ViewModel.IViewModel viewModel, bool isReshow, System.ComponentModel.CancelEventArgs cancelEventArgs)
    {
        if(this.ViewModel is not null)
        {
            await this.ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);
            // A view model that cancels leaving stops the base class from being told, and the
            // screen stays.
            if(cancelEventArgs.Cancel == true) return;
        };
        await base.OnDisappearing(viewHost, viewModel, isReshow, cancelEventArgs).ConfigureAwait(false);
    }
    
    protected override void HandleQueryParameters(NameValueCollection nameValueCollection)
    {
        base.HandleQueryParameters(nameValueCollection);
        this.ViewModel?.HandleQueryParameters(nameValueCollection);
    }
}
