/*
 * Screen-change message for the SpatialField route that passes navigation lifecycle steps and
 * query parameters on to SpatialFieldViewModel. Query values are URL-decoded into a collection; if
 * the view model doesn't exist yet, the collection is kept and applied in OnAppearing, just before
 * the view model's own OnAppearing. On disappearing, the view model runs first and can cancel, in
 * which case the base step is skipped.
 */
using DorneBex.Core;
using DorneBex.Mvvm;
using DorneBex.Mvvm.ViewModel;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Threading.Tasks;

namespace ELBELIA.Gnss.Plugin.ViewModels
{
    [ScreenMessage]
    public sealed class SpatialFieldMessage : ScreenChangeMessage<SpatialFieldViewModel>, IRoutableScreenRequest
    {
        public string RouteName { get; } = "SpatialField";

        public SpatialFieldMessage() :
            base(ViewContext.None)
        {
        }

        private SpatialFieldMessage([NotNull] Uri uri) :
            base(uri)
        {
        }

        /// <summary>
        /// Public entry point for building a message from a URI, since the URI constructor is
        /// private.
        /// </summary>
        public static SpatialFieldMessage Create(Uri uri) =>
            new SpatialFieldMessage(uri);

        private NameValueCollection? _query;

        public void ApplyQueryAttributes(IDictionary<string, string> parameters)
        {
            NameValueCollection nvc = new NameValueCollection();
            foreach (KeyValuePair<string, string> parameter in parameters)
                nvc.Add(parameter.Key, WebUtility.UrlDecode(parameter.Value));
            // With no view model yet, the decoded query is held for OnAppearing; when one exists
            // nothing is stored, because HandleQueryParameters below delivers the query right
            // away.
            _query = ViewModel is null ? nvc : null;
            HandleQueryParameters(nvc);
        }

        protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
        {
            await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);
            
            if (_query != null)
                ViewModel.HandleQueryParameters(_query);
            // Clearing after use keeps a later reshow from applying the same query again.
            _query = null;

            await ViewModel.OnAppearing(this).ConfigureAwait(false);
        }

        protected sealed override async Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
        {
            // Here the view model is told before the base handling, the reverse of OnAppearing,
            // where the base runs first.
            await ViewModel.OnAppeared(this).ConfigureAwait(false);
            await base.OnAppeared(viewHost, viewModel, isReshow).ConfigureAwait(false);
        }

        protected sealed override async Task OnDisappeared(IViewNavigation viewHost)
        {
            if (ViewModel != null)
                await ViewModel.OnDisappeared(this).ConfigureAwait(false);
            await base.OnDisappeared(viewHost).ConfigureAwait(false);
        }

        protected sealed override async Task OnDisappearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow, CancelEventArgs cancelEventArgs)
        {
            if (ViewModel != null)
            {
                await ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);

                // A cancel set by the view model returns early, so the base disappearing step
                // never runs.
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
}
