/*
 * Returns the map storage that the injected map project manager currently caches.
 */
#nullable enable

using ELBELIA.Alta.Gnss;
using ELBELIA.Alta.Storage;

namespace ELBELIA.Cone.Maps
{
    public class ConeMapProvider : IConeMapProvider
    {
        private readonly IMapProjectManager _mapProjectManager;

        public ConeMapProvider(IMapProjectManager mapProjectManager)
        {
            _mapProjectManager = mapProjectManager;
        }

        /// <summary>
        /// Read anew on every access, so it returns whatever storage is cached then, possibly null.
        /// </summary>
        public IGeoMapStorage? MapStorage => _mapProjectManager.MapAccess.CachedStorage;
    }
}
