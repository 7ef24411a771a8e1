/*
 * Maps each named SBAS system to its satellite PRN codes, stored as strings. The shared table of
 * clusters is built on first access to SbasClusters and then reused. PrnCodes exposes a cluster's
 * codes as a read-only view.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace GARRINIX.Devices.Hemisphere
{
    public class SbasCluster
    {
        /// <summary>
        /// This stays null until SbasClusters is first read.
        /// </summary>
        private static List<SbasCluster> _sbasClusters;

        private readonly List<string> _prnList;

        public SbasCluster(SBAS sbasCode, params string[] prnCodes)
        {
            SbasCode = sbasCode;
            _prnList = new List<string>(prnCodes);
        }

        public ReadOnlyCollection<string> PrnCodes
        {
            // A new read-only wrapper is created on each call. It wraps the internal list without
            // copying it.
            get { return new ReadOnlyCollection<string>(_prnList); }
        }

        public static ICollection<SbasCluster> SbasClusters
        {
            // Callers receive the shared list itself, typed as ICollection, rather than a copy.
            get { return _sbasClusters ?? (_sbasClusters = GetSbasClusters()); }
        }

        public SBAS SbasCode { get; }

        private static List<SbasCluster> GetSbasClusters()
        {
            // Auto and None have no entry in this table.
            return new List<SbasCluster>
            {
                new SbasCluster(SBAS.EGNOS, "120", "124", "126"),
                new SbasCluster(SBAS.GAGAN, "127"),
                new SbasCluster(SBAS.MSAS, "129", "137"),
                new SbasCluster(SBAS.SDCM, "125", "141", "140"),
                new SbasCluster(SBAS.WAAS, "133", "135", "138"),
            };
        }
    }
}
