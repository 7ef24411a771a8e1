/*
 * Named color strings in #RRGGBB hex form. Because they are const, their values are compiled into
 * each caller, so changing one takes effect in another assembly only after that assembly is
 * rebuilt.
 */
namespace ELBELIA.Gnss.Plugin.ViewModels
{
    public static class ColorCodes
    {
        public const string Amber = "#FFC107";

        public const string Blue = "#0000FF";

        public const string DarkOrange = "#FF9800";

        public const string DarkOrchid = "#9932CC";

        public const string DarkSlateBlue = "#483D8B";

        public const string DarkSlateGray = "#2F4F4F";

        public const string DarkTeal = "#004D40";

        public const string DeepPurple = "#673AB7";

        public const string Green = "#4CAF50";

        public const string LimeGreen = "#32CD32";

        public const string MaterialBlue = "#2196F3";

        public const string MaterialRed = "#F44336";

        public const string Orange = "#FFAC00";

        public const string OrangeRed = "#FF4500";

        public const string Red = "#FF0000";

        public const string Teal = "#009688";

        public const string Yellow = "#FFEB3B";
    }
}
