/*
 * Builds an ON/OFF checkbox configuration parameter for one Hemisphere NMEA output sentence. The
 * constructor passes fixed "ON" and "OFF" strings to the checkbox base, keeps the chosen sentence
 * in Message, and picks a display label and a localized resource description for it. A sentence
 * value without a matching case stops construction with an exception.
 */
using GARRINIX.Devices.Configurations;
using GARRINIX.Properties;

namespace GARRINIX.Devices.Hemisphere
{
	/// <summary>
	/// Parses fields for Hemisphere setup
	/// </summary>
	internal class HemisphereNmeaSentenceParameter : CheckboxConfigurationParameter
	{
		/// <summary>
		/// The NMEA output message accessed by this object
		/// </summary>
		public HemisphereNmeaSentences Message { get; }

		/// <summary>
		/// Constructs an object that can parse an NMEA output message present
		/// </summary>
		public HemisphereNmeaSentenceParameter(ReceiverConfiguration parent, HemisphereNmeaSentences value)
			: base(parent, null, false, "ON", "OFF")
		{
			// Message holds the enum value itself, while DisplayName only holds the label text.
			Message = value;
			// Every case sets both DisplayName and Description, so supporting a new sentence value
			// needs its own case here.
			switch (value)
			{
				case HemisphereNmeaSentences.Dtm:
					DisplayName = "DTM";
					Description = Resources.DatumReferenceNmeaMessage;
					break;

				case HemisphereNmeaSentences.Gbs:
					DisplayName = "GBS";
					Description = Resources.GBSNMMEADescription;
					break;

				// For example, Gga yields DisplayName "GGA" and the GGANmeaDescription resource
				// text.
				case HemisphereNmeaSentences.Gga:
					DisplayName = "GGA";
					Description = Resources.GGANmeaDescription;
					break;

				case HemisphereNmeaSentences.Gll:
					DisplayName = "GLL";
					Description = Resources.GllNmeaDescription;
					break;

				case HemisphereNmeaSentences.Gns:
					DisplayName = "GNS";
					Description = Resources.GnsNmeaDescription;
					break;

				case HemisphereNmeaSentences.Grs:
					DisplayName = "GRS";
					Description = Resources.GrsNmeaDescription;
					break;

				case HemisphereNmeaSentences.Gsa:
					DisplayName = "GSA";
					Description = Resources.GSANmeaDescription;
					break;

				case HemisphereNmeaSentences.Gst:
					DisplayName = "GST";
					Description = Resources.GSTNmeaDescription;
					break;

				case HemisphereNmeaSentences.Gsv:
					DisplayName = "GSV";
					Description = Resources.GSVNmeaDescription;
					break;

				case HemisphereNmeaSentences.Rmc:
					DisplayName = "RMC";
					Description = Resources.RMCNmeaDescription;
					break;

				case HemisphereNmeaSentences.Rre:
					DisplayName = "RRE";
					Description = Resources.RRENmeaDescription;
					break;

				case HemisphereNmeaSentences.Vtg:
					DisplayName = "VTG";
					Description = Resources.VTGNmeaDescription;
					break;

				case HemisphereNmeaSentences.Zda:
					DisplayName = "ZDA";
					Description = Resources.ZDANmeaDescription;
					break;
					
				default:
					// This is reached by any value without a case, including integers cast to the
					// enum. The exception names the parameter and carries the rejected value.
					throw new System.ArgumentOutOfRangeException(nameof(value), value, null);
			}
		}
	}
}
