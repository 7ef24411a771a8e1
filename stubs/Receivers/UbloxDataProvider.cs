// Stands in for a u-blox receiver on a serial port: an IGnssDataProvider that reads the UBX frames written to it,
// keeps the configuration each CFG message sets and builds the poll replies from it. There are no fixed replies.
using System.Collections.Concurrent;
using System.Text;
using GARRINIX.Devices;

namespace Receivers
{
    /// <summary>
    /// Written bytes are read on a thread of their own, and each whole UBX frame (0xB5 0x62, class, id, little-endian
    /// length, payload, Fletcher checksum) is answered in order, as the receiver would over its port, so replies
    /// arrive after the write returns. Bytes outside a frame, and frames with a bad checksum, are passed over.
    /// Answered are the messages GARRINIX sends: the MON-VER poll, and in the CFG class PRT, MSG (NMEA sentences),
    /// RATE, CFG, SBAS, NMEA, NAV5 and GNSS. A CFG message that sets something gets ACK-ACK; a CFG poll gets its
    /// reply built from the present settings, then ACK-ACK; a CFG message the receiver does not know gets ACK-NAK.
    /// CFG-CFG clears (to the settings the provider was made with), saves and loads the settings as its masks say.
    /// </summary>
    public class UbloxDataProvider : IGnssDataProvider
    {
        private const byte Sync1 = 0xB5;
        private const byte Sync2 = 0x62;
        private const byte AckClass = 0x05;
        private const byte CfgClass = 0x06;
        private const byte MonClass = 0x0A;
        private const byte MonVer = 0x04;
        private const byte CfgPrt = 0x00;
        private const byte CfgMsg = 0x01;
        private const byte CfgRate = 0x08;
        private const byte CfgCfg = 0x09;
        private const byte CfgSbas = 0x16;
        private const byte CfgNmea = 0x17;
        private const byte CfgNav5 = 0x24;
        private const byte CfgGnss = 0x3E;
        private const byte NmeaClass = 0xF0;

        /// <summary>The receiver port this provider is wired to: UART 1.</summary>
        private const byte ThisPort = 1;

        private readonly object _gate = new object();
        private readonly byte[] _version;
        private readonly UbloxSettings _factory = new UbloxSettings();
        private UbloxSettings _saved;
        private UbloxSettings _settings;
        private BlockingCollection<byte[]>? _input;

        /// <param name="softwareVersion">MON-VER software version (30 characters at most).</param>
        /// <param name="hardwareVersion">MON-VER hardware version (10 characters at most).</param>
        /// <param name="extensions">MON-VER extension strings ("PROTVER=18.00", "MOD=NEO-M8N-0" ...).</param>
        public UbloxDataProvider(string softwareVersion, string hardwareVersion, params string[] extensions)
        {
            _version = new byte[40 + 30 * extensions.Length];
            Encoding.ASCII.GetBytes(softwareVersion).CopyTo(_version, 0);
            Encoding.ASCII.GetBytes(hardwareVersion).CopyTo(_version, 30);
            for (var i = 0; i < extensions.Length; i++) Encoding.ASCII.GetBytes(extensions[i]).CopyTo(_version, 40 + 30 * i);

            _saved = _factory.Copy();
            _settings = _factory.Copy();
        }

        public bool IsEnabled { get; private set; }

        public event EventHandler<GnssDataReceivedEventArgs>? DataReceived;

        public event EventHandler<GnssDeviceErrorEventArgs>? Error;

        public event EventHandler<bool>? IsEnabledChanged;

        public event EventHandler? PulseReceived;

        /// <summary>
        /// A firmware without this NMEA sentence (id in class 0xF0): CFG-MSG for it is refused.
        /// </summary>
        public UbloxDataProvider WithoutNmeaMessage(byte messageId)
        {
            _factory.MessageRates.Remove(messageId);
            _saved = _factory.Copy();
            _settings = _factory.Copy();
            return this;
        }

        public void Enable()
        {
            lock (_gate)
            {
                if (IsEnabled) return;
                var input = new BlockingCollection<byte[]>();
                _input = input;
                new Thread(() => Run(input)) { IsBackground = true, Name = "u-blox receiver stand-in" }.Start();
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
                _input!.CompleteAdding();
            }

            IsEnabledChanged?.Invoke(this, false);
        }

        public void SendCommand(string text)
        {
            SendCommand(Encoding.Latin1.GetBytes(text));
        }

        public void SendCommand(byte[] data)
        {
            lock (_gate)
            {
                // A closed port takes nothing in.
                if (IsEnabled) _input!.Add((byte[])data.Clone());
            }
        }

        private void Run(BlockingCollection<byte[]> input)
        {
            var pending = new List<byte>();
            foreach (var chunk in input.GetConsumingEnumerable())
            {
                pending.AddRange(chunk);
                while (TryTakeFrame(pending, out var frame))
                {
                    var reply = Answer(frame[2], frame[3], frame[6..^2]);
                    if (!IsEnabled) return;
                    if (reply.Length > 0) DataReceived?.Invoke(this, new GnssDataReceivedEventArgs(reply));
                }
            }
        }

        /// <summary>
        /// Drops what comes before the next frame start and takes the first whole frame with a good checksum.
        /// </summary>
        private static bool TryTakeFrame(List<byte> pending, out byte[] frame)
        {
            frame = Array.Empty<byte>();
            while (true)
            {
                var start = 0;
                while (start < pending.Count &&
                       !(pending[start] == Sync1 && (start + 1 == pending.Count || pending[start + 1] == Sync2)))
                    start++;
                pending.RemoveRange(0, start);
                if (pending.Count < 6) return false;

                var length = 8 + (pending[4] | pending[5] << 8);
                if (pending.Count < length) return false;

                var candidate = pending.GetRange(0, length).ToArray();
                var (ckA, ckB) = Checksum(candidate, length - 2);
                if (ckA != candidate[length - 2] || ckB != candidate[length - 1])
                {
                    pending.RemoveAt(0);
                    continue;
                }

                pending.RemoveRange(0, length);
                frame = candidate;
                return true;
            }
        }

        /// <summary>
        /// The bytes sent back for one frame: the poll reply and/or the acknowledgement.
        /// </summary>
        private byte[] Answer(byte messageClass, byte messageId, byte[] payload)
        {
            if (messageClass == MonClass && messageId == MonVer && payload.Length == 0)
                return Frame(MonClass, MonVer, _version);

            // Other classes carry nothing this receiver takes in.
            if (messageClass != CfgClass) return Array.Empty<byte>();

            var reply = Configure(messageId, payload, out var accepted);
            var ack = Frame(AckClass, (byte)(accepted ? 1 : 0), new[] { messageClass, messageId });
            return reply == null ? ack : Frame(CfgClass, messageId, reply).Concat(ack).ToArray();
        }

        /// <summary>
        /// Applies a CFG message. Returns the reply payload of a poll, or null when nothing is polled.
        /// </summary>
        private byte[]? Configure(byte id, byte[] p, out bool accepted)
        {
            var s = _settings;
            accepted = true;
            switch (id)
            {
                case CfgPrt when p.Length == 0:
                    return (byte[])s.Ports[ThisPort].Clone();

                case CfgPrt when p.Length == 20:
                    s.Ports[p[0]] = p;
                    return null;

                case CfgMsg when p.Length == 2 && p[0] == NmeaClass && s.MessageRates.TryGetValue(p[1], out var rates):
                    return p.Concat(rates).ToArray();

                case CfgMsg when p.Length == 3 && p[0] == NmeaClass && s.MessageRates.TryGetValue(p[1], out var rates):
                    // The three-byte form sets the rate on the port the message came in on.
                    rates[ThisPort] = p[2];
                    return null;

                case CfgRate when p.Length == 0:
                    return (byte[])s.Rate.Clone();

                case CfgRate when p.Length == 6:
                    s.Rate = p;
                    return null;

                case CfgCfg when p.Length == 12 || p.Length == 13:
                    ClearSaveLoad(p);
                    return null;

                case CfgSbas when p.Length == 0:
                    return (byte[])s.Sbas.Clone();

                case CfgSbas when p.Length == 8:
                    s.Sbas = p;
                    return null;

                case CfgNmea when p.Length == 0:
                    return (byte[])s.Nmea.Clone();

                case CfgNmea when p.Length == 20:
                    s.Nmea = p;
                    return null;

                case CfgNav5 when p.Length == 0:
                    // Every field the receiver keeps is reported valid.
                    var nav5 = (byte[])s.Nav5.Clone();
                    nav5[0] = 0xFF;
                    nav5[1] = 0x05;
                    return nav5;

                case CfgNav5 when p.Length == 36:
                    ApplyNav5(s.Nav5, p);
                    return null;

                case CfgGnss when p.Length == 0:
                    var gnss = new List<byte> { 0, 32, s.TrackingChannelsToUse, (byte)s.Gnss.Count };
                    foreach (var block in s.Gnss) gnss.AddRange(block);
                    return gnss.ToArray();

                case CfgGnss when p.Length >= 4 && p.Length == 4 + 8 * p[3]:
                    s.TrackingChannelsToUse = p[2];
                    for (var i = 0; i < p[3]; i++)
                    {
                        var block = p[(4 + 8 * i)..(12 + 8 * i)];
                        var index = s.Gnss.FindIndex(b => b[0] == block[0]);
                        if (index >= 0) s.Gnss[index] = block;
                        else s.Gnss.Add(block);
                    }

                    return null;

                default:
                    accepted = false;
                    return null;
            }
        }

        /// <summary>
        /// CFG-CFG: the clear mask brings back the settings the provider was made with as the saved ones, the save
        /// mask saves the present settings, the load mask makes the saved ones present, in that order.
        /// </summary>
        private void ClearSaveLoad(byte[] p)
        {
            if (BitConverter.ToUInt32(p, 0) != 0) _saved = _factory.Copy();
            if (BitConverter.ToUInt32(p, 4) != 0) _saved = _settings.Copy();
            if (BitConverter.ToUInt32(p, 8) != 0) _settings = _saved.Copy();
        }

        /// <summary>
        /// CFG-NAV5 changes only the fields whose mask bit is set.
        /// </summary>
        private static void ApplyNav5(byte[] nav5, byte[] p)
        {
            var mask = p[0] | p[1] << 8;
            void Copy(int bit, int offset, int count)
            {
                if ((mask & bit) != 0) Array.Copy(p, offset, nav5, offset, count);
            }

            Copy(0x001, 2, 1); // dynamic model
            Copy(0x002, 12, 1); // minimum elevation
            Copy(0x004, 3, 9); // fix mode, fixed altitude and its variance
            Copy(0x010, 14, 2); // position DOP
            Copy(0x010, 18, 2); // position accuracy
            Copy(0x020, 16, 2); // time DOP
            Copy(0x020, 20, 2); // time accuracy
            Copy(0x040, 22, 1); // static hold threshold
            Copy(0x040, 28, 2); // static hold distance
            Copy(0x080, 23, 1); // DGNSS timeout
            Copy(0x100, 24, 2); // C/N0 threshold and its satellite count
            Copy(0x400, 30, 1); // UTC standard
        }

        private static byte[] Frame(byte messageClass, byte messageId, byte[] payload)
        {
            var frame = new byte[8 + payload.Length];
            frame[0] = Sync1;
            frame[1] = Sync2;
            frame[2] = messageClass;
            frame[3] = messageId;
            frame[4] = (byte)payload.Length;
            frame[5] = (byte)(payload.Length >> 8);
            payload.CopyTo(frame, 6);
            (frame[^2], frame[^1]) = Checksum(frame, frame.Length - 2);
            return frame;
        }

        /// <summary>8-bit Fletcher checksum over class, id, length and payload.</summary>
        private static (byte, byte) Checksum(byte[] frame, int end)
        {
            byte ckA = 0, ckB = 0;
            for (var i = 2; i < end; i++)
            {
                ckA += frame[i];
                ckB += ckA;
            }

            return (ckA, ckB);
        }

        /// <summary>
        /// Everything the CFG messages set, as payload bytes, starting at the receiver's defaults.
        /// </summary>
        private sealed class UbloxSettings
        {
            /// <summary>1000 ms measurement interval, one measurement per solution, GPS time.</summary>
            public byte[] Rate = { 0xE8, 0x03, 1, 0, 1, 0 };

            /// <summary>CFG-NAV5 fields; the mask bytes are filled in on a poll.</summary>
            public byte[] Nav5 = new byte[36];

            /// <summary>Enabled, ranging and corrections, 3 channels, PRNs scanned automatically.</summary>
            public byte[] Sbas = { 1, 3, 3, 0, 0, 0, 0, 0 };

            /// <summary>NMEA 4.0, talker ids chosen by the receiver, message version 1.</summary>
            public byte[] Nmea = { 0, 0x40, 0, 0, 0, 0, 0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0, 0, 0 };

            public byte TrackingChannelsToUse = 32;

            /// <summary>GNSS blocks: id, reserved and maximum channels, reserved, flags (enable, signal mask).</summary>
            public List<byte[]> Gnss = new List<byte[]>
            {
                new byte[] { 0, 8, 16, 0, 1, 0, 1, 1 },
                new byte[] { 1, 1, 3, 0, 1, 0, 1, 1 },
                new byte[] { 2, 4, 8, 0, 0, 0, 1, 1 },
                new byte[] { 3, 8, 16, 0, 0, 0, 1, 1 },
                new byte[] { 5, 0, 3, 0, 1, 0, 1, 1 },
                new byte[] { 6, 8, 14, 0, 1, 0, 1, 1 }
            };

            /// <summary>NMEA sentence id to its rate on each of the six ports; GGA to VTG are on at first.</summary>
            public Dictionary<byte, byte[]> MessageRates = new byte[] { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 0x0A, 0x0D, 0x0F, 0x41 }
                .ToDictionary(id => id, id => id <= 5 ? new byte[] { 1, 1, 0, 1, 1, 0 } : new byte[6]);

            /// <summary>CFG-PRT payload per port id: UART 1 at 9600 8N1, UBX, NMEA and RTCM in, UBX and NMEA out.</summary>
            public Dictionary<byte, byte[]> Ports = new Dictionary<byte, byte[]>
            {
                [ThisPort] = new byte[] { ThisPort, 0, 0, 0, 0xD0, 0x08, 0, 0, 0x80, 0x25, 0, 0, 7, 0, 3, 0, 0, 0, 0, 0 }
            };

            public UbloxSettings()
            {
                Nav5[3] = 3; // fix mode: automatic 2D/3D
                BitConverter.GetBytes(10000).CopyTo(Nav5, 8); // fixed altitude variance
                Nav5[12] = 5; // minimum elevation
                BitConverter.GetBytes((ushort)250).CopyTo(Nav5, 14); // position DOP
                BitConverter.GetBytes((ushort)250).CopyTo(Nav5, 16); // time DOP
                BitConverter.GetBytes((ushort)100).CopyTo(Nav5, 18); // position accuracy
                BitConverter.GetBytes((ushort)300).CopyTo(Nav5, 20); // time accuracy
                Nav5[23] = 60; // DGNSS timeout
            }

            public UbloxSettings Copy()
            {
                var copy = (UbloxSettings)MemberwiseClone();
                copy.Rate = (byte[])Rate.Clone();
                copy.Nav5 = (byte[])Nav5.Clone();
                copy.Sbas = (byte[])Sbas.Clone();
                copy.Nmea = (byte[])Nmea.Clone();
                copy.Gnss = Gnss.Select(b => (byte[])b.Clone()).ToList();
                copy.MessageRates = MessageRates.ToDictionary(m => m.Key, m => (byte[])m.Value.Clone());
                copy.Ports = Ports.ToDictionary(m => m.Key, m => (byte[])m.Value.Clone());
                return copy;
            }
        }
    }
}
