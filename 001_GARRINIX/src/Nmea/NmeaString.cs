using System;
using System.Globalization;
using System.Linq;
using GARRINIX.Positioning;
using GARRINIX.Properties;

namespace GARRINIX.Nmea
{
    /// <summary>
    ///     A base class for parsing and working with NMEA strings.
    /// </summary>
    public abstract class NmeaString
    {
        /// <summary>
        ///     The length of the data in the NMEA string without the actual data.
        /// </summary>
        private const int CruftLength = 10;

        /// <summary>
        ///     Constructor
        ///     Protected new instances can only be created by derived instances.
        /// </summary>
        /// <param name="talker">The talker id part of the NMEA string ("$GP")</param>
        /// <param name="message">The actual message part of the NMEA string</param>
        /// <param name="data">The NMEA string data </param>
        /// <param name="checksum">The checksum for the NMEA string</param>
        protected NmeaString(string talker, string message, string data, int checksum)
        {
            this.Talker = talker;
            this.Message = message;
            this.Data = data;
            this.Checksum = checksum;
        }

        /// <summary>
        ///     Gets the checksum value for the string.
        /// </summary>
        public int Checksum { get; }

        /// <summary>
        ///     Gets the actual data part of the NMEA string
        /// </summary>
        public string Data { get; }

        /// <summary>
        ///     Gets the message type of the NMEA string/
        /// </summary>
        public string Message { get; }

        /// <summary>
        ///     Gets the raw string value used to populate the instance data.
        /// </summary>
        public string RawString { get; internal set; }

        /// <summary>
        ///     Gets the lalker portion of the NMEA string.
        /// </summary>
        public string Talker { get; }

        /// <summary>
        ///     Calculates the NMEA string checksum value for the given string.
        /// </summary>
        /// <param name="nmeaString">The string to use to calculate the checksum for.</param>
        /// <returns>An integer value containing the checksum.</returns>
        public static int CalculateChecksum(string nmeaString)
        {
            // XORs every character between the leading '$' and the '*', so the result always fits
            // in one byte. Example: "$AB*03" gives 0x41 ^ 0x42 = 0x03.
            var checksum = 0;
            foreach (var c in nmeaString)
            {
                switch (c)
                {
                    // '$' is skipped wherever it appears, not only at the start.
                    case '$':
                        continue;
                    // '*' ends the sum, so the two hex digits after it never count.
                    case '*':
                        break;
                    default:
                        // Convert.ToByte throws OverflowException for any character above U+00FF.
                        checksum ^= Convert.ToByte(c);
                        continue;
                }

                // Only the '*' case reaches here; the break inside the switch alone would not
                // leave the loop.
                break;
            }

            // A string with no '*' is summed to its end.
            return checksum;
        }

        /// <summary>
        ///     Used to determine if the specified NMEA message type string value can in fact be processed.
        /// </summary>
        /// <remarks>
        ///     There are several message types that have not been validated.  This means that the classes have not been coded to
        ///     this point.
        /// </remarks>
        /// <param name="message">An <see cref="string" /> value that is the identifier for the message type.</param>
        /// <returns>true if the message can be processed.</returns>
        public static bool CanProcessMessage(string message)
        {
            // ZDA is accepted here but has no case in IsMatchingStringType or TryParseString, so
            // it parses to a GenericNmeaString.
            switch (message)
            {
                case "GGA":
                case "GBS":
                case "GLL":
                case "GNS":
                case "GSA":
                case "GSV":
                case "GST":
                case "RMC":
                case "VTG":
                case "ZDA":
                case "RRE":
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        ///     Gets the message identifier of a given NMEA formation string.
        /// </summary>
        /// <param name="nmeaString">The NEMA string from which to extract the message ID.</param>
        /// <returns>A <see cref="string" /> that is the message ID for the string.</returns>
        public static string GetMessage(string nmeaString)
        {
            if (nmeaString == null)
            {
                return null;
            }

            var indexOfComma = nmeaString.IndexOf(",", StringComparison.Ordinal);

            // A first comma past index 5 is taken to mean a two-letter talker with the message at
            // indexes 3 to 5: "$GPGGA,..." gives "GGA".
            if (nmeaString.Length > 5 && indexOfComma > 5)
            {
                var message = nmeaString.Substring(3, 3);

                return message;
            }

            // Shorter prefixes are handled here: "$GPXY,1" has its comma at index 5 and gives
            // "XY".
            if (nmeaString.Contains("$GP") && nmeaString.Contains(","))
            {
                return nmeaString.Replace("$GP", string.Empty).Split(',').FirstOrDefault();
            }

            // Without a comma the whole string minus '$' comes back: "$GPGGA" gives "GPGGA".
            return nmeaString.Replace("$", string.Empty).Split(',').FirstOrDefault();
        }

        /// <summary>
        ///     Tests whether the checksum of a NMEA string is valid.
        /// </summary>
        /// <param name="nmeaString">The string to test.</param>
        /// <returns>true if the checksum is valid.</returns>
        /// <exception cref="ArgumentException">
        ///     The checksum of the message could not be parsed.  Any valid message has a two
        ///     digit value in hextets at the end of the line.
        /// </exception>
        public static bool HasValidChecksum(string nmeaString)
        {
            // The last two characters must be the hex checksum. Trailing CR/LF or other text makes
            // the parse fail and throws ArgumentException. A string shorter than two characters
            // throws from Substring.
            var isMatch = int.TryParse(nmeaString.Substring(nmeaString.Length - 2, 2) ?? "", NumberStyles.AllowHexSpecifier,
                CultureInfo.InvariantCulture, out var actualChecksum);
            if (!isMatch)
            {
                throw new ArgumentException(Resources.NmeaString_ChecksumCannotBeParsed);
            }

            // The sum stops at '*', so the compared digits are not part of it.
            var calculatedChecksum = CalculateChecksum(nmeaString);

            if (calculatedChecksum != actualChecksum)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        ///     Used to determine if a given NMEA message type string value has a corresponding data type.
        /// </summary>
        /// <remarks>
        ///     <para>
        ///         There are several message types that have not been validated.  This means that the classes have not been
        ///         coded to this point.
        ///     </para>
        /// </remarks>
        /// <typeparam name="T">
        ///     The message type as <see cref="string" /> which is being tested for a match.
        /// </typeparam>
        /// <param name="message">A string containing the message for which the test is being made.</param>
        /// <returns>
        ///     true if the value in <paramref name="message" /> is matched to a type that matches the string value being tested with
        ///     <typeparamref name="T" />
        ///     ; false otherwise.
        /// </returns>
        public static bool IsMatchingStringType<T>(string message)
            where T : NmeaString
        {
            // For each known message, T matches the concrete parser type or any base of it, so
            // NmeaString matches every message. A GenericNmeaString request for a known message
            // does not match and takes the generic branch in TryParseString.
            var messageType = typeof(T);
            switch (message)
            {
                case "GGA":
                    return messageType == typeof(NmeaStringGga)
                           || messageType.IsAssignableFrom(typeof(NmeaStringGga));

                case "GLL":
                    return messageType == typeof(NmeaStringGll)
                           || messageType.IsAssignableFrom(typeof(NmeaStringGll));

                case "VTG":
                    return messageType == typeof(NmeaStringVtg)
                           || messageType.IsAssignableFrom(typeof(NmeaStringVtg));

                case "RMC":
                    return messageType == typeof(NmeaStringRmc)
                           || messageType.IsAssignableFrom(typeof(NmeaStringRmc));

                case "GSA":
                    return messageType == typeof(NmeaStringGsa)
                           || messageType.IsAssignableFrom(typeof(NmeaStringGsa));

                case "GSV":
                    return messageType == typeof(NmeaStringGsv)
                           || messageType.IsAssignableFrom(typeof(NmeaStringGsv));

                case "GBS":
                    return messageType == typeof(NmeaStringGbs)
                           || messageType.IsAssignableFrom(typeof(NmeaStringGbs));

                case "RRE":
                    return messageType == typeof(NmeaStringRre)
                           || messageType.IsAssignableFrom(typeof(NmeaStringRre));

                case "GST":
                    return messageType == typeof(NmeaStringGst)
                           || messageType.IsAssignableFrom(typeof(NmeaStringGst));

                case "GNS":
                    return messageType == typeof(NmeaStringGns)
                           || messageType.IsAssignableFrom(typeof(NmeaStringGns));

                // Unknown messages, including ZDA, match only NmeaString and GenericNmeaString.
                default:
                    return messageType == typeof(GenericNmeaString) || messageType == typeof(NmeaString);
            }
        }

        /// <summary>
        ///     Tests whether a given string is in fact a valid NMEA string.
        /// </summary>
        /// <param name="nmeaString">The string to test.</param>
        /// <returns>true if the string is a NMEA string; false otherwise.</returns>
        public static bool IsNmeaString(string nmeaString)
        {
            if (string.IsNullOrEmpty(nmeaString))
            {
                return false;
            }

            // A standard sentence needs '$', a first comma at index 6, and '*' three or four
            // characters from the end. The second case allows one trailing character after the two
            // hex digits.
            var isStandardSentence = nmeaString.StartsWith("$")
                                   && nmeaString.IndexOf(',') == 6
                                   && (nmeaString.IndexOf('*') == nmeaString.Length - 3
                                       || nmeaString.IndexOf('*') == nmeaString.Length - 4);
            if (isStandardSentence)
            {
                return true;
            }

            // Proprietary "$P" sentences may have a message of any length, so the comma position
            // is not checked. Nothing may follow the two checksum digits.
            if (nmeaString.StartsWith("$P") && nmeaString.IndexOf('*') == nmeaString.Length - 3)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Reads the first field as UTC time for the five message types whose first field is the
        /// time. Other types always return false with a default DateTime.
        /// </summary>
        public static bool TryGetTimeStamp(string message, string nmeaString, out DateTime timeStamp)
        {
            if (message == "GGA" || message == "RMC" || message == "ZDA" || message == "GNS" || message == "GBS")
            {
                // Takes the nine characters after "$xxXXX,", e.g. "111738.00". The length test
                // keeps Substring(7, 9) in range. A six-digit time brings a comma and part of the
                // next field with it, and InternalGetUtcTime cuts that off.
                var utc = nmeaString == null || nmeaString.Length < 17 ? null : GetUtcTime(nmeaString.Substring(7, 9));
                if (!utc.HasValue)
                {
                    timeStamp = new DateTime();
                    return false;
                }
                else
                {
                    timeStamp = utc.Value;
                    return true;
                }
            }
            timeStamp = new DateTime();
            return false;
        }

        /// <summary>
        ///     Attempts to parse a given string into a particular type.
        /// </summary>
        /// <param name="nmeaString">The string to attempt to parse.</param>
        /// <param name="parsedNmeaString">
        ///     The parsed string "casted" to the <see cref="NmeaString" /> type.  If the string cannot be
        ///     parsed, the value is null.
        /// </param>
        /// <returns>
        ///     true if <paramref name="nmeaString" /> could be parsed; false otherwise.
        /// </returns>
        public static bool TryParseString(string nmeaString, out NmeaString parsedNmeaString)
        {
            // Asking for the base type accepts every message as long as its fields parse. Known
            // messages become their typed record and others a GenericNmeaString.
            return TryParseString<NmeaString>(nmeaString, out parsedNmeaString);
        }

        /// <summary>
        ///     Attempts to parse a given string into a particular type.
        /// </summary>
        /// <typeparam name="T">
        ///     The specific type to attempt to parse <paramref name="nmeaString" /> to.  If it can be parsed, it is cast to that
        ///     type before return.
        /// </typeparam>
        /// <param name="nmeaString">The string to attempt to parse.</param>
        /// <param name="parsedString">
        ///     The parsed string "casted" to <typeparamref name="T" />.  If the string cannot be parsed,
        ///     the value is null.
        /// </param>
        /// <returns>
        ///     true if <paramref name="nmeaString" /> could be parsed into type <typeparamref name="T" />; false otherwise.
        /// </returns>
        /// <remarks>
        ///     There are several message types that have not been validated.  This means that the classes have not been coded to
        ///     this point.
        /// </remarks>
        public static bool TryParseString<T>(string nmeaString, out T parsedString)
            where T : NmeaString
        {
            // The checksum is stored but not compared against the data here; HasValidChecksum does
            // that.
            var components = GetStringComponents(nmeaString);

            if (!IsMatchingStringType<T>(components.Item2))
            {
                // Reached when T does not fit the message, including GenericNmeaString asked for a
                // known message. A generic request gets an unparsed record only if the string
                // passes IsNmeaString. RawString stays null on this path.
                if ((typeof(T) == typeof(NmeaString) || typeof(T) == typeof(GenericNmeaString))
                    && IsNmeaString(nmeaString))
                {
                    var genericNmeaString = new GenericNmeaString(components.Item1, components.Item2,
                        components.Item3, components.Item4);
                    parsedString = genericNmeaString as T;

                    return true;
                }

                parsedString = null;
                return false;
            }

            NmeaString nmeaStringResult;
            switch (components.Item2)
            {
                case "GGA":
                    nmeaStringResult = new NmeaStringGga(components.Item1, components.Item2, components.Item3,
                        components.Item4);
                    break;

                case "GLL":
                    nmeaStringResult = new NmeaStringGll(components.Item1, components.Item2, components.Item3,
                        components.Item4);
                    break;

                case "VTG":
                    nmeaStringResult = new NmeaStringVtg(components.Item1, components.Item2, components.Item3,
                        components.Item4);
                    break;

                case "RMC":
                    nmeaStringResult = new NmeaStringRmc(components.Item1, components.Item2, components.Item3,
                        components.Item4);
                    break;

                case "GSA":
                    nmeaStringResult = new NmeaStringGsa(components.Item1, components.Item2, components.Item3,
                        components.Item4);
                    break;

                case "GSV":
                    nmeaStringResult = new NmeaStringGsv(components.Item1, components.Item2, components.Item3,
                        components.Item4);
                    break;

                case "GBS":
                    nmeaStringResult = new NmeaStringGbs(components.Item1, components.Item2, components.Item3,
                        components.Item4);
                    break;

                case "GST":
                    nmeaStringResult = new NmeaStringGst(components.Item1, components.Item2, components.Item3,
                        components.Item4);
                    break;

                case "RRE":
                    nmeaStringResult = new NmeaStringRre(components.Item1, components.Item2, components.Item3,
                        components.Item4);
                    break;

                case "GNS":
                    nmeaStringResult = new NmeaStringGns(components.Item1, components.Item2, components.Item3,
                        components.Item4);
                    break;

                // Unknown messages only get here when T is NmeaString or GenericNmeaString. This
                // path skips IsNmeaString and ParseData, and RawString stays null.
                default:
                    if (typeof(T) == typeof(NmeaString) || typeof(T) == typeof(GenericNmeaString))
                    {
                        nmeaStringResult = new GenericNmeaString(components.Item1, components.Item2, components.Item3,
                            components.Item4);
                        parsedString = nmeaStringResult as T;

                        return true;
                    }

                    parsedString = null;
                    return false;
            }

            // Any exception from ParseData, such as a malformed date, turns into false with a null
            // result.
            try
            {
                nmeaStringResult.RawString = nmeaString;
                // Split keeps empty fields, so indexes stay positional: "a,,b" gives ["a", "",
                // "b"].
                nmeaStringResult.ParseData(components.Item3.Split(','));
                parsedString = nmeaStringResult as T;
                return true;
            }
            catch
            {
                parsedString = null;
                return false;
            }
        }

        /// <summary>
        ///     Converts a date string from the NMEA string to a <see cref="DateTime" /> value.
        /// </summary>
        /// <param name="dateString">The date string to convert. Should be in the format DDMMYY.</param>
        /// <returns>
        ///     A <see cref="DateTime" /> for the date.  The time will be set to midnight.
        /// </returns>
        protected static DateTime GetDateTime(string dateString)
        {
            // Expects DDMMYY. Any other length returns default(DateTime) rather than an error.
            // Non-digits throw FormatException and impossible dates throw
            // ArgumentOutOfRangeException.
            if (dateString.Length == 6)
            {
                var day = int.Parse(dateString.Substring(0, 2), CultureInfo.InvariantCulture);
                var month = int.Parse(dateString.Substring(2, 2),
                    CultureInfo.InvariantCulture);
                var year = int.Parse(dateString.Substring(4, 2),
                    CultureInfo.InvariantCulture);

                // Two-digit years 41-99 map to 1941-1999 and 00-40 map to 2000-2040. "190409" is
                // 19 April 2009 and "030897" is 3 August 1997.
                if (year > 40)
                {
                    year += 1900;
                }
                else
                {
                    year += 2000;
                }

                return new DateTime(year, month, day);
            }

            return new DateTime();
        }

        /// <summary>
        ///     Converts a time string from the NMEA string to a <see cref="DateTime" /> value.
        /// </summary>
        /// <param name="timeString">The date string to convert. Should be in the format HHmmss.ff or similar.</param>
        /// <returns>
        ///     A <see cref="DateTime" /> for the time.  The date components of the value are set to the current UTC date.
        /// </returns>
        protected static DateTime? GetUtcTime(string timeString)
        {
            // The parse takes its date from the local clock, so near midnight the day can differ
            // from today's UTC date. When it does, the time of day is kept, the date becomes
            // today's UTC date, and Kind is Utc. The date is never taken from the sentence.
            var val = InternalGetUtcTime(timeString);
            if (val.HasValue && val.Value.Day != DateTime.UtcNow.Day)
            {
                return new DateTime(DateTime.UtcNow.Year, DateTime.UtcNow.Month, DateTime.UtcNow.Day,
                    val.Value.Hour, val.Value.Minute, val.Value.Second, val.Value.Millisecond, DateTimeKind.Utc);
            }

            return val;
        }

        /// <summary>
        /// Expects "$", a two-character talker, a three-character message and "," at the front, and
        /// "*" with two hex digits at the end. That is at least ten characters; shorter input makes
        /// Substring throw ArgumentOutOfRangeException. "$GPGGA,1,2*4C" gives "GP", "GGA", "1,2"
        /// and 0x4C.
        /// </summary>
        private static Tuple<string, string, string, int> GetStringComponents(string nmeaString)
        {
            var talker = nmeaString.Substring(1, 2);
            var message = nmeaString.Substring(3, 3);
            // CruftLength counts the seven-character prefix plus "*" and two digits, so this is
            // the text between the first comma and '*'. For "$GPGGA,1,2*4C" that is 13 - 10 = 3
            // characters, "1,2".
            var data = nmeaString.Substring(7, nmeaString.Length - CruftLength);
            var checksumString = nmeaString.Substring(nmeaString.Length - 2, 2);

            if (
                !int.TryParse(checksumString ?? "", NumberStyles.AllowHexSpecifier,
                    CultureInfo.InvariantCulture, out var checksum))
            {
                // Retries on the trimmed length so trailing whitespace such as CR/LF after the
                // digits still yields a checksum.
                checksumString = nmeaString.Substring(nmeaString.Trim().Length - 2, 2);
                if (
                    !int.TryParse(checksumString ?? "", NumberStyles.AllowHexSpecifier,
                        CultureInfo.InvariantCulture, out checksum))
                {
                    throw new ArgumentException(Resources.NmeaString_ChecksumCannotBeParsed);
                }
            }

            return new Tuple<string, string, string, int>(talker, message, data, checksum);
        }

        /// <summary>
        /// The fixed formats run first, so "123519.00", "123519.5", "123519.000" and "123519" parse
        /// directly.
        /// </summary>
        private static DateTime? InternalGetUtcTime(string timeString)
        {
            if (string.IsNullOrEmpty(timeString))
            {
                return null;
            }
            // Strips commas left at either end when a caller passes a fixed-width slice of the
            // sentence.
            timeString = timeString.Trim(',');

            if (DateTime.TryParseExact(timeString, "HHmmss.ff", CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal, out var retVal))
            {
                return retVal.ToUniversalTime();
            }

            if (DateTime.TryParseExact(timeString, "HHmmss.f", CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal, out retVal))
            {
                return retVal.ToUniversalTime();
            }

            if (DateTime.TryParseExact(timeString, "HHmmss.fff", CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal, out retVal))
            {
                return retVal.ToUniversalTime();
            }

            if (DateTime.TryParseExact(timeString, "HHmmss", CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal, out retVal))
            {
                return retVal.ToUniversalTime();
            }

            // A slice that ran into the next field, e.g. "123519,48", is cut at the first comma
            // and retried as "123519".
            if (timeString.Contains(","))
            {
                timeString =
                    timeString.Split(new[] {","}, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
                return InternalGetUtcTime(timeString);
            }

            // Fallback for other fraction widths. This path uses the local date and leaves Kind
            // Unspecified.
            var date = DateTime.Now;
            var timeComponents = timeString.Split('.');

            int hour, minute, second;
            if (timeComponents.Length >= 1)
            {
                // Needs at least six characters before any '.', read as HHmmss; anything shorter
                // yields null.
                if (timeComponents[0].Length >= 6)
                {
                    try
                    {
                        hour = int.Parse(timeComponents[0].Substring(0, 2));
                        minute = int.Parse(timeComponents[0].Substring(2, 2));
                        second = int.Parse(timeComponents[0].Substring(4, 2));
                    }
                    catch (FormatException)
                    {
                        return null;
                    }
                }
                else
                {
                    return null;
                }
            }
            else
            {
                return null;
            }
            var millisecond = 0;
            if (timeComponents.Length >= 2)
            {
                try
                {
                    millisecond = int.Parse(timeComponents[1]);
                }
                catch (FormatException)
                {
                    // Do nothing, we already have millisecond = 0
                }
            }

            return new DateTime(date.Year, date.Month, date.Day, hour, minute, second, millisecond);
        }

        #region Value Accessor Methods

        /// <summary>
        ///     Gets a typed value from the given index in an array of <see cref="string" />'s.
        /// </summary>
        /// <typeparam name="T">The type of data you want from <paramref name="data" />.</typeparam>
        /// <param name="data">An array of <see cref="string" />'s containing your data.</param>
        /// <param name="index">
        ///     The index in <paramref name="data" /> from which you want to extract the value from.
        /// </param>
        /// <param name="converterFunc">
        ///     A function that converts a string to a defined type.  The function should use
        ///     value <see cref="string" /> as a parameter, and return a value of type <typeparamref name="T" />.
        /// </param>
        /// <returns></returns>
        public T GetFieldValue<T>(string[] data, int index, Func<string, T> converterFunc)
        {
            // An index outside the array returns default(T), which is null for the nullable
            // converters used here, so missing trailing fields are not an error. A null array
            // throws.
            if (index < 0 || index >= data.Length)
            {
                return default;
            }

            return converterFunc(data[index]);
        }

        #endregion Value Accessor Methods

        /// <summary>
        ///     Overridden.  Gets the <see cref="string" /> representation of the current instance.
        /// </summary>
        /// <returns>
        ///     A <see cref="string" /> containing the NMEA#GP message.
        /// </returns>
        public override string ToString()
        {
            return $"${this.Talker}{this.Message},{this.Data}*{this.Checksum:X2}";
        }

        #region Protected Methods

        /// <summary>
        ///     Parses a given string into a value from the <see cref="Direction" /> enumeration.
        /// </summary>
        /// <param name="directionString">The string to parse.</param>
        /// <returns>A <see cref="Direction" /> value for the given string.</returns>
        protected Direction GetDirection(string directionString)
        {
            // Matching is exact and case-sensitive; blank, null or lower-case letters give
            // Direction.Unknown.
            if ("N".Equals(directionString))
            {
                return Direction.North;
            }

            if ("E".Equals(directionString))
            {
                return Direction.East;
            }

            if ("S".Equals(directionString))
            {
                return Direction.South;
            }

            if ("W".Equals(directionString))
            {
                return Direction.West;
            }

            return Direction.Unknown;
        }

        /// <summary>
        ///     Parses a given string as a <see cref="double" />.
        /// </summary>
        /// <param name="doubleString">The string to parse.</param>
        /// <returns>A <see cref="double" /> value for the given string; or null if the string cannot be parsed.</returns>
        protected double? GetDouble(string doubleString)
        {
            if (doubleString == null)
            {
                return null;
            }
            if (string.IsNullOrEmpty(doubleString.Trim()))
            {
                return null;
            }

            // NumberStyles.Any with the invariant culture always uses '.' as the decimal point:
            // "-34.2" gives -34.2 under any machine locale. Unparseable text gives null.
            if (double.TryParse(doubleString, NumberStyles.Any, CultureInfo.InvariantCulture, out var retVal))
            {
                return retVal;
            }

            return null;
        }

        /// <summary>
        ///     Parses a given string as into a <see cref="FixQuality" /> value.
        /// </summary>
        /// <param name="fixIndicatorString">The string to parse.</param>
        /// <returns>
        ///     A <see cref="FixQuality" /> value representing the <paramref name="fixIndicatorString" /> value.
        /// </returns>
        protected FixQuality GetFixQuality(string fixIndicatorString)
        {
            // A blank field gives null from GetInt, and Enum.ToObject throws on null, which fails
            // the whole parse in TryParseString. Numbers with no FixQuality member still convert
            // without error.
            return (FixQuality) Enum.ToObject(typeof(FixQuality), GetInt(fixIndicatorString));
        }

        /// <summary>
        ///     Parses a given string as a <see cref="int" />.
        /// </summary>
        /// <param name="integerString">The string to parse</param>
        /// <returns>An <see cref="int" /> representing the given string; or null if the string is null or blank.</returns>
        protected int? GetInt(string integerString)
        {
            if (integerString == null)
            {
                return null;
            }
            if (string.IsNullOrEmpty(integerString.Trim()))
            {
                return null;
            }

            // Text that is not a number leaves retVal at 0, so it returns 0 rather than null. Only
            // null or blank input gives null.
            int.TryParse(integerString, NumberStyles.Any, CultureInfo.InvariantCulture, out var retVal);

            return retVal;
        }

        /// <summary>
        ///     Parses a given string into a value from the <see cref="SatelliteSelection" /> enumeration.
        /// </summary>
        /// <param name="mode1String">The string to parse.</param>
        /// <returns>A <see cref="SatelliteSelection" /> value representing the given mode string.</returns>
        protected SatelliteSelection GetMode1(string mode1String)
        {
            // Anything but exactly "M", including blank, counts as automatic.
            if ("M".Equals(mode1String))
            {
                return SatelliteSelection.Manual;
            }

            return SatelliteSelection.Automatic;
        }

        /// <summary>
        ///     Parses a given string into a value from the <see cref="FixType" /> enumeration.
        /// </summary>
        /// <param name="mode2String">The string to parse.</param>
        /// <returns>A <see cref="FixType" /> value representing the given mode string.</returns>
        protected FixType GetMode2(string mode2String)
        {
            // Any value other than "1", "2" or "3" gives FixType.Unknown.
            if ("1".Equals(mode2String))
            {
                return FixType.NotAvailable;
            }

            if ("2".Equals(mode2String))
            {
                return FixType.TwoDimensional;
            }

            if ("3".Equals(mode2String))
            {
                return FixType.ThreeDimensional;
            }

            return FixType.Unknown;
        }

        /// <summary>
        ///     Parses a given string into a value from the <see cref="NmeaUnit" /> enumeration.
        /// </summary>
        /// <param name="unitString">The string to parse.</param>
        /// <returns>A <see cref="NmeaUnit" /> value representing the given unit string.</returns>
        protected NmeaUnit GetUnit(string unitString)
        {
            // Only upper-case "M" and "F" are recognized; anything else is NmeaUnit.Unknown.
            if ("M".Equals(unitString))
            {
                return NmeaUnit.Meters;
            }

            if ("F".Equals(unitString))
            {
                return NmeaUnit.Feet;
            }

            return NmeaUnit.Unknown;
        }

        #endregion Protected Methods

        #region Abstract methods

        /// <summary>
        ///     Parses a NMEA message string.
        /// </summary>
        /// <param name="data">An array of strings containing the comma-parsed NMEA string.</param>
        protected abstract void ParseData(string[] data);

        #endregion Abstract methods
    }
}
