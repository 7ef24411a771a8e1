/*
 * Edits the navigation engine's static-hold threshold and distance. Refresh reads the engine
 * settings, converts the threshold from cm/s to km/h and loads both parameters. Save converts the
 * entered threshold back to cm/s according to the parameter's current unit system. It then sends
 * an engine settings command with its first three fields null.
 */
using System;
using SELVEREN.Common.Core.Units;
using SELVEREN.Common.Units;
using GARRINIX.Devices.Commands;
using GARRINIX.Devices.Configurations;
using GARRINIX.Properties;

namespace GARRINIX.Devices.Ublox
{
    public class StaticHoldThresholdConfiguration : ReceiverConfiguration
    {
        public NumericConfigurationParameter StaticHoldDistanceParameter { get; }
        public StringConfigurationParameter StaticHoldThresholdParameter { get; }

        public StaticHoldThresholdConfiguration() : base(UbloxConfigurationKeys.StaticHoldThreshold)
        {
            DisplayName = Resources.StaticHold;
            StaticHoldThresholdParameter = new StringConfigurationParameter(this, Resources.StaticHoldThreshold,
                ValidateStaticHoldThreshold, Unit.MilesPerHour, Unit.KilometersPerHour, Resources.NumberFormatOptional1Decimal)
            {
                Description = Resources.StaticHoldThresholdDescription
            };

            // MinValue and MaxValue limit the distance to 1 through 200.
            StaticHoldDistanceParameter = new NumericConfigurationParameter(this, 0, Resources.StaticHoldDistance, null)
            {
                Description = Resources.StaticHoldDistanceDescription,
                ImperialUnits = Unit.Yard,
                MetricUnits = Unit.Meter,
                MinValue = 1,
                MaxValue = 200
            };

            Parameters.Add(StaticHoldThresholdParameter);
            Parameters.Add(StaticHoldDistanceParameter);
        }

        public override void Refresh(IGnssReceiver receiver)
        {
            var ublox = (UbloxReceiver) receiver;

            var engine = ublox.RetrieveEngineSettings();
            if (engine.StaticHoldThreshold == null || engine.StaticHoldDistance == null)
                throw new ReceiverCommandFailedException(string.Format(Resources.FailedToRefreshFormat, DisplayName));

            // Multiplying by 0.036 turns cm/s into km/h, so 100 cm/s becomes 3.6 km/h; the value
            // is always handed to the parameter in km/h.
            var staticHoldThreshold = (int) engine.StaticHoldThreshold.Value;
            var staticHoldThresholdUnitValue = staticHoldThreshold * 0.036;

            StaticHoldThresholdParameter.SetValue(new UnitValue(staticHoldThresholdUnitValue, Unit.KilometersPerHour));
            StaticHoldDistanceParameter.Value = engine.StaticHoldDistance.Value;
        }

        public override void Save(IGnssReceiver receiver)
        {
            var thresholdParameterValue = Convert.ToDouble(StaticHoldThresholdParameter.Value);
            var staticHoldDistanceParameterValue = Convert.ToDouble(StaticHoldDistanceParameter.Value);

            byte threshold;
            ushort distance;
            // Convert.ToByte rounds to the nearest integer and throws OverflowException above 255,
            // which the validator's limits keep out: 5.7 mph × 44.704 ≈ 254.8 rounds to 255, and
            // 9.18 km/h × 27.78 ≈ 255. The distance is passed through unchanged in either unit
            // system.
            if (StaticHoldThresholdParameter.Units == UnitSystem.Imperial)
            {
                //mph to cm/s
                threshold = Convert.ToByte(thresholdParameterValue*44.704);
                distance = Convert.ToUInt16(staticHoldDistanceParameterValue);
            }
            else
            {
                //km/h to cm/s
                threshold = Convert.ToByte(thresholdParameterValue*27.77777777777778);
                distance = Convert.ToUInt16(staticHoldDistanceParameterValue);
            }

            receiver.Logger.InfoFormatted("Updating static hold threshold: {0} cm/s distance: {1} m", threshold,
                distance);

            var command = new NavigationEngineSettingsCommand(null, null, null, threshold, distance);

            receiver.SendCommand(command, true);
        }

        /// <summary>
        /// Rejects null, empty or whitespace text, then checks that the text parses, so the later
        /// double.Parse in the validator cannot fail.
        /// </summary>
        private bool IsValidDouble(string arg)
        {
            if (string.IsNullOrWhiteSpace(arg))
                return false;

            return double.TryParse(arg, out _);
        }

        /// <summary>
        /// Accepts only numbers from 0 up to the limit for the given unit system, both ends
        /// included; both limits are about 2.55 m/s, which keeps the converted cm/s value within a
        /// byte.
        /// </summary>
        private bool ValidateStaticHoldThreshold(string displayValue, UnitSystem unitSystem)
        {
            if (!IsValidDouble(displayValue))
                return false;

            var userValue = double.Parse(displayValue);

            switch (unitSystem)
            {
                case UnitSystem.Imperial: //5.7mph or 2.55 m/s
                    return userValue <= 5.7 && userValue >= 0;
                case UnitSystem.Metric: //9.18 kmh or 2.55m/s
                    return userValue <= 9.18 && userValue >= 0;
                default:
                    throw new ArgumentOutOfRangeException(nameof(unitSystem), unitSystem, null);
            }
        }
    }
}
