/*
 * Turns each FixQuality value into the localized display text used by an enum pick list.
 */
using System;
using GARRINIX.Positioning;

namespace ELBELIA.Gnss.Plugin
{
    public class FixQualityPropertyFormatter : EnumPickListValueFormatter<FixQuality>
    {
        protected override string GetDisplayValue(FixQuality enumValue)
        {
            // Each of the ten listed members maps to its own resource string. Any other value,
            // such as an undefined integer cast to FixQuality, throws ArgumentOutOfRangeException.
            return enumValue switch
            {
                // Fix Quality
                FixQuality.Invalid => Properties.Resources.Invalid,

                FixQuality.GPS => Properties.Resources.GPS,

                FixQuality.DGPS => Properties.Resources.DGPS,

                FixQuality.PPS => Properties.Resources.PPS,

                FixQuality.RTK => Properties.Resources.RTK,

                FixQuality.RTKFloat => Properties.Resources.RTK_Float,

                FixQuality.DeadReckoning => Properties.Resources.Dead_Reckoning,

                FixQuality.Manual => Properties.Resources.Manual,

                FixQuality.Simulation => Properties.Resources.Simulation,

                FixQuality.WAAS => Properties.Resources.WAAS,
                _ => throw new ArgumentOutOfRangeException(nameof(enumValue), enumValue, null)
            };
        }
    }
}
