/*
 * Connects navigation for the NTRIP info screen to its view model. Query attributes from a route
 * are URL-decoded into a NameValueCollection and kept aside when no view model exists yet, then
 * replayed once the screen starts appearing. The lifecycle overrides call the view model after the
 * base on the way in and before the base on the way out. On disappearing, the view model can
 * cancel, and then the base is skipped.
 */
namespace ELBELIA.Gnss.Plugin.ViewModels
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.ComponentModel;
    using System.Net;
    using System.Threading.Tasks;
    using DorneBex.Core;
    using DorneBex.Mvvm;
    using DorneBex.Mvvm.ViewModel;

    [ScreenMessage]
    public class NtripInfoMessage : ScreenChangeMessage<NtripInfoViewModel>, IRoutableScreenRequest
    {
        /// <summary>
        /// Decoded query held only while no view model exists. OnAppearing consumes it and then
        /// clears it.
        /// </summary>
        private NameValueCollection _query;

        public string RouteName { get; } = "NtripInfo";

        /// <summary>
        /// Uses ViewContext.None; the view model's CreateScreenMessage builds its default message
        /// through this constructor.
        /// </summary>
        public NtripInfoMessage()
            : base(ViewContext.None)
        {
        }

        private NtripInfoMessage(Uri uri)
            : base(uri)
        {
        }

        /// <summary>
        /// Route-driven navigation goes through this factory because the URI constructor is
        /// private.
        /// </summary>
        public static NtripInfoMessage Create(Uri uri) => new NtripInfoMessage(uri);

        public void ApplyQueryAttributes(IDictionary<string, string> parameters)
        {
            var query = new NameValueCollection();
            foreach (var (key, value) in parameters)
            {
                // Values are URL-decoded, so "a%20b" or "a+b" becomes "a b"; keys are stored
                // unchanged.
                query.Add(key, WebUtility.UrlDecode(value));
            }

            _query = this.ViewModel is null ? query : null;

            // The view model may not exist yet, so the base handler runs now and, in that case, the
            // stored copy is replayed in OnAppearing.
            this.HandleQueryParameters(query);
        }

        protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel? viewModel, bool isReshow)
        {
            await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);

            // ViewModel is dereferenced here and below without a null check, so it must be set by
            // the time base.OnAppearing returns.
            if (this._query is not null)
            {
                this.ViewModel.HandleQueryParameters(this._query);
            }

            // Clearing it keeps a later reshow from replaying an old query.
            this._query = null;

            await this.ViewModel.OnAppearing(this).ConfigureAwait(false);
        }

        protected sealed override async Task OnAppeared(IViewNavigation viewHost, IViewModel? viewModel, bool isReshow)
        {
            // The view model is told before the base completes the appearance, the reverse of the
            // order in OnAppearing.
            await this.ViewModel.OnAppeared(this).ConfigureAwait(false);
            await base.OnAppeared(viewHost, viewModel, isReshow).ConfigureAwait(false);
        }

        protected sealed override async Task OnDisappeared(IViewNavigation viewHost)
        {
            if (this.ViewModel is not null)
            {
                await this.ViewModel.OnDisappeared(this).ConfigureAwait(false);
            }

            await base.OnDisappeared(viewHost).ConfigureAwait(false);
        }

        protected sealed override async Task OnDisappearing(
            IViewNavigation viewHost, IViewModel? viewModel, bool isReshow, CancelEventArgs cancelEventArgs)
        {
            if (this.ViewModel is not null)
            {
                await this.ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);
                // When the view model sets Cancel, the base disappearing step never runs and the
                // screen stays.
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

            // Null-conditional because ApplyQueryAttributes can reach this before any view model
            // exists.
            this.ViewModel?.HandleQueryParameters(nameValueCollection);
        }
    }
}
