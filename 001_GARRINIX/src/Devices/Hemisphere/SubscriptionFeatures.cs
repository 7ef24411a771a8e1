/*
 * Flag set of subscription features. Each member is a distinct bit, so several combine, and None
 * is zero.
 */
using System;

namespace GARRINIX.Devices.Hemisphere
{
    [Flags]
    public enum SubscriptionFeatures
    {
        None = 0,
        TwentyHertz = 1,
        EDif = 2,
        RtkRoverBaseRawOut = 4,
        RtkBaseRawOut = 8,
        RawOut = 16,
        L2 = 32,
        Glonass = 64,
    }
}
