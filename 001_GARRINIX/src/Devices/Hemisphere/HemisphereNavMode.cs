/*
 * Navigation solution modes numbered 0 to 7, matching the NavMode table in Binary1Message.
 */
namespace GARRINIX.Devices.Hemisphere
{
    public enum HemisphereNavMode
    {
        NoFix = 0,
        Fix2DNoDiff = 1,
        Fix3DNoDiff = 2,
        Fix2DDiff = 3,
        Fix3DDiff = 4,
        RtkFloat = 5,
        RtkFixed = 6,
        Manual = 7
    }
}
