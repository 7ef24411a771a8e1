using System;
using System.Collections.Generic;
using System.Linq;
using SELVEREN.Common;
using SELVEREN.Common.Logging;
using GARRINIX.Devices.Ublox;


namespace GARRINIX.Devices
{
    /// <summary>
    /// This receiver host will house all known GNSS receiver implementations
    /// and will manage the detection / handling of the passed device
    /// </summary>
    public class GnssReceiverHost : IGnssReceiverHost, IDisposable
    {
        /// <summary>
        /// <inheritdoc cref="IAppServiceProvider"/>
        /// </summary>
        private readonly IAppServiceProvider _appServiceProvider;

        /// <summary>
        /// Stores the last detection result for the given instance
        /// </summary>
        private readonly Dictionary<IGnssDataProvider, IList<DetectionResult>> _lastDetectionResults =
            new Dictionary<IGnssDataProvider, IList<DetectionResult>>();

        /// <summary>
        /// Logger instance
        /// </summary>
        private readonly ILogger _logger;

        /// <summary>
        /// Store all registered receivers
        /// </summary>
        private readonly List<Type> _registeredReceivers = new List<Type>();

        /// <summary>
        /// <inheritdoc cref="IGnssReceiver"/>
        /// </summary>
        private IGnssReceiver _current;

        /// <summary>
        /// <inheritdoc cref="IGnssDataProvider"/>
        /// </summary>
        private IGnssDataProvider _dataProvider;

        /// <summary>
        /// Create a new instance of <see cref="GnssReceiverHost"/>
        /// </summary>
        /// <param name="appServiceProvider">The <see cref="IAppServiceProvider"/></param>
        /// <param name="logger"><inheritdoc cref="ILogger"/></param>
        public GnssReceiverHost(IAppServiceProvider appServiceProvider, ILogger logger)
        {
            _appServiceProvider = appServiceProvider;
            _logger = logger;

            // The default NMEA receiver is registered here, so every host starts with one
            // candidate. Receivers registered later without appending go ahead of it and are tried
            // first.
            RegisterReceiver<NmeaGnssReceiver>();
        }

        /// <summary>
        /// Performs a control and input msg detection test based on a message received from device
        /// </summary>
        /// <typeparam name="T">Must be a <see cref="IGnssReceiver"/></typeparam>
        /// <param name="provider">The <see cref="IGnssDataProvider"/></param>
        /// <returns>True if the current data message matches the detection rules</returns>
        public bool Connect<T>(IGnssDataProvider provider) where T : IGnssReceiver
        {
            // The service provider must return a GnssReceiver for T. Anything else makes this cast
            // throw InvalidCastException.
            var currentDevice = (GnssReceiver)_appServiceProvider.Get(typeof(T));
            var res = currentDevice.Detect(provider);

            if (res == DetectionResult.Success)
            {
                _logger.InfoFormatted("Detected receiver type {0}", currentDevice);
                // On success this receiver becomes Current even if it is disabled. The return
                // value only reports whether it is enabled.
                Current = currentDevice;
                return currentDevice.IsEnabled;
            }

            _logger.DebugFormatted("Failed to detect required data for {0}", currentDevice);
            if (res == DetectionResult.ErrorOut) _logger.WarnFormatted("Detection errored out on {0}", currentDevice.ReceiverName);

            return false;
        }

        /// <summary>
        /// Register a receiver type in the host.
        /// </summary>
        /// <typeparam name="T">Must be a <see cref="IGnssReceiver" /></typeparam>
        public void RegisterReceiver<T>() where T : GnssReceiver
        {
            var receiver = typeof(T);
            // A type that is already registered keeps its current position. A second registration
            // never moves it to the front.
            if (_registeredReceivers.Contains(receiver)) return;
            if (_registeredReceivers.Any(registered => registered == receiver)) return;
            if (_registeredReceivers.Contains(receiver))
                _registeredReceivers.Remove(receiver);
            // Inserting at index 0 means the most recently registered receiver is tried first when
            // there is no hint.
            _registeredReceivers.Insert(0, receiver);
            _logger.DebugFormatted("Registered receiver: '{0}'", receiver);
        }


        /// <summary>
        /// Register a receiver type in the host.
        /// </summary>
        /// <typeparam name="T">Must be a <see cref="IGnssReceiver" /></typeparam>
        public void RegisterReceiver<T>(bool appendToEnd) where T : GnssReceiver
        {
            if (!appendToEnd)
            {
                RegisterReceiver<T>();
                return;
            }

            var receiver = typeof(T);
            // As with the front-insert overload, an existing registration is left where it is.
            if (_registeredReceivers.Contains(receiver)) return;
            //Add the registered receiver to the bottom of the stack
            if (_registeredReceivers.Any(registered => registered == receiver)) return;
            if (_registeredReceivers.Contains(receiver))
                _registeredReceivers.Remove(receiver);
            // Appended receivers are tried after all the others, so they act as fallbacks.
            _registeredReceivers.Add(receiver);
            _logger.DebugFormatted("Registered receiver: '{0}' appended", receiver);
        }


        /// <inheritdoc cref="IGnssReceiverHost.DetectReceiverType(string)" />
        public bool DetectReceiverType(string receiverTypeHint = null)
        {
            // This overload uses the provider set by UpdateDataProvider and leaves it enabled on
            // success. If UpdateDataProvider has not been called, _dataProvider is null and the
            // call throws ArgumentNullException.
            var device = DetectReceiverType(_dataProvider, true, receiverTypeHint);
            if (device != null)
            {
                _logger.InfoFormatted("setting current receiver to {0}", device.ReceiverName);
                Current = device;
                return true;
            }

            // When nothing is detected the provider is disabled, even if it was already enabled
            // before the call.
            _dataProvider.Disable();
            return false;
        }

        /// <summary>
        /// Performs a control and input test on the connected device and sets the matching
        /// receiver type to <see cref="Current" />
        /// </summary>
        /// <param name="provider">The data provider</param>
        /// <param name="leaveEnabled">If the current receiver should be left enabled for further operational use</param>
        /// <param name="receiverTypeHint">Optional. If you pass the receiver type here then we will detect based on type first</param>
        /// <returns>The receiver that was able to be identified or null if one couldn't be detected</returns>
        public IGnssReceiver DetectReceiverType(IGnssDataProvider provider, bool leaveEnabled = false,
            string receiverTypeHint = null)
        {
            if (provider == null) throw new ArgumentNullException("provider");

            IGnssReceiver result = null;
            var enabled = false;
            // Remember whether detection turned the provider on, so that a failed attempt can turn
            // it back off.
            if (!provider.IsEnabled)
            {
                provider.Enable();
                enabled = true;
            }

            //Store the detection result in a queue, so we can use this later
            if (!_lastDetectionResults.ContainsKey(provider))
                _lastDetectionResults.Add(provider, new List<DetectionResult>());

            // Results from the previous run for this provider are discarded, so the list only
            // describes the latest detection.
            var detectionResultList = _lastDetectionResults[provider];
            detectionResultList.Clear();


            //Use a temp list of the receivers we can sort here
            var receivers = new List<Type>(_registeredReceivers);

            //Check for hint, and correctly sort list for specific detection of receiver first
            if (receiverTypeHint != null)
            {
                //Replace any white-space chars, since they may be pre-fixed etc
                var replacedString = receiverTypeHint.Replace("-", string.Empty).Replace(" ", string.Empty);
                // The hint is normalised before matching. For example, "COM-5 " becomes "com5",
                // which is compared against lower-cased type names.
                receiverTypeHint = replacedString.ToLowerInvariant();
                _logger.DebugFormatted("Detection hint: {0}", receiverTypeHint);
                // List.Sort is not stable, and this comparer is not symmetric: the checks on the
                // first argument win regardless of the second. The resulting order is therefore
                // only a best effort to put hinted types first.
                receivers.Sort((type, type2) =>
                {
                    //If the hint is nmea, always go straight to nmea because generic data providers might
                    //have data that matches two patterns, for example, some HC-061 messages might have which
                    //would match com5
                    if (type == typeof(NmeaGnssDevice))
                    {
                        // When NmeaGnssDevice is the first argument it always sorts after the
                        // other type, whatever the hint.
                        return 1;
                    }

                    //If the current receiver name contains the hint, we always win
                    if (type.Name.ToLowerInvariant().Contains(receiverTypeHint))
                    {
                        return -1;
                    }

                    //if the hint is expected port com5, then we should detect ublox first
                    if (receiverTypeHint.Contains("com5") && type == typeof(UbloxReceiver))
                    {
                        //we should detect ublox first
                        return -1;
                    }

                    //If the current receiver type1 doesn't contain our hint, then check type2
                    if (type2.Name.ToLowerInvariant().Contains(receiverTypeHint)) return 1;
                    //Sort by registered position, otherwise
                    var registeredPos = receivers.IndexOf(type);
                    // Positions are read from the list being sorted, so they reflect the partially
                    // sorted order rather than the order of registration.
                    var registeredPos2 = receivers.IndexOf(type2);
                    if (registeredPos < registeredPos2) return -1;
                    if (registeredPos == registeredPos2) return 0;
                    return 1;
                });
            }
            else
            {
                _logger.DebugFormatted("No detection hint");
            }

            foreach (var receiver in receivers)
            {
                // Each candidate is resolved through the service provider and must be a
                // GnssReceiver. The normalised hint, or null, is passed to it before Detect is
                // called.
                var currentDevice = (GnssReceiver)_appServiceProvider.Get(receiver);
                currentDevice.DetectionHint = receiverTypeHint;
                var res = currentDevice.Detect(provider);
                detectionResultList.Add(res);
                // The first success stops the loop. Receivers that were not tried get no entry in
                // the results list.
                if (res == DetectionResult.Success)
                {
                    _logger.InfoFormatted("Detected receiver type {0}", currentDevice);
                    result = currentDevice;
                    break;
                }

                _logger.DebugFormatted("Failed to detect required data for {0}", currentDevice);
                if (res == DetectionResult.ErrorOut)
                {
                    _logger.WarnFormatted("Detection errored out on {0}", currentDevice.ReceiverName);
                    // An ErrorOut result stops detection completely, so later receivers are never
                    // tried.
                    break;
                }
            }

            // If detection enabled the provider and failed, the provider is disabled. If the
            // provider was already enabled and leaveEnabled is true, a failure assigns null to
            // Current, which releases the previous receiver.
            if (result == null && enabled)
                provider.Disable();
            else if (!leaveEnabled)
                provider.Disable();
            else
                Current = result;

            return result;
        }

        /// <summary>
        /// <inheritdoc cref="IGnssReceiverHost.Current" />
        /// </summary>
        public IGnssReceiver Current
        {
            get => _current;
            // The Error handler is moved from the old receiver to the new one before the old
            // receiver is disposed. This way a disposed receiver never forwards errors.
            private set
            {
                var current = _current;
                if (current != null) current.Error -= OnReceiverError;

                _current = value;

                if (value != null) value.Error += OnReceiverError;

                // Assigning the same instance again neither disposes it nor raises the change
                // event.
                if (!ReferenceEquals(current, _current))
                {
                    var disposable = current as GnssReceiver;
                    disposable?.Dispose();
                    RaiseCurrentGnssDeviceChanged();
                }
            }
        }

        /// <summary>
        /// <inheritdoc cref="IGnssReceiverHost.CurrentGnssDeviceChanged" />
        /// </summary>
        public event EventHandler CurrentGnssDeviceChanged;

        /// <summary>
        /// <inheritdoc cref="E:GARRINIX.Devices.IGnssReceiverHost.ReceiverError" />
        /// </summary>
        public event EventHandler<GnssDeviceErrorEventArgs> ReceiverError;

        /// <summary>
        /// Updates the current data provider instance in case something has changed, but receiver
        /// should still be rebuilt
        /// </summary>
        /// <param name="dataProvider">The new data provider</param>
        public void UpdateDataProvider(IGnssDataProvider dataProvider)
        {
            _dataProvider = dataProvider ?? throw new ArgumentNullException(nameof(dataProvider));
        }

        /// <summary>
        /// Gets a list of <see cref="DetectionResult"/>s which are partnered with  the given instance of
        /// <see cref="IGnssDataProvider"/>
        /// </summary>
        /// <param name="dataProvider">The given <see cref="IGnssDataProvider"/></param>
        /// <returns>The list of detection results or null if there are no entries</returns>
        /// <remarks>
        /// The result lists will be cleared on invocation. All results are replaced for the given instance
        /// of <see cref="IGnssDataProvider"/> whenever <see cref="DetectReceiverType(IGnssDataProvider,bool,string)"/>
        /// is called
        /// </remarks>
        public IList<DetectionResult> GetDetectionResults(IGnssDataProvider dataProvider)
        {
            // Reading the results also removes them, so a second call for the same provider
            // returns null until detection runs again.
            if (_lastDetectionResults.ContainsKey(dataProvider))
            {
                var result = _lastDetectionResults[dataProvider];
                _lastDetectionResults.Remove(dataProvider);
                return result;
            }

            return null;
        }

        /// <summary>
        /// <inheritdoc cref="IDisposable.Dispose" />
        /// </summary>
        public void Dispose()
        {
            // The current receiver is disabled but not disposed here. The change event is raised
            // even if there was no current receiver.
            if (_current != null && _current.IsEnabled)
            {
                _logger.Info("Disposing current receiver connection");
                _current.Disable();
            }

            if (_current != null) _current.Error -= OnReceiverError;
            _current = null;
            RaiseCurrentGnssDeviceChanged();
        }

        /// <summary>
        /// Raises the <see cref="CurrentGnssDeviceChanged" /> event
        /// </summary>
        protected virtual void RaiseCurrentGnssDeviceChanged()
        {
            CurrentGnssDeviceChanged?.Invoke(this, EventArgs.Empty);
        }


        /// <summary>
        /// Raises the <see cref="ReceiverError" />
        /// </summary>
        /// <param name="e"><inheritdoc cref="GnssDeviceErrorEventArgs"/></param>
        protected virtual void RaiseReceiverError(GnssDeviceErrorEventArgs e)
        {
            ReceiverError?.Invoke(this, e);
        }

        /// <summary>
        /// <inheritdoc cref="GnssReceiver.Error"/>
        /// </summary>
        /// <param name="sender"><inheritdoc cref="object" /></param>
        /// <param name="e"><inheritdoc cref="GnssDeviceErrorEventArgs" /></param>
        private void OnReceiverError(object sender, GnssDeviceErrorEventArgs e)
        {
            // Simple re-raise. If additional parsing or processing is needed in the future
            // do it here in this method
            RaiseReceiverError(e);
        }
    }
}
