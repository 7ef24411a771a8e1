/*
 * Exposes the receiver's SBAS correction mode as a single pick-list parameter. Refresh selects the
 * item whose value equals the receiver's current mode, and Save writes the selected value back to
 * the receiver. Both methods cast to HemisphereReceiver and rely on the constructor having added
 * the SbasParameter as the first parameter.
 */
using System.Linq;
using GARRINIX.Properties;

namespace GARRINIX.Devices.Hemisphere
{
    using GARRINIX.Devices.Configurations;

    internal class SbasConfiguration : ReceiverConfiguration
    {
        public SbasConfiguration()
            : base(HemisphereConfigurations.SBAS)
        {
            DisplayName = Resources.SBASSatelliteAckronym;
            Description = Resources.SBASDescription;

            Parameters.Add(new SbasParameter(this));
        }

        public override void Refresh(IGnssReceiver receiver)
        {
            var hreceiver = (HemisphereReceiver)receiver;

            var sbasMode = hreceiver.SbasCorrectionMode;
            var param = (SbasParameter)Parameters.First();

            // The first matching item wins. If no item matches the mode, the previous selection is
            // left unchanged.
            foreach (var availableItem in param.AvailableItems)
            {
                if ((SBAS)availableItem.Item == sbasMode)
                {
                    param.SelectedItem = availableItem;
                    return;
                }
            }
        }

        public override void Save(IGnssReceiver receiver)
        {
            var hreceiver = (HemisphereReceiver)receiver;
            var param = (SbasParameter)Parameters.First();
            // A selection is required here; with SelectedItem null, reading Item throws.
            hreceiver.SbasCorrectionMode = (SBAS)param.SelectedItem.Item;
        }
    }
}
