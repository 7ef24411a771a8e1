/*
 * Fix mode values 0 to 3, with Unknown at zero and Auto2D3D at three.
 */
namespace GARRINIX.Devices.Ublox
{
    public enum PositionFixingMode
    {
        Unknown = 0,
        TwoDimOnly = 1,
        ThreeDimOnly = 2,
        Auto2D3D = 3
    }
}
