// Stands in for the host's trait-name helper (ELBELIA.Alta.Map DeconstructTraitName): a device trait customised for a
// treatment is named "<treatment id> <property name>"; this splits such a name back into the two parts.
namespace ELBELIA.Alta.Map
{
    public static class TraitNameExtensions
    {
        /// <summary>Splits at the last space (property names hold none); a name without one is all base name.</summary>
        public static (string prefix, string baseName) DeconstructTraitName(this string traitName)
        {
            var index = traitName.LastIndexOf(' ');
            return index < 0 ? (string.Empty, traitName) : (traitName[..index], traitName[(index + 1)..]);
        }
    }
}
