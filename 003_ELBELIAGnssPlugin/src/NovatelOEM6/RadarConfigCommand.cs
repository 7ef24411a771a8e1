/*
 * Builds the radar configuration command text from a frequency step and an update rate.
 * AtFrequency and AtUpdateRate each store their value, rebuild the text through UpdateCommand and
 * return this, so calls can be chained.
 */
using System;
using DorneBex.Core;

namespace ELBELIA.Gnss.Plugin.NovatelOEM6
{
    public class RadarConfigCommand : NovatelCommand
    {
        /// <summary>
        /// The initial text matches the F16_32KPH and Ten defaults, so the text agrees with the
        /// properties before any At call. Timeout is half a second.
        /// </summary>
        internal RadarConfigCommand() : base(NovatelCommandKey.RadarConfig, "radarconfig enable 16.32 10hz") =>
            (Timeout, FrequencyStep, UpdateRate) = (TimeSpan.FromSeconds(0.5), RadarFrequency.F16_32KPH, ReceiverUpdateRates.Ten);

        public RadarFrequency FrequencyStep { get; private set; }

        public ReceiverUpdateRates UpdateRate { get; private set; }

        /// <summary>
        /// Public and static; any value outside the six enum members throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public static string GetRadarFrequency(RadarFrequency rate)
        {
            return rate switch
            {
                RadarFrequency.F10_06KPH => "10.06",
                RadarFrequency.F16_32KPH => "16.32",
                RadarFrequency.F26_11KPH => "26.11",
                RadarFrequency.F28_12KPH => "28.12",
                RadarFrequency.F34_80KPH => "34.80",
                RadarFrequency.F36_11KPH => "36.11",
                _ => throw new ArgumentOutOfRangeException(nameof(rate), rate, null)
            };
        }

        internal RadarConfigCommand AtFrequency(RadarFrequency rate)
        {
            FrequencyStep = rate;
            UpdateCommand();
            return this;
        }

        internal RadarConfigCommand AtUpdateRate(ReceiverUpdateRates rate)
        {
            UpdateRate = rate;
            UpdateCommand();
            return this;
        }

        private string GetUpdateFrequency(ReceiverUpdateRates updateRate)
        {
            return updateRate switch
            {
                ReceiverUpdateRates.One => "1hz",
                ReceiverUpdateRates.Two => "2hz",
                ReceiverUpdateRates.Five => "5hz",
                ReceiverUpdateRates.Ten => "10hz",
                ReceiverUpdateRates.Twenty => "20hz",
                _ => throw new ArgumentOutOfRangeException(nameof(updateRate), updateRate, null)
            };
        }

        /// <summary>
        /// Example: after the constructor, AtFrequency(F26_11KPH) leaves UpdateRate at Ten and
        /// yields "radarconfig enable 26.11 10hz", passed to the string overload.
        /// </summary>
        private void UpdateCommand()
        {
            UpdateCommand($"radarconfig enable {GetRadarFrequency(FrequencyStep)} {GetUpdateFrequency(UpdateRate)}");
        }
    }
}
