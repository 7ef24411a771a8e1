/*
 * Shared literals: a CR-LF terminator and a fixed reply text ending in CR-LF.
 */
namespace GARRINIX
{
    public static class StringConstants
    {
        public const string CrLf = "\r\n";
        public const string HemisphereFixedResponse = "$>\r\n";
    }
}
