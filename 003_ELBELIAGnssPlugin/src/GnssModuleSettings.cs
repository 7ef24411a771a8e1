/*
 * Holds the GNSS error-model settings, and XML serialization writes them under a fixed root name
 * and namespace. Defaults supplies starting values. GetSettingsFromModule copies the current
 * values from an IGnssModule.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

using GARRINIX.Positioning;

namespace ELBELIA.Gnss.Plugin
{
	/// <summary>Describes the various settings available from a <see cref="IGnssModule"/> for the GNSS attachment.</summary>
	[ XmlRoot( "GnssModuleSettings",
				Namespace = "urn:velviza:plugin:gnssattachmentsettings",
				IsNullable = false
	)]
	public class GnssModuleSettings
	{
		public static GnssModuleSettings Defaults
		{
			get
			{
				// Each read builds a new instance, so a caller that edits the result does not
				// change later Defaults. The error sigma is 2, and there is one error-source entry
				// each for DGPS, RTKFloat and RTK. The RTK entry does not set SatelliteClockErrors
				// or TroposphericEffects.
				return new()
				{
					ErrorSigma = 2f,
					ErrorSettings = new()
					{
						new( FixQuality.DGPS, new()
						{
							IonosphericEffect = 1,
							EphemerisErrors = 0,
							SatelliteClockErrors = 0,
							MultipathDistortion = 1,
							TroposphericEffects = 0.5,
							ReceiverNoise = 1
						} ),
						new( FixQuality.RTKFloat, new()
						{
							IonosphericEffect = 0.4,
							EphemerisErrors = 0,
							SatelliteClockErrors = 0,
							MultipathDistortion = 1,
							TroposphericEffects = 0.2,
							ReceiverNoise = 1
						} ),
						new( FixQuality.RTK, new()
						{
							IonosphericEffect = 0.2,
							EphemerisErrors = 0,
							MultipathDistortion = 0.1,
							ReceiverNoise = 0.9
						} )
					}
				};
			}
		}

		public bool DisableDataTimeout	{ get; set; }
		public List<ErrorSourceSettings> ErrorSettings	{ get; set; }
		public double ErrorSigma	{ get; set; }

		/// <summary>
		/// Copies the module's current error sources, error sigma and data-timeout flag into a new
		/// settings object.
		/// </summary>
		public static GnssModuleSettings GetSettingsFromModule( IGnssModule gnssModule )
		{
			return new()
			{
				ErrorSettings = gnssModule.ErrorSourceSettings,
				ErrorSigma = gnssModule.ErrorSigma,
				DisableDataTimeout = gnssModule.DisableDataTimeout
			};
		}
	}
}
