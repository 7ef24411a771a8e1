/*
 * Supplies the labels and descriptions, taken from localized resources, for the environment pick
 * list that EnvironmentConfiguration reads and selects. Only OpenSky, Forest, Fast and Custom have
 * text.
 */
using System;
using GARRINIX.Devices.Configurations;

namespace GARRINIX.Devices.Hemisphere
{
    public class EnvironmentPickList : EnumPickListConfigurationParameter<ReceiverEnvironment>
    {
        public EnvironmentPickList(ReceiverConfiguration parent) : base(parent)
        {
        }

        /// <summary>
        /// Any ReceiverEnvironment without a case throws ArgumentOutOfRangeException, so a new enum
        /// member needs a case both here and in GetDisplayValue.
        /// </summary>
        protected override string GetDescription(ReceiverEnvironment value)
        {
            switch (value)
            {
                case ReceiverEnvironment.OpenSky:
                    return Properties.Resources.OpenSkyDescription;
                case ReceiverEnvironment.Forest:
                    return Properties.Resources.ForestEnvironmentDescription;
                case ReceiverEnvironment.Fast:
                    return Properties.Resources.FastDescription;
                case ReceiverEnvironment.Custom:
                    return Properties.Resources.CustomEnvironmentDescription;
                default:
                    throw new ArgumentOutOfRangeException("value", value, null);
            }
        }

        /// <summary>
        /// Returns the short label and covers the same four members as GetDescription.
        /// </summary>
        protected override string GetDisplayValue(ReceiverEnvironment type)
        {
            switch (type)
            {
                case ReceiverEnvironment.OpenSky:
                    return Properties.Resources.OpenSky;
                case ReceiverEnvironment.Forest:
                    return Properties.Resources.Forest;
                case ReceiverEnvironment.Fast:
                    return Properties.Resources.Fast;
                case ReceiverEnvironment.Custom:
                    return Properties.Resources.Custom;
                default:
                    throw new ArgumentOutOfRangeException("type", type, null);
            }
        }
    }
}
