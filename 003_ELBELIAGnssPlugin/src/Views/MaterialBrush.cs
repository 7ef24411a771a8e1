/*
 * Hands out frozen SolidColorBrush instances for fixed palette colours or for hex strings. Hex
 * strings are parsed once into Colors kept in HexColors, and every Color, parsed or given, becomes
 * a brush through ColorBrushes, whose factory lambda builds and freezes it.
 */
using System;
using System.Collections.Concurrent;
using System.Windows.Media;
using DorneBex.Core.Caching;

namespace ELBELIA.Gnss.Plugin.Views
{
    public static class MaterialBrush
    {
        /// <summary>
        /// Keyed by the string after a '#' has been added. Keys are case-sensitive, so "#ff0000"
        /// and "#FF0000" are stored as two entries for the same Color.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Color> HexColors = new ConcurrentDictionary<string, Color>();
        private static readonly ConcurrentLruCache<Color, SolidColorBrush> ColorBrushes = new ConcurrentLruCache<Color, SolidColorBrush>(c =>
        {
            // Freezing makes the brush immutable, so one instance can be shared and used from any
            // thread.
            var brush = new SolidColorBrush(c);
            brush.Freeze();
            return brush;
        }, 50);

        /// <summary>
        /// Each palette property calls Get(Color) on every access, so it draws on the same cache as
        /// any other request.
        /// </summary>
        public static SolidColorBrush Amber => Get(Color.FromRgb(255, 193, 7));
        public static SolidColorBrush Blue => Get(Color.FromRgb(33, 150, 243));
        public static SolidColorBrush BrightGreen => Get(Color.FromRgb(0, 200, 83));
        public static SolidColorBrush BrightPurple => Get(Color.FromRgb(124, 77, 255));
        public static SolidColorBrush DarkRed => Get(Color.FromRgb(183, 28, 28));
        public static SolidColorBrush DeepPurple => Get(Color.FromRgb(103, 58, 183));
        public static SolidColorBrush Green => Get(Color.FromRgb(76, 175, 80));
        public static SolidColorBrush LightBlue => Get(Color.FromRgb(3, 169, 244));
        public static SolidColorBrush LightGreen => Get(Color.FromRgb(139, 195, 74));
        public static SolidColorBrush LightGreenYellow => Get(Color.FromRgb(204, 255, 144));
        public static SolidColorBrush LightPurple => Get(Color.FromRgb(179, 136, 255));
        public static SolidColorBrush Orange => Get(Color.FromRgb(255, 152, 0));
        public static SolidColorBrush Purple => Get(Color.FromRgb(156, 39, 176));
        public static SolidColorBrush Red => Get(Color.FromRgb(244, 67, 54));
        public static SolidColorBrush Teal => Get(Color.FromRgb(38, 166, 154));
        public static SolidColorBrush TranslucentWhite => Get(Color.FromArgb(168, 255, 255, 255));

        public static SolidColorBrush Get(string hexColor)
        {
            if (hexColor == null)
            {
                return null;
            }

            // Bare digits are accepted: "FF5722" becomes "#FF5722" before lookup and parsing.
            if (!hexColor.Contains("#"))
            {
                hexColor = "#" + hexColor;
            }

            if (!HexColors.TryGetValue(hexColor, out var color))
            {
                // A string the converter cannot parse returns null and is not stored, so it is
                // parsed again on every later call.
                try
                {
                    color = (Color)ColorConverter.ConvertFromString(hexColor);
                    HexColors.TryAdd(hexColor, color);
                }
                catch
                {
                    return null;
                }
            }

            return Get(color);
        }

        public static SolidColorBrush Get(Color color)
        {
            return ColorBrushes.Get(color);
        }
    }
}
