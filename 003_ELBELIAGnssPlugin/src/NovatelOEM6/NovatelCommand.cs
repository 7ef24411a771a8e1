/*
 * Wraps one receiver command as ASCII text or raw bytes, writes it to a serial port and judges
 * incoming replies to decide when it is answered. Send prefers the ASCII text, falls back to the
 * bytes, and throws if neither is set. By default TryParse waits for an ASCII reply containing
 * "<OK\r\n"; a supplied handler replaces that test. A successful parse stores the reply in
 * Response. The static properties build a fresh command on each access, so per-command settings
 * such as Timeout never leak between uses.
 */
using JS.Common.IO.Ports;

namespace ELBELIA.Gnss.Plugin.NovatelOEM6
{
    public class NovatelCommand

    {
        private readonly byte[] _binaryCommand;
        private readonly NovatelCommandDelegate<NovatelReplyArgs, bool, bool>? _handler;
        /// <summary>
        /// This field is not readonly because UpdateCommand can replace the text after
        /// construction.
        /// </summary>
        private string? _asciiCommand;

        protected NovatelCommand(int key, string? command, NovatelCommandDelegate<NovatelReplyArgs, bool, bool>? handler = null)
        {
            _asciiCommand = command;
            Key = key;
            _handler = handler;
            Timeout = TimeSpan.FromMilliseconds(1000);
        }

        /// <summary>
        /// This constructor passes a null string, so Send and ToString fall through to the byte
        /// payload.
        /// </summary>
        protected NovatelCommand(int key, byte[] command, NovatelCommandDelegate<NovatelReplyArgs, bool, bool>? handler = null)
            : this(key, (string?)null, handler)
        {
            _binaryCommand = command;
        }

        public int Key { get; }

        public static LogGgaCommand LogGga => new();
        public static LogGllCommand LogGll => new();
        public static LogGsaCommand LogGsa => new();
        public static LogGsvCommand LogGsv => new();
        public static LogVtgCommand LogVtg => new();

        public NovatelReplyArgs Response { get; private set; }

        public static NovatelCommand SaveConfig => new(NovatelCommandKey.SaveConfig, "saveconfig");
        public TimeSpan Timeout { get; set; }
        public static NovatelCommand UnlogAll => new(NovatelCommandKey.UnlogAll, "unlogall true") { Timeout = TimeSpan.FromMilliseconds(1000) };

        public virtual ValueTask Send(ISerialPort port)
        {
            // An empty string counts as absent. When both forms are set, the ASCII form wins.
            if (!string.IsNullOrEmpty(_asciiCommand))
                return port.Write(_asciiCommand);

            if (_binaryCommand != null)
                return port.Write((ReadOnlyMemory<byte>)_binaryCommand);

            throw new InvalidOperationException("Command was empty");
        }

        public override string ToString()
        {
            if (!string.IsNullOrEmpty(_asciiCommand))
            {
                return _asciiCommand;
            }

            if (_binaryCommand != null)
            {
                // The bytes print as dash-separated hex pairs, so { 0x01, 0xAB } prints as
                // "01-AB".
                return BitConverter.ToString(_binaryCommand);
            }

            return $"{Key}-{GetType().Name}";
        }

        public virtual bool TryParse(NovatelReplyArgs args, out bool complete)
        {
            if (_handler == null)
            {
                // The substring check is case-sensitive and needs the exact CR LF ending.
                if (args.IsAsciiData && args.AsciiData.Contains("<OK\r\n"))
                {
                    Response = args;
                    complete = true;
                    return true;
                }

                complete = false;
                return false;
            }

            // The handler sets complete itself. Response changes only when the handler returns
            // true.
            var result = _handler(args, out complete);
            if (result)
            {
                Response = args;
            }

            return result;
        }

        protected void UpdateCommand(string command) => _asciiCommand = command;

        /// <summary>
        /// This is a static field, so every caller shares one instance, unlike the property
        /// factories above.
        /// </summary>
        public static RadarConfigCommand RadarConfig = new();
        /// <summary>
        /// A custom delegate is used because the standard Func types cannot declare an out
        /// parameter.
        /// </summary>
        public delegate R NovatelCommandDelegate<T, T2, R>(T args, out T2 output);
    }
}
