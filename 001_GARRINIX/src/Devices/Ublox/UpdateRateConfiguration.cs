/*
 * Lets the user view and set a receiver's measurement update rate through one pick list. Refresh
 * sends PollUpdateRate; when the reply reports a measurement period, Refresh converts those
 * milliseconds to a ReceiverUpdateRates member and selects it. Save sends ConfigureRateCommand
 * with the selected rate. The nested parameter limits the choices to a fixed set of rates, which
 * MaximumRate can cap further.
 */
using System;
using System.Linq;
using GARRINIX.Devices.Commands;
using GARRINIX.Devices.Configurations;
using GARRINIX.Properties;

namespace GARRINIX.Devices.Ublox
{
    /// <summary>
    ///     Configuration for a <see cref="IGnssReceiver" /> update rate
    /// </summary>
    internal class UpdateRateConfiguration : ReceiverConfiguration
    {
        public UpdateRateConfiguration()
            : base(UbloxConfigurationKeys.UpdateRate)
        {
            DisplayName = Resources.UpdateRate;
            Description = Resources.UpdateRateDescription;
            Parameters.Add(new ReceiverUpdateRateParameter(this));
        }

        /// <summary>
        ///     Optional filter for the maximum update rate
        /// </summary>
        public ReceiverUpdateRates? MaximumRate { get; set; }

        /// <summary>
        ///     Refreshes the <see cref="ReceiverConfiguration" /> from the <paramref name="receiver" />
        /// </summary>
        public override void Refresh(IGnssReceiver receiver)
        {
            var command = new PollUpdateRate();
            receiver.SendCommand(command);
            // If the reply has no measurement rate, the current selection is left untouched.
            if (command.MeasurementRate.HasValue)
            {
                var rate = ReceiverUpdateRateExtensions.FromMilliseconds(command.MeasurementRate.Value);
                var updateRateParameter = (ReceiverUpdateRateParameter) Parameters.First();
                updateRateParameter.Select(rate);
            }
        }

        /// <summary>
        ///     Saves the <see cref="ReceiverConfiguration" /> to the <paramref name="receiver" />
        /// </summary>
        public override void Save(IGnssReceiver receiver)
        {
            var updateRateParameter = (ReceiverUpdateRateParameter) Parameters.First();
            // With nothing selected, a warning is logged and no command is sent.
            if (updateRateParameter.SelectedItem == null)
            {
                receiver.Logger.Warn("No update rate selected to save");
                return;
            }

            var rate = (ReceiverUpdateRates) updateRateParameter.SelectedItem.Item;
            var command = new ConfigureRateCommand(rate);
            receiver.SendCommand(command);
        }

        internal class ReceiverUpdateRateParameter : EnumPickListConfigurationParameter<ReceiverUpdateRates>
        {
            /// <summary>
            /// Kept so that IsEligible reads the parent's MaximumRate at the time it filters.
            /// </summary>
            private readonly UpdateRateConfiguration _updateRateConfig;

            public ReceiverUpdateRateParameter(UpdateRateConfiguration parent)
                : base(parent)
            {
                _updateRateConfig = parent;
            }

            /// <summary>
            ///     When overridden, describes the <see cref="ReceiverUpdateRates" />
            /// </summary>
            protected override string GetDisplayValue(ReceiverUpdateRates type)
            {
                // Labels also exist for Zero, Four, Twenty and FiveSeconds, though IsEligible
                // never offers them. Any member not listed throws ArgumentOutOfRangeException.
                switch (type)
                {
                    case ReceiverUpdateRates.Zero:
                        return Resources.Off;
                    case ReceiverUpdateRates.One:
                        return Resources.Rate1Hz;
                    case ReceiverUpdateRates.Two:
                        return Resources.Rate2Hz;
                    case ReceiverUpdateRates.Four:
                        return Resources.Rate4Hz;
                    case ReceiverUpdateRates.Five:
                        return Resources.Rate5Hz;
                    case ReceiverUpdateRates.Ten:
                        return Resources.Rate10Hz;
                    case ReceiverUpdateRates.Twenty:
                        return Resources.Rate20Hz;
                    case ReceiverUpdateRates.FiveSeconds:
                        return Resources.Rate5Sec;
                    default:
                        throw new ArgumentOutOfRangeException("type", type, null);
                }
            }

            /// <summary>
            ///     Implemented by derived classes to filter the <paramref name="value" />
            /// </summary>
            protected override bool IsEligible(PickListItem value, ReceiverUpdateRates enumValue)
            {
                // The cap compares underlying enum values. With MaximumRate set, any member whose
                // value is greater is rejected before the fixed list of One, Two, Five and Ten is
                // checked.
                if (_updateRateConfig.MaximumRate.HasValue)
                {
                    if (enumValue > _updateRateConfig.MaximumRate.Value)
                    {
                        return false;
                    }
                }

                return enumValue == ReceiverUpdateRates.One ||
                       enumValue == ReceiverUpdateRates.Two ||
                       enumValue == ReceiverUpdateRates.Five ||
                       enumValue == ReceiverUpdateRates.Ten;
            }
        }
    }
}
