/*
 * Pick-list parameter over the SBAS enum. Each value's description comes from a resource string,
 * and its display text is the enum member name, for example "WAAS". Any value without a case in
 * GetDescription throws ArgumentOutOfRangeException, so a new enum member needs a case there. The
 * constructor without a selected item is the one SbasConfiguration uses.
 */
using GARRINIX.Devices.Configurations;
using GARRINIX.Properties;
using System;

namespace GARRINIX.Devices.Hemisphere
{
    internal class SbasParameter : EnumPickListConfigurationParameter<SBAS>
    {
        public SbasParameter(ReceiverConfiguration parent, SBAS selectedItem)
            : base(parent, selectedItem)
        {
        }

        public SbasParameter(ReceiverConfiguration parent)
            : base(parent)
        {
        }

        /// <summary>
        /// Cases cover Auto, EGNOS, GAGAN, MSAS, SDCM, WAAS and None.
        /// </summary>
        protected override string GetDescription(SBAS value)
        {
            switch (value)
            {
                case SBAS.Auto:
                    return Resources.AutoSBASDescription;
                case SBAS.EGNOS:
                    return Resources.EgnosDescription;
                case SBAS.GAGAN:
                    return Resources.GaganDescription;
                case SBAS.MSAS:
                    return Resources.MsasDescription;
                case SBAS.SDCM:
                    return Resources.SdcmDescription;
                case SBAS.WAAS:
                    return Resources.WAASDescription;
                case SBAS.None:
                    return Resources.SbasNoneDescription;
                default:
                    throw new ArgumentOutOfRangeException(nameof(value), value, null);
            }
        }

        /// <summary>
        /// Unlike GetDescription, this never throws, because any enum value has a name string.
        /// </summary>
        protected override string GetDisplayValue(SBAS type)
        {
            return type.ToString();
        }
    }
}
