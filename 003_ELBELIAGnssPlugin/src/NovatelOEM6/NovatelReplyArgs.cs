/*
 * Event arguments carrying one receiver reply as either a string or a byte array, with a settable
 * Handled flag.
 */
using System;

namespace ELBELIA.Gnss.Plugin.NovatelOEM6
{
    public class NovatelReplyArgs : EventArgs
    {
        #region Constructors

        public NovatelReplyArgs(byte[] binaryData)
        {
            BinaryData = binaryData;
        }

        public NovatelReplyArgs(string asciiData)
        {
            AsciiData = asciiData;
            // Only this constructor sets IsAsciiData, so byte-array replies leave it false.
            IsAsciiData = true;
        }

        #endregion

        #region Public Properties

        public string AsciiData { get; }

        public byte[] BinaryData { get; }

        public bool Handled { get; set; }

        public bool IsAsciiData { get; }

        #endregion

        #region Public Methods

        /// <summary>
        /// Returns the ASCII text if present, otherwise bytes as hyphen-separated hex pairs, for
        /// example {0x0A, 0xFF} gives "0A-FF", and an empty string when BinaryData is null.
        /// </summary>
        public override string ToString()
        {
            if (IsAsciiData)
            {
                return AsciiData;
            }

            if (BinaryData != null)
            {
                return BitConverter.ToString(BinaryData);
            }

            return string.Empty;
        }

        #endregion
    }
}
