// Stands in for a Hemisphere GNSS receiver on a serial port: an IGnssDataProvider that reads the "$J..." commands
// written to it and answers them the way the receiver does, from the settings the commands have made so far.
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using GARRINIX.Devices;

namespace Receivers
{
    /// <summary>
    /// Commands are read line by line on a thread of their own and answered in order, as the receiver would over its
    /// port, so replies arrive after the write returns. What the commands set (outputs per port, modes, mask, SBAS
    /// PRNs, baud rates, binary messages, NMEA precision, signals) is kept and reported back by $JSHOW and the
    /// queries; $JRESET brings back the settings the provider was made with.
    /// </summary>
    public class HemisphereDataProvider : IGnssDataProvider
    {
        private const string SaveReply = "$> Saving Configuration. Please Wait...\r\n";
        private const string SaveCompleteReply = "$> Save Complete\r\n";

        private static readonly string[] Ports = { "PORTA", "PORTB", "PORTU" };

        private readonly object _gate = new object();
        private readonly string _thisPort;
        private readonly HemisphereSettings _factory;
        private HemisphereSettings _settings;
        private BlockingCollection<string> _input;

        /// <param name="engine">First field of the $JT reply (the GPS engine, e.g. "DF4r").</param>
        /// <param name="mode">Second field of the $JT reply.</param>
        /// <param name="dateCode">$JK date code; its last two digits are the subscribed feature bits.</param>
        /// <param name="subscriptionCode">$JK subscription code.</param>
        /// <param name="downgradeCode">$JK downgrade code (a maximum rate in Hz), or null for none.</param>
        /// <param name="thisPort">The receiver port this provider is wired to.</param>
        public HemisphereDataProvider(string engine, string mode, string dateCode, string subscriptionCode,
            string downgradeCode = null, string thisPort = "PORTA")
        {
            _thisPort = thisPort;
            _factory = new HemisphereSettings
            {
                Engine = engine,
                Mode = mode,
                DateCode = dateCode,
                SubscriptionCode = subscriptionCode,
                DowngradeCode = downgradeCode
            };
            foreach (var port in Ports)
            {
                _factory.Outputs[port] = new List<Output>();
                if (port != "PORTU") _factory.Baud[port] = 19200;
            }

            _settings = _factory.Copy();
        }

        public bool IsEnabled { get; private set; }

        public event EventHandler<GnssDataReceivedEventArgs> DataReceived;

        public event EventHandler<GnssDeviceErrorEventArgs> Error;

        public event EventHandler<bool> IsEnabledChanged;

        public event EventHandler PulseReceived;

        /// <summary>
        /// Sets what the receiver does before any command: a sentence output (rate 0 removes it) on a port.
        /// </summary>
        public HemisphereDataProvider WithOutput(string message, double rate, string port = null)
        {
            SetOutput(_factory, port ?? _thisPort, message, rate, false);
            _settings = _factory.Copy();
            return this;
        }

        /// <summary>
        /// Sets the receiver's modes, mask angle and SBAS PRNs before any command.
        /// </summary>
        public HemisphereDataProvider WithModes(int mask, string waasPrns, params string[] modes)
        {
            _factory.Mask = mask;
            _factory.WaasPrns = waasPrns.Split(',').ToList();
            _factory.Modes.Clear();
            _factory.Modes.AddRange(modes);
            _settings = _factory.Copy();
            return this;
        }

        public void Enable()
        {
            lock (_gate)
            {
                if (IsEnabled) return;
                var input = new BlockingCollection<string>();
                _input = input;
                new Thread(() => Run(input)) { IsBackground = true, Name = "Hemisphere receiver stand-in" }.Start();
                IsEnabled = true;
            }

            IsEnabledChanged?.Invoke(this, true);
        }

        public void Disable()
        {
            lock (_gate)
            {
                if (!IsEnabled) return;
                IsEnabled = false;
                _input.CompleteAdding();
            }

            IsEnabledChanged?.Invoke(this, false);
        }

        public void SendCommand(string text)
        {
            lock (_gate)
            {
                // A closed port takes nothing in.
                if (IsEnabled) _input.Add(text);
            }
        }

        /// <summary>
        /// Bytes (RTCM corrections, binary commands) go in with the text; only "$J" lines among them are answered.
        /// </summary>
        public void SendCommand(byte[] data)
        {
            SendCommand(Encoding.Latin1.GetString(data));
        }

        private void Run(BlockingCollection<string> input)
        {
            var pending = new StringBuilder();
            foreach (var chunk in input.GetConsumingEnumerable())
            {
                pending.Append(chunk);
                var text = pending.ToString();
                var end = text.LastIndexOf('\n');
                if (end < 0) continue;
                pending.Remove(0, end + 1);

                foreach (var rawLine in text.Substring(0, end).Split('\n'))
                {
                    var start = rawLine.IndexOf("$J", StringComparison.Ordinal);
                    if (start < 0) continue;
                    foreach (var reply in Answer(rawLine.Substring(start).TrimEnd('\r', ' ')))
                    {
                        if (!IsEnabled) return;
                        DataReceived?.Invoke(this, new GnssDataReceivedEventArgs(reply));
                    }
                }
            }
        }

        /// <summary>
        /// The replies to one command line ("$JASC,GPGGA,1" ...): "$&gt;" for a setting taken, "$&gt;NAME,fields"
        /// for a query, the two-part save text for $JSAVE and $JRESET.
        /// </summary>
        private IEnumerable<string> Answer(string line)
        {
            var fields = line.Substring(1).Split(',');
            var name = fields[0].ToUpperInvariant();
            var args = fields.Skip(1).ToArray();
            var s = _settings;

            switch (name)
            {
                case "JT":
                    return Reply("JT", s.Engine, s.Mode);

                case "JK":
                    return s.DowngradeCode == null
                        ? Reply("JK", s.DateCode, s.SubscriptionCode)
                        : Reply("JK", s.DateCode, s.SubscriptionCode, s.DowngradeCode);

                case "JSHOW":
                    return new[] { Show(s) };

                case "JASC" when args.Length >= 2 && TryRate(args[1], out var rate):
                    SetOutput(s, PortOf(args, 2), args[0].ToUpperInvariant(), rate, false);
                    return Prompt();

                case "JBIN" when args.Length >= 2 && int.TryParse(args[0], out _) && TryRate(args[1], out var rate):
                    SetOutput(s, PortOf(args, 2), args[0], rate, true);
                    return Prompt();

                case "JMODE" when args.Length == 2 && (args[1] == "YES" || args[1] == "NO"):
                    var mode = args[0].ToUpperInvariant();
                    s.Modes.Remove(mode);
                    if (args[1] == "YES") s.Modes.Add(mode);
                    return Prompt();

                case "JMASK" when args.Length == 1 && int.TryParse(args[0], out var mask) && mask >= 0 && mask <= 60:
                    s.Mask = mask;
                    return Prompt();

                case "JWAASPRN" when args.Length == 0:
                    return Reply("JWAASPRN", s.WaasPrns.ToArray());

                case "JWAASPRN":
                    s.WaasPrns = args.Select(a => a.ToUpperInvariant()).ToList();
                    return Prompt();

                case "JBAUD" when args.Length >= 1 && int.TryParse(args[0], out var baud):
                    s.Baud[PortOf(args, 1)] = baud;
                    return new[] { line.Replace("$", "$>") + "\r\n" };

                case "JNMEA" when args.Length == 1 && args[0] == "PRECISION":
                    return Reply("JNMEA", "PRECISION", s.Precision.ToString(CultureInfo.InvariantCulture));

                case "JNMEA" when args.Length == 2 && args[0] == "PRECISION" && int.TryParse(args[1], out var decimals):
                    s.Precision = decimals;
                    return Prompt();

                case "JNMEA" when args.Length == 2 && args[0] == "GGAALLGNSS" && (args[1] == "YES" || args[1] == "NO"):
                    s.GgaAllGnss = args[1] == "YES";
                    return Prompt();

                case "JSIGNAL" when args.Length > 1 && args[0] == "INCLUDE":
                    s.Signals = args.Skip(1).ToList();
                    return Prompt();

                case "JSAVE":
                    return new[] { SaveReply, SaveCompleteReply };

                case "JRESET":
                    _settings = _factory.Copy();
                    return new[] { SaveReply, SaveCompleteReply };

                default:
                    // The name before the first comma lets a waiting command see the refusal is for it.
                    return new[] { $"$>UNKNOWN COMMAND {name},{string.Join(",", args)}\r\n" };
            }
        }

        /// <summary>
        /// The $JSHOW listing: baud rates, sentence and binary outputs (this port's without a port field), mask,
        /// this port's name and the enabled modes, one "$&gt;JSHOW,TYPE,fields" line each.
        /// </summary>
        private string Show(HemisphereSettings s)
        {
            var lines = new List<string[]>();
            foreach (var baud in s.Baud.OrderBy(b => b.Key != _thisPort))
                lines.Add(baud.Key == _thisPort
                    ? new[] { "BAUD", baud.Value.ToString(CultureInfo.InvariantCulture) }
                    : new[] { "BAUD", baud.Value.ToString(CultureInfo.InvariantCulture), baud.Key });

            foreach (var port in s.Outputs.OrderBy(p => p.Key != _thisPort))
            foreach (var output in port.Value)
            {
                var rate = output.Rate.ToString("0.0##", CultureInfo.InvariantCulture);
                var type = output.IsBinary ? "BIN" : "ASC";
                lines.Add(port.Key == _thisPort
                    ? new[] { type, output.Message, rate }
                    : new[] { type, output.Message, rate, port.Key });
            }

            lines.Add(new[] { "MASK", s.Mask.ToString(CultureInfo.InvariantCulture) });
            lines.Add(new[] { "THISPORT", _thisPort });
            if (s.Modes.Count > 0) lines.Add(new[] { "MODES" }.Concat(s.Modes).ToArray());

            var show = new StringBuilder();
            foreach (var line in lines) show.Append("$>JSHOW,").Append(string.Join(",", line)).Append("\r\n");
            return show.ToString();
        }

        private string PortOf(string[] args, int index)
        {
            if (args.Length <= index) return _thisPort;
            var port = args[index].ToUpperInvariant();
            if (port == "OTHER") return _thisPort == "PORTA" ? "PORTB" : "PORTA";
            return port;
        }

        private static void SetOutput(HemisphereSettings s, string port, string message, double rate, bool binary)
        {
            if (!s.Outputs.TryGetValue(port, out var outputs)) s.Outputs[port] = outputs = new List<Output>();
            outputs.RemoveAll(o => o.Message == message && o.IsBinary == binary);
            // A zero rate turns the output off, so it no longer shows in $JSHOW.
            if (rate > 0) outputs.Add(new Output(message, rate, binary));
        }

        private static bool TryRate(string text, out double rate)
        {
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out rate) && rate >= 0 && rate <= 20;
        }

        private static IEnumerable<string> Prompt() => new[] { "$>\r\n" };

        private static IEnumerable<string> Reply(string name, params string[] fields) =>
            new[] { "$>" + name + "," + string.Join(",", fields) + "\r\n" };

        private sealed record Output(string Message, double Rate, bool IsBinary);

        /// <summary>
        /// Everything the commands can set.
        /// </summary>
        private sealed class HemisphereSettings
        {
            public string Engine;
            public string Mode;
            public string DateCode;
            public string SubscriptionCode;
            public string DowngradeCode;
            public int Mask = 5;
            public int Precision = 5;
            public bool GgaAllGnss;
            public List<string> Modes = new List<string>();
            public List<string> WaasPrns = new List<string> { "AUTO" };
            public List<string> Signals = new List<string> { "L1CA" };
            public Dictionary<string, int> Baud = new Dictionary<string, int>();
            public Dictionary<string, List<Output>> Outputs = new Dictionary<string, List<Output>>();

            public HemisphereSettings Copy()
            {
                var copy = (HemisphereSettings)MemberwiseClone();
                copy.Modes = new List<string>(Modes);
                copy.WaasPrns = new List<string>(WaasPrns);
                copy.Signals = new List<string>(Signals);
                copy.Baud = new Dictionary<string, int>(Baud);
                copy.Outputs = Outputs.ToDictionary(p => p.Key, p => new List<Output>(p.Value));
                return copy;
            }
        }
    }
}
