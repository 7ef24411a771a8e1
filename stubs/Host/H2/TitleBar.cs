// Stands in for the host window's title bar (ELBELIA.Alta): the application name followed by the texts plugins add
// (a device's grain gauge type ...), joined in the order they were added.
namespace ELBELIA.Alta
{
    public static class TitleBar
    {
        private static readonly List<string> Parts = new();

        public static string ApplicationName { get; set; } = "Field Data Collection";

        public static string Text
        {
            get
            {
                lock (Parts)
                {
                    return string.Join(" - ", new[] { ApplicationName }.Concat(Parts));
                }
            }
        }

        public static IReadOnlyList<string> AddedTexts
        {
            get
            {
                lock (Parts)
                {
                    return Parts.ToList();
                }
            }
        }

        public static void Append(string text)
        {
            lock (Parts)
            {
                Parts.Add(text);
            }
        }

        public static void Remove(string text)
        {
            lock (Parts)
            {
                Parts.Remove(text);
            }
        }
    }
}
