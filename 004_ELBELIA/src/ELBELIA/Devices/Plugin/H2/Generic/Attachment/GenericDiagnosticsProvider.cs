/*
 * Supplies the diagnostics content for a VCG device: its display name, a single tare button,
 * actuator views and, for developers, a debug streaming view. GetCustomCategoryViews builds one
 * actuator view over the connected actuators, and GetCustomGroupViews maps each diagnostic
 * category of the base class to a view of the actuators tagged with that category. The nested
 * TareButton finds every grain gage that shares this device's gateway and tares them one after
 * another. Glean mode blocks the button, and it is left and re-entered around each tare.
 */
using ELBELIA.Alta;
using ELBELIA.Alta.Plugins;
using ELBELIA.Devices.Actuators;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Devices.VCG;
using ELBELIA.Devices.VCG.Commands;
using DorneBex.Mvvm;
using DorneBex.Mvvm.Notification;
using DorneBex.Mvvm.ViewModel;
using DorneBex.Wpf.ViewModels;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ELBELIA.Devices.Plugin.H2.Generic.Attachment
{
    public class GenericDiagnosticsProvider : CustomDiagnosticsProvider
    {
        private readonly IApplicationSettingsProvider _applicationSettingsProvider;
        private readonly string _displayName;
        private readonly ILoggerFactory _loggerFactory;
        private readonly IVCGDevice _vcgDevice;

        public GenericDiagnosticsProvider(IVCGDevice device,
                                          IApplicationSettingsProvider applicationSettingsProvider,
                                          IViewFactory viewFactory, IViewModelLocator viewModelLocator, ILoggerFactory loggerFactory,
                                          string displayName = null)
            : base(device, viewFactory, viewModelLocator)
        {
            _vcgDevice = device ?? throw new ArgumentNullException(nameof(device));
            _applicationSettingsProvider = applicationSettingsProvider ?? throw new ArgumentNullException(nameof(applicationSettingsProvider));
            _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
            _displayName = displayName;
            TareDelay = 2000;
        }

        /// <summary>
        /// An explicit name from the constructor wins. Otherwise the name comes from the device
        /// when it is a Device, and the result is null if neither applies.
        /// </summary>
        public override string DisplayName
        {
            get
            {
                if (_displayName != null)
                    return _displayName;

                if (_vcgDevice is Device device)
                    return device.DisplayName;

                return null;
            }
        }

        public int TareDelay { get; set; }

        /// <summary>
        /// Always returns exactly one button, which works on the same device this provider was
        /// built for.
        /// </summary>
        public override IReadOnlyList<IconButtonViewModel> GetDiagnosticsButtons()
        {
            return
            [
                new TareButton(_vcgDevice, _loggerFactory)
            ];
        }

        public override IReadOnlyList<IDiagnosticViewProvider> GetCustomCategoryViews()
        {
            // Every actuator must be an ActuatorCommands for the Cast to succeed. Cast and Where
            // are deferred, so the IsConnected filter runs when the view provider enumerates the
            // sequence, not here.
            List<IDiagnosticViewProvider> views =
            [
                new ActuatorDiagnosticsViewProvider(_vcgDevice,
                                                    _vcgDevice.Actuators
                                                              .Cast<ActuatorCommands>()
                                                              .Where(a => a.IsConnected),
                                                    ViewFactory, ViewModelLocator,
                                                    _loggerFactory)
            ];

            // The debug streaming view needs three things: developer mode must be on, the device
            // must be an H2GrainGage, and the kernel's DebugStreamingEnable flag must be set when
            // this method runs.
            if (ReservedApplicationSettings.GetDeveloperModeEnabled(_applicationSettingsProvider))
            {
                if (_vcgDevice is H2GrainGage gg)
                {
                    if (gg.Commands.Get<DiagnosticKernelCommand>().DebugStreamingEnable.Value)
                        views.Add(new DebugStreamingDiagnosticViewProvider(gg.Commands.H2Diagnostics,
                                                                           ViewFactory, ViewModelLocator,
                                                                           _loggerFactory));
                }
            }

            return views;
        }

        public override IReadOnlyDictionary<string, IList<DiagnosticViewProvider>> GetCustomGroupViews()
        {
            // Keys are category names. Dictionary.Add throws if Diagnostics yields the same
            // category name twice.
            Dictionary<string, IList<DiagnosticViewProvider>> customViewsByCategory = [];

            foreach (CategorizedPropertyContainer<IDeviceDiagnostic> cat in Diagnostics)
            {
                List<DiagnosticViewProvider> provider = [];

                // An actuator whose Categories holds several names ends up in the view of each of
                // those categories.
                IList<IActuator> actuators = (from actuator in _vcgDevice.Actuators
                                              where actuator.Categories.Contains(cat.CategoryName)
                                              select actuator).ToList();
                if (actuators.Count > 0)
                    provider.Add(new ActuatorDiagnosticsViewProvider(_vcgDevice,
                                                                     actuators,
                                                                     ViewFactory, ViewModelLocator,
                                                                     _loggerFactory));

                // A category with no matching actuators gets no entry, so an empty result means no
                // category had any.
                if (provider.Count > 0)
                    customViewsByCategory.Add(cat.CategoryName, provider);
            }

            return customViewsByCategory;
        }

        internal class TareButton : IconButtonViewModel
        {
            private readonly IVCGDevice _gg;

            public TareButton(IVCGDevice device, ILoggerFactory loggerFactory)
                : base(loggerFactory)
            {
                _gg = device;
                DisplayName = ELBELIA.Alta.Properties.Resource.Tare;
            }

            protected override bool CanClick()
            {
                return CanPerformTare();
            }

            protected override Task OnClick()
            {
                return PerformTare();
            }

            /// <summary>
            /// The button is disabled while a tare is running (IsBusy). It is also disabled if any
            /// gage in the group is in glean mode, even though PerformTare itself can leave and
            /// re-enter glean.
            /// </summary>
            private bool CanPerformTare()
            {
                if (!IsBusy) // Handle Busy
                    return !GetAllConnectedGrainGages().Any(gg => gg.IsGleanModeActive);

                return false;
            }

            /// <summary>
            /// An attachment whose parent is a VCG device yields that gateway plus every VCG device
            /// attached to it. An attachment with any other parent, or a device that is not an
            /// attachment, yields only itself.
            /// </summary>
            private List<IVCGDevice> GetAllConnectedGrainGages()
            {
                List<IVCGDevice> grainGages = [];

                if (_gg is H2GenericAttachmentDevice attachment)
                {
                    if (attachment.AttachedParent is IVCGDevice gateway)
                    {
                        grainGages.Add(gateway);
                        grainGages.AddRange(gateway.AttachedDevices.OfType<IVCGDevice>());
                    }
                    else
                    {
                        grainGages.Add(_gg);
                    }
                }
                else
                {
                    grainGages.Add(_gg);
                }

                return grainGages;
            }

            private async Task PerformTare()
            {
                foreach (IVCGDevice gg in GetAllConnectedGrainGages())
                {
                    // This is null for any device that is not an H2GrainGage. Only those devices
                    // have their diagnostics disabled before the tare.
                    H2GrainGage gateway = gg as H2GrainGage;

                    async Task TareGrainGage()
                    {
                        // With await using, the progress message stays shown until this local
                        // function finishes, including the error path, and is then disposed.
                        await using ProgressMessage message = await ProgressMessage.ShowAsync(string.Format(ELBELIA.Alta.Properties.Resource.Taring__0__, gg.DisplayName));

                        // Page Handles Disconnecting then Reconnecting
                        if (gg.IsDiagnosticsEnabled && gateway == null)
                            await gg.DisableDiagnostics();

                        try
                        {
                            // Glean state is read before the exit so that only a gage that was
                            // gleaning is put back. If ExitGlean or Tare throws, control jumps to
                            // the catch and EnterGlean is not called.
                            bool glean = gg.IsGleanModeActive;
                            if (glean)
                                await gg.ExitGlean();

                            await gg.Tare();

                            if (glean)
                                await gg.EnterGlean();
                        }
                        catch (Exception ex)
                        {
                            // Each failure is logged and shown to the user with that gage's
                            // exception message. The exception is not rethrown, so the remaining
                            // gages are still tared.
                            Logger.LogError(ex);
                            UserNotificationPost.SendError(ex.Message, ELBELIA.Alta.Properties.Resource.CalibrationViewModel_Tare_Tare_Error);
                        }
                    }

                    // Each gage is awaited before the next one starts, so the tares run one at a
                    // time and their progress messages never overlap.
                    await TareGrainGage();
                }
            }
        }
    }
}
