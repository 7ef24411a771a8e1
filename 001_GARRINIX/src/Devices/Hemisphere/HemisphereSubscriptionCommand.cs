/*
 * Sends the Hemisphere JK query and stores the first three reply fields as date code, subscription
 * code and downgrade code. It derives feature flags from the last two characters of the date code
 * and a maximum update rate from the downgrade code. The receiver reads these after detection to
 * fill ActiveSubscription. The reply wait is 3 s.
 */
using SELVEREN.Common.Logging;
using System;

namespace GARRINIX.Devices.Hemisphere
{
    public class HemisphereSubscriptionCommand : HemisphereAsciiCommand
    {
        public const string ID = "JK";

        public HemisphereSubscriptionCommand()
            : base(ID, "$JK\r\n")
        {
            this.Timeout = TimeSpan.FromSeconds(3);
        }

        public string DateCode { get; private set; }

        public string DowngradeCode { get; private set; }

        public string SubscriptionCode { get; private set; }

        /// <summary>
        /// Returns the current subscription for the hemisphere receiver.
        /// </summary>
        /// <returns></returns>
        public SubscriptionFeatures GetFeatureSubscriptions()
        {
            // Needs at least 8 characters. The last two are parsed as an integer and cast to the
            // flags enum: "xxxxxx13" gives (SubscriptionFeatures)13, and non-digits give None.
            if (DateCode == null || DateCode.Length < 8)
            {
                return SubscriptionFeatures.None;
            }

            var digits = DateCode.Substring(DateCode.Length - 2, 2);
            if (Int32.TryParse(digits, out var subscription))
            {
                return (SubscriptionFeatures)subscription;
            }

            return SubscriptionFeatures.None;
        }

        public ReceiverUpdateRates GetMaxUpdateRate()
        {
            // With no downgrade code, a missing date code gives One. Otherwise the rate is Twenty
            // if the TwentyHertz flag is set and Ten if it is not.
            if (String.IsNullOrEmpty(DowngradeCode))
            {
                if (String.IsNullOrEmpty(DateCode))
                {
                    return ReceiverUpdateRates.One;
                }

                var features = GetFeatureSubscriptions();
                return features.HasFlag(SubscriptionFeatures.TwentyHertz) ? ReceiverUpdateRates.Twenty : ReceiverUpdateRates.Ten;
            }

            // A numeric downgrade code is bucketed: 10 or more gives Ten, 5 to 9 gives Five, 2 to
            // 4 gives Two, and anything lower gives One. For example, "7" gives Five. A
            // non-numeric code also gives One.
            if (Int32.TryParse(DowngradeCode, out var downgradeRate))
            {
                if (downgradeRate >= 10)
                {
                    return ReceiverUpdateRates.Ten;
                }

                if (downgradeRate >= 5)
                {
                    return ReceiverUpdateRates.Five;
                }

                if (downgradeRate >= 2)
                {
                    return ReceiverUpdateRates.Two;
                }

                return ReceiverUpdateRates.One;
            }

            return ReceiverUpdateRates.One;
        }

        protected override bool OnFieldParsed(string fieldData, int fieldIndex, ILogger logger)
        {
            switch (fieldIndex)
            {
                // Fields beyond index 2 are rejected by returning false.
                case 0:
                    DateCode = fieldData;
                    return true;

                case 1:
                    SubscriptionCode = fieldData;
                    return true;

                case 2:
                    DowngradeCode = fieldData;
                    return true;

                default:
                    return false;
            }
        }
    }
}
