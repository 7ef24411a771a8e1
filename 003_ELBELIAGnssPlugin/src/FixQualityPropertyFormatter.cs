using System;
using DorneBex.Gis.Positioning;

namespace ELBELIA.Gnss.Plugin
{
    /// <summary>
    /// Maps each fix quality to its localised display text.
    /// </summary>
    public class FixQualityPropertyFormatter : EnumPickListValueFormatter<FixQuality>
    {
        protected override string GetDisplayValue(FixQuality enumValue)
        {
            return enumValue switch
            {
                // Fix Quality
                FixQuality.Invalid => Properties.Resources.Invalid,

                FixQuality.Gps => Properties.Resources.GPS,

                FixQuality.Dgps => Properties.Resources.DGPS,

                FixQuality.Pps => Properties.Resources.PPS,

                FixQuality.Rtk => Properties.Resources.RTK,

                FixQuality.RtkFloat => Properties.Resources.RTK_Float,

                FixQuality.DeadReckoning => Properties.Resources.Dead_Reckoning,

                FixQuality.Manual => Properties.Resources.Manual,

                FixQuality.Simulation => Properties.Resources.Simulation,

                FixQuality.Wass => Properties.Resources.WAAS,
                _ => throw new ArgumentOutOfRangeException(nameof(enumValue), enumValue, null)
            };
        }
    }
}
