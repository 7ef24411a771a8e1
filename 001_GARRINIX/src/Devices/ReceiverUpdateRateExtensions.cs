using System;

namespace GARRINIX.Devices
{
    /// <summary>
    /// Extensions for the Receiver update rate.
    /// </summary>
    public static class ReceiverUpdateRateExtensions
    {
        #region Public Methods and Operators

        /// <summary>
        /// Converts to Hemisphere specified value as a string
        /// </summary>
        /// <param name="rate">
        /// The rate.
        /// </param>
        /// <returns>
        /// the string value appropriate for the Hemisphere Rate update command
        /// </returns>
        public static string AsHemisphereString(this ReceiverUpdateRates rate)
        {
            switch (rate)
            {
                case ReceiverUpdateRates.Zero:
                    return "0";
                    
                case ReceiverUpdateRates.One:
                    return "1";

                case ReceiverUpdateRates.Two:
                    return "2";

                case ReceiverUpdateRates.Four:
                    return "4";

                case ReceiverUpdateRates.Five:
                    return "5";

                case ReceiverUpdateRates.Ten:
                    return "10";

                case ReceiverUpdateRates.Twenty:
                    return "20";
                    
                case ReceiverUpdateRates.FiveSeconds:
                    // Five seconds per update is 0.2 Hz, sent as ".2".
                    return ".2";
                    
                default:
                    throw new ArgumentOutOfRangeException("rate", rate, null);
            }
        }

        /// <summary>
        /// Gets the rate given a number of milliseconds
        /// </summary>
        /// <param name="totalMilliseconds">
        /// The total Milliseconds.
        /// </param>
        /// <returns>
        /// The UpdateRate
        /// </returns>
        public static ReceiverUpdateRates FromMilliseconds(double totalMilliseconds)
        {
            // Zero or negative, and anything over 10000 ms, map to Zero; 2000 to 10000 ms map to
            // FiveSeconds.
            if (totalMilliseconds <= 0)
            {
                return ReceiverUpdateRates.Zero;
            }

            // The cutoffs sit between the nominal periods, for example 225 to 349 ms is read as
            // Four (250 ms).
            if (totalMilliseconds < 75)
            {
                return ReceiverUpdateRates.Twenty;
            }

            if (totalMilliseconds < 150)
            {
                return ReceiverUpdateRates.Ten;
            }

            if (totalMilliseconds < 225)
            {
                return ReceiverUpdateRates.Five;
            }

            if (totalMilliseconds < 350)
            {
                return ReceiverUpdateRates.Four;
            }

            if (totalMilliseconds < 700)
            {
                return ReceiverUpdateRates.Two;
            }

            if (totalMilliseconds < 2000)
            {
                return ReceiverUpdateRates.One;
            }

            if (totalMilliseconds > 10000)
            {
                return ReceiverUpdateRates.Zero;
            }

            return ReceiverUpdateRates.FiveSeconds;
        }

        /// <summary>
        /// Gets the Hz for this epoch
        /// </summary>
        /// <param name="rate">
        /// The rate.
        /// </param>
        /// <returns>
        /// The Hertz
        /// </returns>
        public static double ToHz(this ReceiverUpdateRates rate)
        {
            switch (rate)
            {
                case ReceiverUpdateRates.Zero:
                    return 0;

                case ReceiverUpdateRates.One:
                    return 1;

                case ReceiverUpdateRates.Two:
                    return 2;

                case ReceiverUpdateRates.Four:
                    return 4;

                case ReceiverUpdateRates.Five:
                    return 5;

                case ReceiverUpdateRates.Ten:
                    return 10;

                case ReceiverUpdateRates.Twenty:
                    return 20;

                case ReceiverUpdateRates.FiveSeconds:
                    return .2;
                    
                default:
                    throw new ArgumentOutOfRangeException("rate", rate, null);
            }
        }

        /// <summary>
        /// Gets the total milliseconds.
        /// </summary>
        /// <param name="rate">
        /// The rate.
        /// </param>
        /// <returns>
        /// The Milliseconds.
        /// </returns>
        public static int ToMilliseconds(this ReceiverUpdateRates rate)
        {
            switch (rate)
            {
                case ReceiverUpdateRates.Zero:
                    return 0;

                case ReceiverUpdateRates.One:
                    return 1000;

                case ReceiverUpdateRates.Two:
                    return 500;

                case ReceiverUpdateRates.Four:
                    return 250;

                case ReceiverUpdateRates.Five:
                    return 200;

                case ReceiverUpdateRates.Ten:
                    return 100;

                case ReceiverUpdateRates.Twenty:
                    return 50;

                case ReceiverUpdateRates.FiveSeconds:
                    return 5000;

                default:
                    throw new ArgumentOutOfRangeException("rate", rate, null);
            }
        }

        /// <summary>
        /// Converts to update rate.
        /// </summary>
        /// <param name="updateRate">
        /// The update Rate.
        /// </param>
        /// <returns>
        /// The Receiver Update Rate
        /// </returns>
        public static ReceiverUpdateRates ToUpdateRate(this double updateRate)
        {
            // Rates between steps round down, for example 7 Hz gives Five; FiveSeconds is never
            // returned, and anything from 0.1 Hz up to below 2 Hz gives One.
            if (updateRate >= 20)
            {
                return ReceiverUpdateRates.Twenty;
            }

            if (updateRate >= 10)
            {
                return ReceiverUpdateRates.Ten;
            }

            if (updateRate >= 5)
            {
                return ReceiverUpdateRates.Five;
            }

            if (updateRate >= 4)
            {
                return ReceiverUpdateRates.Four;
            }

            if (updateRate >= 2)
            {
                return ReceiverUpdateRates.Two;
            }

            if (updateRate >= 0.1)
            {
                return ReceiverUpdateRates.One;
            }

            return ReceiverUpdateRates.Zero;
        }

        #endregion
    }
}
