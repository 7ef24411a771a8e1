using Microsoft.Extensions.Logging;

using GARRINIX;
using GARRINIX.Positioning;

using ELBELIA.Devices;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Gnss.Plugin.Properties;
using System;
using System.Collections.Immutable;

namespace ELBELIA.Gnss.Plugin
{
    /// <remarks>
    /// This base class is used by legacy tracker types such as <see cref="LinesAndHeadlandPositionTracker"/> and <see cref="HeadlandOnlyPositionTracker"/>
    /// </remarks>
    public abstract class PlotPositionTracker
    {
        private bool _isStarted;
        
        /// <summary>
        /// Advance the current plot to the next one to be driven. This is called by the primary <see cref="GnssTechOverlay"/> attachment instance
        /// to toggle the position tracker of the primary observer and all other attached observers.
        /// </summary>
        /// <remarks>
        /// This and other methods that the <see cref="GnssTechOverlay"/> attachment does not need exposed beyond the base class are protected.
        /// </remarks>
        public abstract void AdvancePlot();

        /// <summary>
        /// Returns the averaged position on the current plot. This is used to populate the raw data source
        /// record datasources so that if a careful grower manually drives a plot with a robustly mounted receiver only
        /// rather than a receiver mounted on the tractor, the position offsetting will still calculate accurately
        /// and place the sprayer on the plot being driven
        /// </summary>
        /// <returns></returns>
        protected abstract GnssPosition GetAveragedPosition();

        /// <summary>
        /// Returns the end position - the last marked position as determined by <see cref="AdvancePlot"/>, or position on the edge line nearest to where
        /// the sprayer passes over the plot.
        /// This is used to populate the raw data source
        /// record datasources so that if a careful grower manually drives a plot with a robustly mounted receiver only
        /// rather than a receiver mounted on the tractor, the position offsetting will still calculate accurately
        /// and place the sprayer on the plot being driven
        /// </summary>
        /// <returns></returns>
        protected abstract GnssPosition GetEndPosition();

        /// <summary>
        /// Returns the start position on the plot currently being driven. This is used to populate the raw data source
        /// record datasources so that if a careful grower manually drives a plot with a robustly mounted receiver only
        /// rather than a receiver mounted on the tractor, the position offsetting will still calculate accurately
        /// and place the sprayer on the plot being driven
        /// </summary>
        /// <returns></returns>
        protected abstract GnssPosition GetStartPosition();

        /// <summary>
        /// Override to do extra reset work.
        /// </summary>
        protected abstract void OnReset();

        /// <summary>
        /// Override to do extra start work.
        /// </summary>
        protected abstract void OnStart();

        /// <summary>
        /// Override to do extra stop work.
        /// </summary>
        protected abstract void OnStop();

        protected PlotPositionTracker(
            IPlotCollector plotCollector,
            IGnssAttachment attachment,
            ILogger<PlotPositionTracker> logger)
        {
            PlotCollector = plotCollector ?? throw new ArgumentNullException(nameof(plotCollector));
            Attachment = attachment ?? throw new ArgumentNullException(nameof(attachment));
            Logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// The attachment creating this tracker instance.
        /// </summary>
        public IGnssAttachment Attachment { get; }

        /// <summary>
        /// Returns true if the position tracker is connected to an observer, and determining what plot is being driven
        /// and with what position and can create <see cref="PositionPlotValue"/> instances.
        /// </summary>
        /// <seealso cref="Start"/>
        /// <seealso cref="Stop"/>
        public bool IsStarted
        {
            get => _isStarted;
            protected set
            {
                _isStarted = value;
                RaiseIsStartedChanged();
            }
        }
        
        /// <summary>
        /// The plot collector to use when creating plot values.
        /// </summary>
        /// <seealso cref="GetOffsetPlotValue"/>
        /// <seealso cref="GetRawPlotValue"/>
        public IPlotCollector PlotCollector { get; }

        protected ILogger Logger { get; }

        /// <summary>
        /// Returns the offset value for a given data source.
        /// </summary>
        /// <param name="dataSource">The data source (the performing or attaching device) producing the data/garnering the data.</param>
        /// <param name="observer">The observer number. Only used if the data source involves the calculation of an antenna offset.</param>
        /// <param name="dependenciesBuilder">
        /// An existing builder to use, or <see langword="null" /> to use a new one.
        /// Pre-existing dependencies are not added or modified.
        /// </param>
        /// <returns></returns>
        /// <exception cref="ArgumentNullException" />
        public virtual PositionPlotValue GetOffsetPlotValue(
            IDataSourceProperty dataSource,
            int observer,
            ImmutableDictionary<DevicePropertyIdentifier, DevicePropertyValueCapture>.Builder? dependenciesBuilder = null)
        {
            void AddWrappedProperty(IDeviceProperty wrapped)
            {
                var id = wrapped.GetId();
                var value = new DevicePropertyValueCapture(wrapped, wrapped.Value);
                // An existing entry with the same id is overwritten, so the captured value always
                // reflects the latest wrapped property value.
                if (!dependenciesBuilder.TryAdd(id, value))
                {
                    dependenciesBuilder[id] = value;
                }
            }

            // All three positions are read before any offset is applied, so one call sees a single
            // consistent snapshot of the tracker.
            var averagedPosition = GetAveragedPosition();
            var startPosition = GetStartPosition();
            var endPosition = GetEndPosition();

            // Created after the reads so a caller-supplied builder is kept; a new one is made only
            // when none was passed in.
            dependenciesBuilder ??= ImmutableDictionary.CreateBuilder<DevicePropertyIdentifier, DevicePropertyValueCapture>();
            // The averaged position is offset relative to the raw start position, while the start
            // itself is offset with no previous position.
            var averagedOffset = ApplyOffset(averagedPosition, startPosition, observer);
            // Start is offset with no previous position; this must run before the end offset,
            // which uses the already offset start.
            startPosition = ApplyOffset(startPosition, previous: null, observer);
            // End uses the offset start as its previous position, so reordering these lines
            // changes the end result.
            endPosition = ApplyOffset(endPosition, startPosition, observer);

            // Both the latitude and the longitude branches reuse these two derived sources; only
            // the value put into them differs per branch.
            var startPositionLatitudeSource = dataSource.WithName("Start" + dataSource.Name).WithDisplayName(Resources.Start_ + dataSource.DisplayName);
            var endPositionLatitudeSource = dataSource.WithName("End" + dataSource.Name).WithDisplayName(Resources.End_ + dataSource.DisplayName);

            // Latitude gets a scalar value with start and end latitude dependencies; longitude
            // below mirrors this with longitudes.
            if (dataSource.Equals(Attachment.OffsetLatitudeDatasource))
            {
                // When any position is missing the value is still returned, with a null value when
                // the averaged offset is missing and no start or end dependencies.
                if (startPosition is null || endPosition is null || averagedOffset is null)
                {
                    Logger.LogWarning("Not enough information to get offset latitude plot data");
                    return new PositionPlotValue(averagedOffset?.Latitude, averagedOffset, startPosition, endPosition, dataSource.DevicePropertyUnits, dependenciesBuilder.ToImmutable());
                }

                // no normalization
                startPositionLatitudeSource = startPositionLatitudeSource.WithValue(startPosition.Latitude);
                endPositionLatitudeSource = endPositionLatitudeSource.WithValue(endPosition.Latitude);
                
                // Registration is skipped when a dependency of that name already exists, so
                // repeated calls do not register duplicates.
                if (!dataSource.HasDependency(startPositionLatitudeSource.Name))
                {
                    dataSource.RegisterDependency(startPositionLatitudeSource);
                }
                if (!dataSource.HasDependency(endPositionLatitudeSource.Name))
                {
                    dataSource.RegisterDependency(endPositionLatitudeSource);
                }

                AddWrappedProperty(startPositionLatitudeSource);
                AddWrappedProperty(endPositionLatitudeSource);

                return new PositionPlotValue(averagedOffset.Latitude, averagedOffset, startPosition, endPosition, dataSource.DevicePropertyUnits, dependenciesBuilder.ToImmutable());
            }

            if (dataSource.Equals(Attachment.OffsetLongitudeDatasource))
            {
                if (startPosition is null || endPosition is null || averagedOffset is null)
                {
                    Logger.LogWarning("Not enough information to get offset longitude plot data");
                    return new PositionPlotValue(averagedOffset?.Longitude, averagedOffset, startPosition, endPosition, dataSource.DevicePropertyUnits, dependenciesBuilder.ToImmutable());
                }

                // no normalization
                startPositionLatitudeSource = startPositionLatitudeSource.WithValue(startPosition.Longitude);
                endPositionLatitudeSource = endPositionLatitudeSource.WithValue(endPosition.Longitude);

                if (!dataSource.HasDependency(startPositionLatitudeSource.Name))
                {
                    dataSource.RegisterDependency(startPositionLatitudeSource);
                }
                if (!dataSource.HasDependency(endPositionLatitudeSource.Name))
                {
                    dataSource.RegisterDependency(endPositionLatitudeSource);
                }

                AddWrappedProperty(startPositionLatitudeSource);
                AddWrappedProperty(endPositionLatitudeSource);

                return new PositionPlotValue(averagedOffset.Longitude, averagedOffset, startPosition, endPosition, dataSource.DevicePropertyUnits, dependenciesBuilder.ToImmutable());
            }

            // Any other data source records whole positions rather than a single coordinate.
            startPositionLatitudeSource = startPositionLatitudeSource.WithValue(startPosition);
            endPositionLatitudeSource = endPositionLatitudeSource.WithValue(endPosition);

            if (!dataSource.HasDependency(startPositionLatitudeSource.Name))
            {
                dataSource.RegisterDependency(startPositionLatitudeSource);
            }
            if (!dataSource.HasDependency(endPositionLatitudeSource.Name))
            {
                dataSource.RegisterDependency(endPositionLatitudeSource);
            }

            AddWrappedProperty(startPositionLatitudeSource);
            AddWrappedProperty(endPositionLatitudeSource);

            // Normal
            foreach (var dependency in dataSource.Dependencies)
            {
                // TryAdd keeps entries already in the builder, including the start and end
                // captures added just above.
                dependenciesBuilder.TryAdd(dependency.GetId(), new DevicePropertyValueCapture(dependency, dependency.Value));
            }
            // The averaged offset position itself is the plot value here, not one of its
            // coordinates.
            return new PositionPlotValue(averagedOffset, averagedOffset, startPosition, endPosition, dataSource.DevicePropertyUnits, dependenciesBuilder.ToImmutable());
           
        }

        /// <summary>
        /// Returns the raw (unadjusted) plot value for a given data source.
        /// </summary>
        /// <param name="dataSource">The data source (the performing or attaching device) producing the data/garnering the data.</param>
        /// <param name="observer">The observer number. Only used if the data source involves the calculation of an antenna offset.</param>
        /// <returns></returns>
        /// <exception cref="ArgumentNullException" />
        public virtual PositionPlotValue GetRawPlotValue(IDataSourceProperty dataSource, int observer)
        {
            // No offset is applied; each position present adds its own dependencies, and a null
            // position adds none.
            var averagedPosition = GetAveragedPosition();
            var startPosition = GetStartPosition();
            var endPosition = GetEndPosition();

            var dependenciesBuilder = ImmutableDictionary.CreateBuilder<DevicePropertyIdentifier, DevicePropertyValueCapture>();
            if (averagedPosition is not null)
            {
                GnssAttachment.LoadPositionDependencies(Attachment, dataSource, averagedPosition, dependenciesBuilder);
            }
            if (startPosition is not null)
            {
                // The prefix keeps start and end dependencies apart from the averaged ones taken
                // from the same data source.
                GnssAttachment.LoadPositionDependencies(Attachment, dataSource, startPosition, dependenciesBuilder, Resources.Start_);
            }
            if (endPosition is not null)
            {
                GnssAttachment.LoadPositionDependencies(Attachment, dataSource, endPosition, dependenciesBuilder, Resources.End_);
            }
            return new PositionPlotValue(
                averagedPosition,
                averagedPosition,
                startPosition,
                endPosition,
                dataSource.DevicePropertyUnits,
                dependenciesBuilder.ToImmutable());
        }

        /// <summary>
        /// Raised when the <see cref="IsStarted"/> value changes.
        /// </summary>
        public event EventHandler? IsStartedChanged;

        public virtual void OnCycleStarting(int observer, int cycle, int completedCycles, bool flush)
        {
        }

        public virtual void OnPlotEnding(int observer, int currentCycle, int completedCycles)
        {
        }

        public virtual void OnPlotStarting(int observer, int currentCycle, int cyclesCompleted)
        {
        }

        /// <summary>
        /// Reset the positioning tracker.
        /// </summary>
        public void Reset()
        {
            // IsStartedChanged is raised before OnReset runs.
            IsStarted = false;
            OnReset();
        }

        /// <summary>
        /// Called by PlotGuidanceGpsOverlay when there's new data and also when the plot context changes such as when the observer switches the field.
        /// Be sure we don't cause this to be called in a recursive event loop from a collection changed or property changed event.
        /// </summary>
        /// <seealso cref="Stop"/>
        public void Start()
        {
            // A repeated Start only logs and returns, so OnStart runs once per start.
            if (IsStarted)
            {
                Logger.LogWarning("Already started tracking on {0}", this);
                return;
            }

            IsStarted = true;
            OnStart();
        }

        /// <summary>
        /// Called when the attachment is disposed or otherwise no longer needs the tracker running.
        /// </summary>
        /// <seealso cref="Start"/>
        public void Stop()
        {
            // Stop has no started check, so it raises IsStartedChanged and calls OnStop even when
            // the tracker is already stopped.
            IsStarted = false;
            OnStop();
        }

        /// <summary>
        /// Raises <see cref="IsStartedChanged"/>.
        /// </summary>
        protected virtual void RaiseIsStartedChanged() => IsStartedChanged?.Invoke(this, EventArgs.Empty);

        private GnssPosition? ApplyOffset(GnssPosition? position, GnssPosition? previous, int observer)
        {
            // The offset for this observer number is combined with the attachment's width and
            // length offsets and its heading threshold.
            var offset = Attachment.GetObserverOffset(observer);

            return GnssAttachment.ApplyOffset(position, previous, Attachment.WidthOffsetProperty, Attachment.LengthOffsetProperty, offset, Attachment.GnssModule.ThresholdHeading);
        }
    }
}
