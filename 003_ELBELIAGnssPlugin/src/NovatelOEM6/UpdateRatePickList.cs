/*
 * Formats ReceiverUpdateRates values as pick-list text taken from the Resources strings.
 */
using System;
using ELBELIA.Devices.DeviceProperties;
using ELBELIA.Gnss.Plugin.Properties;

namespace ELBELIA.Gnss.Plugin.NovatelOEM6
{
    public class UpdateRatePickList : EnumPickListValueFormatter<ReceiverUpdateRates>
    {
        protected override string GetDisplayValue(ReceiverUpdateRates enumValue)
        {
            // An undefined value, for example (ReceiverUpdateRates)3, matches no arm and throws
            // ArgumentOutOfRangeException.
            return enumValue switch
            {
                ReceiverUpdateRates.One => Resources.UpdateRatePickList_DisplayValues__1_hz,
                ReceiverUpdateRates.Two => Resources._2_hz,
                ReceiverUpdateRates.Five => Resources._5_hz,
                ReceiverUpdateRates.Ten => Resources._10_hz,
                ReceiverUpdateRates.Twenty => Resources._20_hz,
                _ => throw new ArgumentOutOfRangeException()
            };
        }
    }
}
