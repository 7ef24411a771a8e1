/*
 * Six radar frequency steps; RadarConfigCommand maps each one to its command text.
 */
namespace ELBELIA.Gnss.Plugin.NovatelOEM6
{
    public enum RadarFrequency
    {
        F10_06KPH,
        F16_32KPH,
        F26_11KPH,
        F28_12KPH,
        F34_80KPH,
        F36_11KPH
    }
}
