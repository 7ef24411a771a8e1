/*
 * Builds a receiver "log" command for one NMEA sentence type, with an adjustable rate and an
 * optional completion rule. By default a plain OK reply completes it. After AwaitString, only a
 * reply that contains the sentence name completes it.
 */
namespace ELBELIA.Gnss.Plugin.NovatelOEM6
{
    public class LogNmeaCommand : NovatelCommand
    {
        private bool _awaitString;

        /// <summary>
        /// The command text starts as "log {name} ontime 0.05", and AtFrequency can rewrite it
        /// later.
        /// </summary>
        internal LogNmeaCommand(int key, string nmeaMessage)
            : base(key, $"log {nmeaMessage} ontime 0.05")
        {
            NmeaMessage = nmeaMessage;
            Timeout = TimeSpan.FromMilliseconds(1000);
        }

        public string NmeaMessage { get; }

        /// <summary>
        /// Returns the same instance so the call can be chained off a factory property.
        /// </summary>
        public LogNmeaCommand AwaitString()
        {
            _awaitString = true;
            Timeout = TimeSpan.FromSeconds(2);
            return this;
        }

        public override bool TryParse(NovatelReplyArgs args, out bool complete)
        {
            if (_awaitString)
            {
                // The match ignores case, so "$GPGLL" in a reply matches the message "gpgll".
                if (args.IsAsciiData && args.AsciiData.ToUpper().Contains(NmeaMessage.ToUpper()))
                {
                    complete = true;
                    return true;
                }

                complete = false;
                return false;
            }

            // When AwaitString has not been called, the OK-reply check in the base class applies.
            return base.TryParse(args, out complete);
        }

        /// <summary>
        /// Updates the update rate of NMEA messages, must be called before Send
        /// </summary>
        internal LogNmeaCommand AtFrequency(string frequency)
        {
            UpdateCommand($"log {NmeaMessage} ontime {frequency.Trim()}");
            return this;
        }

        internal LogNmeaCommand AtFrequency(ReceiverUpdateRates rate)
        {
            // The enum is turned into a rate string, and the string overload then rebuilds the
            // command text.
            var freq = NovatelOem6SerialDevice.GetUpdateFrequency(rate);
            return AtFrequency(freq);
        }
    }
}
