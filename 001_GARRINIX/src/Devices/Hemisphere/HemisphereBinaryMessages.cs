/*
 * Binary message identifiers. Each BinN member has the value N, and Handler is zero.
 */
namespace GARRINIX.Devices.Hemisphere
{
    public enum HemisphereBinaryMessages
    {
        Handler = 0,
        Bin1 = 1,
        Bin65 = 65,
        Bin66 = 66,
        Bin76 = 76,
        Bin95 = 95,
        Bin96 = 96,
    }
}
