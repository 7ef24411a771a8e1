using System;
using GARRINIX.Devices.Configurations;

namespace GARRINIX.Devices.Ublox
{
    /// <summary>
    /// Pick list of the receiver's dynamic platform models; a value with no display name throws.
    /// </summary>
    public class UbloxPlatformPickList : EnumPickListConfigurationParameter<UbloxPlatform>
    {
        public UbloxPlatformPickList(ReceiverConfiguration parent) : base(parent)
        {
        }

        /// <summary>
        /// A value added to UbloxPlatform needs a case here, since the default throws.
        /// </summary>
        protected override string GetDisplayValue(UbloxPlatform type)
        {
            switch (type)
            {
                case UbloxPlatform.Portable:
                    return "Portable";
                case UbloxPlatform.Stationary:
                    return "Stationary";
                case UbloxPlatform.Pedestrian:
                    return "Pedestrian";
                case UbloxPlatform.Automotive:
                    return "Automotive";
                case UbloxPlatform.Sea:
                    return "Sea";
                case UbloxPlatform.Airborne1G:
                    // The airborne models are named by their acceleration limit: below 1g, 2g or
                    // 4g.
                    return "Airborne <1g";
                case UbloxPlatform.Airborne2G:
                    return "Airborne <2g";
                case UbloxPlatform.Airborne4G:
                    return "Airborne <4g";
                default:
                    throw new ArgumentOutOfRangeException("type", type, null);
            }
        }
    }
}
