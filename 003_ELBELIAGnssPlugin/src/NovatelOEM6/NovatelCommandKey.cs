/*
 * Integer keys for receiver commands; RadarConfigCommand passes RadarConfig to its base
 * constructor along with the command text.
 */
namespace ELBELIA.Gnss.Plugin.NovatelOEM6
{
    public static class NovatelCommandKey
    {
        public const int LogGga = 1;

        public const int LogGll = 4;

        public const int LogGsa = 2;

        public const int LogGsv = 3;

        public const int LogVtg = 2;

        public const int RadarConfig = 5;

        public const int SaveConfig = 10;

        public const int UnlogAll = 0;
    }
}
