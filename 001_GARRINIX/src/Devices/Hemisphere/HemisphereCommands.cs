using GARRINIX.Devices.Commands;

namespace GARRINIX.Devices.Hemisphere
{
	/// <summary>
	/// Commands supported by Hemisphere receivers.
	/// </summary>
	public static class HemisphereCommands
	{
		/// <summary>
		/// GBS command, which provides GPS Fault Detection (RAIM) data.
		/// </summary>
		public static GbsCommand GbsCommand => new GbsCommand();

		/// <summary>
		/// GGA command, which provides basic time, position, and fix data.
		/// </summary>
		public static GgaCommand GgaCommand => new GgaCommand();

		/// <summary>
		/// GLL command, which provides basic time and position data.
		/// </summary>
		public static GllCommand GllCommand => new GllCommand();

		/// <summary>
		/// GNS command, which provides basic time, position, and fix data.
		/// </summary>
		public static GnsCommand GnsCommand => new GnsCommand();

		/// <summary>
		/// GSA command, which provides the list of satellites and DOPs.
		/// </summary>
		public static GsaCommand GsaCommand => new GsaCommand();

		/// <summary>
		/// GSV command, which provides satellite visibility data.
		/// </summary>
		public static GsvCommand GsvCommand => new GsvCommand();

		/// <summary>
		/// $&gt;JBAUD command, which allows you to configure a UART.
		/// </summary>
		public static JBaudCommand JBaud => new JBaudCommand();

		/// <summary>
		/// $&gt;JK command, which provides proprietary NMEA messages.
		/// </summary>
		public static HemisphereSubscriptionCommand JkCommand => new HemisphereSubscriptionCommand();

		/// <summary>
		/// $&gt;JMASK command, which sets the enabled NMEA messages.
		/// </summary>
		public static JMaskCommand JMask => new JMaskCommand();

		/// <summary>
		/// $&gt;JRESET command, which resets the receiver.
		/// </summary>
		public static JResetCommand JReset => new JResetCommand();

		/// <summary>
		/// $&gt;JSAVE command, which saves settings to flash memory.
		/// </summary>
		public static JSaveCommand JSave => new JSaveCommand();

		/// <summary>
		/// $&gt;JSHOW command, which queries the enabled NMEA messages.
		/// </summary>
		public static JshowCommand Jshow => new JshowCommand();

		/// <summary>
		/// $&gt;JT command, which initiates tunnel mode.  Exiting tunnel mode
		/// requires a power cycle.
		/// </summary>
		public static JtCommand JtCommand => new JtCommand();

		/// <summary>
		/// $&gt;JWAASPRN command, which controls which WAAS satellite to track and is only
		/// applicable to the Crescent R and M Series Receivers.
		/// </summary>
		public static JWaasPrnCommand JWaasPrn => new JWaasPrnCommand();

		/// <summary>
		/// LOGA command, which logs almanac data.
		/// </summary>
		public static LogAlmanacDataCommand LogAlmanacDataCommand => new LogAlmanacDataCommand();

		/// <summary>
		/// $JNMEAP command, which sets the NMEA precision to 8 digits.
		/// </summary>
		public static NmeaPrecisionCommand NmeaPrecision => new NmeaPrecisionCommand(8);

		/// <summary>
		/// $JNMEAP command, which queries the NMEA precision.
		/// </summary>
		public static NmeaPrecisionCommand NmeaPrecisionQuery => new NmeaPrecisionCommand(true);

		/// <summary>
		/// VERSION command, which queries the model, serial number, and other receiver information
		/// from the receiver.
		/// </summary>
		public static ReceiverInfoCommand ReceiverInfo => new ReceiverInfoCommand();

		/// <summary>
		/// RMC command, which provides basic time and position data.
		/// </summary>
		public static RmcCommand RmcCommand => new RmcCommand();

		/// <summary>
		/// VTG command, which provides ground course and speed data.
		/// </summary>
		public static VtgCommand VtgCommand => new VtgCommand();

		/// <summary>
		/// ZDA command.
		/// </summary>
		public static ZdaCommand ZdaCommand => new ZdaCommand();
	}
}
