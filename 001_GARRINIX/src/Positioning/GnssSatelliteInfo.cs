namespace GARRINIX.Positioning {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using GARRINIX.Nmea;

    /// <summary>
    /// This class contains information about the different satellites and their different values.
    /// </summary>
    public sealed class GnssSatelliteInfo {
        private readonly List<Satellite> _satellites;

        /// <summary>
        /// Initializes a new instance of the <see cref="GnssSatelliteInfo" /> class.
        /// </summary>
        /// <param name="satellites">The satellites.</param>
        public GnssSatelliteInfo(IEnumerable<Satellite> satellites) {
            // The sequence is copied, so later changes to the source do not affect this list.
            this._satellites = new List<Satellite>(satellites);
        }

        internal GnssSatelliteInfo(IEnumerable<NmeaStringGsa> gsaStrings, IEnumerable<NmeaStringGsv> gsvStrings) {
            this._satellites = new List<Satellite>();
            foreach (var gsv in gsvStrings) {
                // GSV data may span several sentences. The largest reported in-view count is kept.
                if (gsv.NumberOfSatellitesInView != null && (this.NumberOfSatellitesInView == null || gsv.NumberOfSatellitesInView > this.NumberOfSatellitesInView)) {
                    this.NumberOfSatellitesInView = gsv.NumberOfSatellitesInView;
                }

                foreach (var sat in gsv.SatellitesInView) {
                    // Contains compares by Id only, so a repeated satellite keeps the values from
                    // its first occurrence.
                    if (!this._satellites.Contains(sat)) {
                        this._satellites.Add(sat);
                    }
                }
            }

            var foundSatsInUse = false;
            foreach (var gsa in gsaStrings) {
                foundSatsInUse = true;
                foreach (var id in gsa.SatellitesInUse) {
                    // Sets the flag on the shared Satellite instance held in the list.
                    var sat = this._satellites.FirstOrDefault(s => s.Id == id);
                    if (sat != null) {
                        sat.UsedInFix = true;
                    } else {
                        // We found a satellite that is in use but not in view!
                        // This was discovered in a Holux-M241. Just adding in such a satellite does not
                        // appear to break any of the internal logic.
                        this._satellites.Add(new Satellite(id, -1, -1, -1) { UsedInFix = true });
                    }
                }
            }

            // Without any GSA data, UsedInFix stays null on every satellite, meaning unknown.
            if (foundSatsInUse) {
                // Some GPS devices only produce GSA messages when they have a valid fix.
                // If there is a fix, but not all the satellites are in a view, mark them all as
                // not used in fix.
                foreach (var sat in this._satellites) {
                    if (!sat.UsedInFix.HasValue) {
                        sat.UsedInFix = false;
                    }
                }
            }
        }

        /// <summary>
        /// The number of satellites in view of the device.
        /// </summary>
        public int? NumberOfSatellitesInView { get; }

        /// <summary>
        /// Gets the list of satellites detected by the device.
        /// </summary>
        /// <value>The satellites.</value>
        public IList<Satellite> Satellites {
            get { return this._satellites; }
        }

        /// <summary>
        /// Gets the list of satellites being used for the last fix.
        /// </summary>
        /// <value>The satellites in fix.</value>
        public IList<Satellite> SatellitesInFix {
            // A null UsedInFix counts as not in the fix.
            get { return this._satellites.Where(s => s.UsedInFix.HasValue && s.UsedInFix.Value).ToList(); }
        }

        /// <summary>
        /// Returns a <see cref="string" /> that represents the current <see cref="object" />.
        /// </summary>
        /// <returns>A <see cref="string" /> that represents the current <see cref="object" />.</returns>
        public override string ToString() {
            var sb = new StringBuilder();
            // This counts the list, which may include in-use satellites added without GSV data. It
            // can therefore differ from NumberOfSatellitesInView.
            sb.Append("Satellites In View: " + this.Satellites.Count).Append("\r\n");
            sb.Append("Satellites In Use: " + this.SatellitesInFix.Count).Append("\r\n");
            sb.Append("Channel Indexes:").Append("\r\n");

            sb.Append("\r\n");
            sb.Append("Satellites:").Append("\r\n");
            foreach (var sat in this.Satellites) {
                if (sat != null) {
                    sb.Append(sat).Append("\r\n");
                }
            }

            return sb.ToString();
        }
    }
}
