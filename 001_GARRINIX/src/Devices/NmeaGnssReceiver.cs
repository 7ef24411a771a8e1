namespace GARRINIX.Devices
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;

    using SELVEREN.Common.Logging;
    using GARRINIX.Nmea;
    using GARRINIX.Properties;

    /// <summary>
    /// A base implementation of a GPS device that talks NMEA 0183.
    /// </summary>
    public class NmeaGnssReceiver : GnssReceiver
    {
        #region Fields

        /// <summary>
        /// The data detect buffer.
        /// </summary>
        private readonly StringBuilder _dataDetectBuffer = new StringBuilder();

        /// <summary>
        /// The detection data received.
        /// </summary>
        private readonly List<GnssDataReceivedEventArgs> _detectionDataReceived =
            new List<GnssDataReceivedEventArgs>();

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="NmeaGnssReceiver"/> class.
        /// </summary>
        /// <param name="logger">
        /// The logger.
        /// </param>
        public NmeaGnssReceiver(ILogger logger)
            : base(logger, null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="NmeaGnssReceiver"/> class.
        /// </summary>
        /// <param name="logger">
        /// The logger.
        /// </param>
        /// <param name="nmeaProcessor">
        /// The nmea processor.
        /// </param>
        protected NmeaGnssReceiver(ILogger logger, INmeaProcessor nmeaProcessor)
            : base(logger, nmeaProcessor)
        {
        }

        #endregion

        #region Public Properties

        /// <summary>
        ///     Gets the name of the device implementation.
        /// </summary>
        public override string ReceiverName
        {
            get
            {
                return Resources.GenericNmeaReceiver;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Detects the presence of a particular receiver on the specified data provider. 
        ///             Note that this method may block.
        /// </summary>
        /// <param name="dataProvider">
        /// The data provider.
        /// </param>
        /// <returns>
        /// The <see cref="T:DetectionResult"/> (success, timeout or port closed).
        /// </returns>
        public override DetectionResult Detect(IGnssDataProvider dataProvider)
        {

            // Detection needs the processor running so that data buffered during detection can be
            // replayed into it on success; enabling it only when off avoids a second Enable call.
            if (!NmeaProcessor.IsEnabled)
            {
                NmeaProcessor.Enable();
            }

            return base.Detect(dataProvider);
        }

        /// <summary>
        /// Checks for NMEA data.
        /// </summary>
        /// <param name="data">
        /// The data.
        /// </param>
        /// <returns>
        /// True if there is data.  False otherwise.
        /// </returns>
        protected bool CheckForNmeaData(string data)
        {
            // "$GP" alone is enough; any other talker only counts once a "$" and a full CRLF line
            // end have both arrived, so a partial sentence is not taken as proof.
            if (data.Contains("$GP") || (data.Contains("$") && data.Contains("\r\n")))
            {
                return true;
            }

            // A complete line without NMEA markers resets the buffer, so later checks only look at
            // data received after that line.
            if (data.Contains(Environment.NewLine))
            {
                Logger.InfoFormatted(
                    "Found data on {0}. NMEA not yet determined.  Data [{1}]",
                    this.ReceiverName,
                    data);

                _dataDetectBuffer.Clear();
            }

            return false;
        }

        /// <summary>
        /// Called when [detection completed].
        /// </summary>
        /// <returns>
        /// The <see cref="bool"/>.
        /// </returns>
        protected override bool OnDetectionCompleted()
        {
            // The buffer is cleared on both start and completion so text from one detection never
            // counts toward the next.
            _dataDetectBuffer.Clear();
            return DetectionSuccessful;
        }

        /// <summary>
        /// Called when [detection start].
        /// </summary>
        /// <param name="dataProvider">
        /// The data provider.
        /// </param>
        protected override void OnDetectionStart(IGnssDataProvider dataProvider)
        {
            _dataDetectBuffer.Clear();
            lock (_detectionDataReceived)
            {
                _detectionDataReceived.Clear();
            }
        }

        /// <summary>
        /// Called when [detection successful].
        /// </summary>
        /// <returns>
        /// The <see cref="DetectionResult"/>.
        /// </returns>
        protected override DetectionResult OnDetectionSuccessful()
        {
            // Buffered data is replayed only after the base handling has run, and under the same
            // lock that HandleDetectionData uses, so no late event can slip in between the replay
            // and the list.
            base.OnDetectionSuccessful();

            lock (_detectionDataReceived)
            {
                foreach (var data in _detectionDataReceived)
                {
                    NmeaProcessor.ProcessRawNmeaData(data);
                }

                _detectionDataReceived.Clear();
            }

            return DetectionResult.Success;
        }

        /// <summary>
        /// Called when [preview data received].
        /// </summary>
        /// <param name="e">
        /// The e.
        /// </param>
        /// <returns>
        /// The <see cref="bool"/>.
        /// </returns>
        protected override bool OnPreviewDataReceived(GnssDataReceivedEventArgs e)
        {
            // While detecting, data is held back and replayed on success instead of going straight
            // to the processor.
            if (IsDetecting)
            {
                this.HandleDetectionData(e);
                return true;
            }

            NmeaProcessor.ProcessRawNmeaData(e);
            return true;
        }

        /// <summary>
        /// Handles the detection data.
        /// </summary>
        /// <param name="e">
        /// The e.
        /// </param>
        private void HandleDetectionData(GnssDataReceivedEventArgs e)
        {
            lock (_detectionDataReceived)
            {
                // This test sits inside the lock so data arriving after success is processed at
                // once rather than added to a list that has already been replayed.
                if (!IsDetecting || DetectionSuccessful)
                {
                    // event received after we responded successfully.  Must be old...just process it immediately
                    Logger.Debug("Received data in the process of completing the detection. Processing data immediately");
                    NmeaProcessor.ProcessRawNmeaData(e);
                    return;
                }

                _detectionDataReceived.Add(e);
            }

            // Too many errors ends detection as failed even if NMEA text might still come.
            if (ErrorCount > MaxDetectionErrorCount)
            {
                Logger.WarnFormatted("Error count {0}", ErrorCount);
                DetectionSuccessful = false;
                SignalDetectionResponseReceived();
                return;
            }

            var rawString = e.AsciiData;
            _dataDetectBuffer.Append(rawString);
            Logger.DebugFormatted("Data received {0}: [{1}]", this.ReceiverName, rawString);
            var str = _dataDetectBuffer.ToString();
            // The whole buffer is checked, not just this chunk, because a sentence can be split
            // across several reads.
            if (this.CheckForNmeaData(str))
            {
                if (!DetectionSuccessful)
                {
                    Logger.InfoFormatted("Detected NMEA data on {0}", this.ReceiverName);
                }

                DetectionSuccessful = true;
                this.SignalDetectionResponseReceived();
                return;
            }

            // arbitrary..but this could be slower nmea device
            if (str.Length > 1800)
            {
                Logger.InfoFormatted(
                    "Found a lot of data, but does not appear to be NMEA data.  Assuming this is not an NMEA device");
                // arbitrary...but pretty certain that its not NMEA if we've received 1800 characters and not NMEA Sentence
                DetectionSuccessful = false;
                this.SignalDetectionResponseReceived();
            }
        }

        #endregion
    }
}
