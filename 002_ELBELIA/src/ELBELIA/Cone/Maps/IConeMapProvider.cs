/*
 * Exposes one read-only map storage property for implementers to supply.
 */
using ELBELIA.Alta.Gnss;

namespace ELBELIA.Cone.Maps
{
    public interface IConeMapProvider
    {
        IGeoMapStorage MapStorage { get; }
    }
}
