// Stands in for the host window's title bar (ELBELIA.Alta): the texts plugins add to it (a device's grain gauge
// type ...), in the order they were added.
namespace ELBELIA.Alta
{
    public static class TitleBar
    {
        private static readonly List<string> Parts = new();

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
