/*
 * Sets or queries the number of decimals in NMEA output with $JNMEA,PRECISION. The int constructor
 * builds a set command, 8 by default, that expects "$>\r\n". The bool constructor with true swaps
 * in the bare query text and clears FixedResponse. Parsed reply fields then update Decimals.
 */
using System;
using SELVEREN.Common.Logging;

namespace GARRINIX.Devices.Hemisphere
{
    public class NmeaPrecisionCommand : HemisphereAsciiCommand
    {
        private int _decimals;

        public NmeaPrecisionCommand(int decimals = 8)
            : base("JNMEA,PRECISION", "$JNMEA,PRECISION," + decimals + "\r\n")
        {
            Decimals = decimals;
            FixedResponse = "$>\r\n";
        }

        public NmeaPrecisionCommand(bool query)
            : this(8)
        {
            // IsQuery is assigned only after this(8) has already built the set text; the query
            // branch then overwrites that text.
            IsQuery = query;
            if (query)
            {
                UpdateCommand("$JNMEA,PRECISION\r\n");
                FixedResponse = null;
            }
        }

        public int Decimals
        {
            get { return _decimals; }
            set 
            { 
                _decimals = value;
                // For a query, a reply value such as "6" sets Decimals to 6 but leaves the command
                // as "$JNMEA,PRECISION\r\n".
                if (!IsQuery)
                {
                    UpdateCommand("$JNMEA,PRECISION," + _decimals + "\r\n");
                }
            }
        }

        public bool IsQuery { get; }

        protected override bool OnFieldParsed(string fieldData, int fieldIndex, ILogger logger)
        {
            int precision;
            if (Int32.TryParse(fieldData, out precision))
            {
                Decimals = precision;
                return true;
            }

            // A non-integer field fails the parse and leaves Decimals unchanged.
            return false;
        }
    }
}
