namespace GARRINIX.Devices.Hemisphere
{
    using System;
    using System.Globalization;

    using SELVEREN.Common.Logging;

    /// <summary>
    ///     Command used to ask the receiver to output information about the serial number, fleet number and firmware version.
    /// </summary>
    public class ReceiverInfoCommand : HemisphereAsciiCommand
    {
        /// <summary>
        ///     Initializes a new instance of the <see cref="ReceiverInfoCommand" /> class.
        /// </summary>
        protected internal ReceiverInfoCommand()
            : base("JI", "$JI\r\n")
        {
        }

        /// <summary>
        ///     Gets the DSP version.
        /// </summary>
        public string DspVersion { get; private set; }

        /// <summary>
        ///     Gets the fleet number.
        /// </summary>
        public int FleetNumber { get; private set; }

        /// <summary>
        ///     Gets the full response.
        /// </summary>
        public string FullResponse => $"SerialNumber: {SerialNumber}, FleetNumber: {FleetNumber}, HardwareVersion: {HardwareVersion}, ProductionDateCode: {ProductionDateCode:D}, SubscriptionBeginDate: {SubscriptionBeginDate:D}, SubscriptionExpireDate: {SubscriptionExpireDate:D}, SoftwareVersionNumber: {SoftwareVersionNumber}, DspVersion: {DspVersion}";

        /// <summary>
        ///     Gets the hardware version.
        /// </summary>
        public string HardwareVersion { get; private set; }

        /// <summary>
        ///     Gets the production date code.
        /// </summary>
        public DateTime ProductionDateCode { get; private set; }

        /// <summary>
        ///     Gets the serial number of the receiver.
        /// </summary>
        /// <value>
        ///     The serial number.
        /// </value>
        public string SerialNumber { get; private set; }

        /// <summary>
        ///     Gets the software version number.
        /// </summary>
        public string SoftwareVersionNumber { get; private set; }

        /// <summary>
        ///     Gets the subscription begin date.
        /// </summary>
        public DateTime SubscriptionBeginDate { get; private set; }

        /// <summary>
        ///     Gets the subscription expire date.
        /// </summary>
        public DateTime SubscriptionExpireDate { get; private set; }

        /// <summary>
        ///     Callback when field is parsed by the base class
        /// </summary>
        /// <param name="fieldData">
        ///     The concrete field
        /// </param>
        /// <param name="fieldIndex">
        ///     The field index.
        /// </param>
        /// <param name="logger">
        ///     The logger
        /// </param>
        /// <returns>
        ///     indication of whether the configuration was applied, even if it has a warning about it
        ///     return false here if the payload was problematic in a way that command should be handled a special way,
        ///     e.g. to retry or to abort; or return true to finish the command as complete.
        /// </returns>
        protected override bool OnFieldParsed(string fieldData, int fieldIndex, ILogger logger)
        {
            // Fields come in fixed order: serial, fleet, hardware, production date, subscription
            // start, subscription end, software, DSP. Any field past index 7 returns false.
            switch (fieldIndex)
            {
                case 0:
                    SerialNumber = fieldData;

                    // An empty text field counts as a failed parse and is reported as false.
                    return !string.IsNullOrEmpty(SerialNumber);
                case 1:
                    // The fleet field must be a whole number; for example "12" gives 12, and "12a"
                    // fails and leaves FleetNumber unchanged.
                    if (int.TryParse(fieldData, out var fleetNumber))
                    {
                        FleetNumber = fleetNumber;
                        return true;
                    }

                    return false;
                case 2:
                    HardwareVersion = fieldData;

                    return !string.IsNullOrEmpty(HardwareVersion);
                case 3:
                    // Production date is day first with no separators; for example "05032019"
                    // reads as 5 March 2019, taken as UTC.
                    if (DateTime.TryParseExact(fieldData, "ddMMyyyy", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var productionDateCode))
                    {
                        ProductionDateCode = productionDateCode;
                        return true;
                    }

                    return false;
                case 4:
                    // Subscription dates are month first with slashes, unlike the production date;
                    // for example "03/05/2019" is 5 March 2019.
                    if (DateTime.TryParseExact(fieldData, "MM/dd/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var subscriptionBeginDate))
                    {
                        SubscriptionBeginDate = subscriptionBeginDate;
                        return true;
                    }

                    return false;
                case 5:
                    if (DateTime.TryParseExact(fieldData, "MM/dd/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var subscriptionExpireDate))
                    {
                        SubscriptionExpireDate = subscriptionExpireDate;
                        return true;
                    }

                    return false;
                case 6:
                    SoftwareVersionNumber = fieldData;

                    return !string.IsNullOrEmpty(SoftwareVersionNumber);
                case 7:
                    DspVersion = fieldData;

                    return !string.IsNullOrEmpty(DspVersion);
                default:
                    return false;
            }
        }
    }
}
