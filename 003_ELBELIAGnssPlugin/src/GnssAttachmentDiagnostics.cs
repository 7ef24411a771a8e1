/*
 * Supplies the diagnostics screen for a GNSS attachment: its display name, a Reset Trip button, a
 * coordinate icon for the position category, and the custom category views. Views are built on
 * each call from the view factory and locator that the base class keeps. The NTRIP view joins the
 * Skyplot and NMEA console views only while an NTRIP caster address is set. Buttons depend on live
 * state: a map must be loaded and the attachment must also be an IGnssAttachment.
 */
using CommunityToolkit.Mvvm.Input;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Plugins;
using ELBELIA.Alta.Storage;
using ELBELIA.Devices;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Gnss.Plugin.Properties;
using DorneBex.Mvvm;
using DorneBex.Wpf;
using DorneBex.Wpf.ViewModels;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;

namespace ELBELIA.Gnss.Plugin
{
    public partial class GnssAttachmentDiagnostics : CustomDiagnosticsProvider
    {
        private readonly IGnssPlugin _attachment;
        private readonly IMapProjectManager _mapProjectManager;
        private readonly ILoggerFactory _loggerFactory;

        /// <summary>
        /// The three dependencies kept here are null-checked; viewFactory and viewModelLocator go
        /// straight to the base constructor, which exposes them as ViewFactory and
        /// ViewModelLocator.
        /// </summary>
        public GnssAttachmentDiagnostics(
            IGnssPlugin attachment,
            IMapProjectManager mapProjectManager,
            IViewFactory viewFactory,
            IViewModelLocator viewModelLocator,
            ILoggerFactory loggerFactory)
            : base(attachment, viewFactory, viewModelLocator)
        {
            _attachment = attachment ?? throw new ArgumentNullException(nameof(attachment));
            _mapProjectManager = mapProjectManager ?? throw new ArgumentNullException(nameof(mapProjectManager));
            _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
        }

        public override IReadOnlyDictionary<string, IList<DiagnosticViewProvider>> GetCustomGroupViews()
        {
            return ImmutableDictionary<string, IList<DiagnosticViewProvider>>.Empty;
        }

        public override IReadOnlyList<IconButtonViewModel> GetDiagnosticsButtons()
        {
            // Both guards return an empty array rather than null, so callers can enumerate the
            // result directly without a null check.
            if (!_mapProjectManager.MapAccess.IsLoaded)
            {
                return Array.Empty<IconButtonViewModel>();
            }

            if (_attachment is not IGnssAttachment)
            {
                return Array.Empty<IconButtonViewModel>();
            }

            // ResetTripCommand is the command the CommunityToolkit [RelayCommand] generator
            // creates from the ResetTrip method below, shown as one button labelled with the
            // localized Reset Trip text.
            return
            [
                new IconButtonViewModel(ResetTripCommand, _loggerFactory) { DisplayName = Resources.Reset_Trip },
            ];
        }

        public override string DisplayName => _attachment.DisplayName;

        public override ButtonIcons? GetDiagnosticIcon(CategorizedPropertyContainer<IDeviceDiagnostic> category)
        {
            // The position group's category name comes from the GNSS module, so the name match
            // gives that one category the coordinate icon; every other category falls back to the
            // base icon.
            if (category.CategoryName.Equals(_attachment.GnssModule.DiagnosticsPositionGroup.CategoryName))
            {
                return ButtonIcons.CoordinateView;
            }

            return base.GetDiagnosticIcon(category);
        }

        public override System.Collections.Generic.IReadOnlyList<IDiagnosticViewProvider> GetCustomCategoryViews()
        {
            // A null NtripManager and a blank or whitespace caster address both leave out the
            // NTRIP view; new provider instances are created on every call.
            if(_attachment.GnssModule.NtripManager != null 
                && !string.IsNullOrWhiteSpace(_attachment.GnssModule.NtripManager.CasterAddress))
            {
                return new List<IDiagnosticViewProvider>
                {
                    new SkyplotDiagnostics(ViewFactory, ViewModelLocator, _loggerFactory),
                    new NmeaConsoleDiagnostics(ViewFactory, ViewModelLocator, _loggerFactory),
                    new NtripDiagnosticsProvider(ViewFactory, ViewModelLocator, _loggerFactory)
                };
            }

            return new List<IDiagnosticViewProvider>
            {
                new SkyplotDiagnostics(ViewFactory, ViewModelLocator, _loggerFactory),
                new NmeaConsoleDiagnostics(ViewFactory, ViewModelLocator, _loggerFactory)
            };
        }

        [RelayCommand]
        private void ResetTrip()
        {
        }
    }
}
