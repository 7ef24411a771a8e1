// Feeds NMEA text (a file, or standard input with "-") through GARRINIX's NMEA processor and prints each position.
using GARRINIX.Devices;
using Microsoft.Extensions.Logging.Abstractions;

var text = args.Length == 0 || args[0] == "-" ? Console.In.ReadToEnd() : File.ReadAllText(args[0]);

var processor = new NmeaGnssDevice(NullLogger.Instance);
var done = new ManualResetEventSlim();
processor.GnssPositionReceived += (_, e) =>
{
    var p = e.Position;
    Console.WriteLine($"{p.TimeStamp:HH:mm:ss.f}  lat {p.Latitude:F7}  lon {p.Longitude:F7}  alt {p.SeaLevelAltitude:F1} m  " +
                      $"{p.FixQuality}/{p.FixType}  sats {p.SatellitesInFix}  speed {p.Speed?.KilometersPerHour:F1} km/h  heading {p.TrueHeading:F1}");
};

processor.Enable();
processor.ProcessRawNmeaData(new GnssDataReceivedEventArgs(System.Text.Encoding.ASCII.GetBytes(text.Replace("\r\n", "\n").Replace("\n", "\r\n"))));
Thread.Sleep(500);
processor.Disable();
