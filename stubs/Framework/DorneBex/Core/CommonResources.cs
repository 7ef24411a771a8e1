// Stand-in for the maker's core resources (DorneBex.Core.Properties.CommonResources): the texts its users show.
namespace DorneBex.Core.Properties
{
    public static class CommonResources
    {
        /// <summary>Looks up a localized string similar to minutes.</summary>
        public static string ToLongString_Minutes => "minutes";

        /// <summary>Looks up a localized string similar to seconds.</summary>
        public static string ToLongString_Seconds => "seconds";
    }
}
