/*
 * Packs port settings into a fixed-order, little-endian payload for the CFG-PRT command; the
 * receiver reads it by position, so field order and widths must not change.
 */
using System.Collections.Generic;
using SELVEREN.Common;

namespace GARRINIX.Devices.Ublox
{
    public class SetPortConfigCommand : ConfigureUbloxCommand
    {
        public SetPortConfigCommand(byte portId, short txReady, int? mode, int baudRate, InProtoMask inMask,
            OutPortProtoMask mask) : base(PollPortConfigCommand.CfgPrtId, CreatePayload(portId, txReady, mode, baudRate, inMask,
            mask), "CFG-PRT")
        {
        }

        private static byte[] CreatePayload(byte portId, short txReady, int? mode, int baudRate, InProtoMask inMask,
            OutPortProtoMask mask)
        {
            // Port id followed by one zero byte, then the two bytes of txReady.
            var data = new List<byte> {portId, 0};
            data.AddRange(EndianAwareBitConverter.GetBytes(txReady, Endianness.LittleEndian));
            // A null mode writes a fixed four-byte default into the same slot an int mode would
            // fill, so later offsets stay the same.
            if (!mode.HasValue)
            {
                data.Add(0xd0);
                data.Add(0x08);
                data.Add(0x00);
                data.Add(0x00);
            }
            else
                data.AddRange(EndianAwareBitConverter.GetBytes(mode.Value, Endianness.LittleEndian));

            data.AddRange(EndianAwareBitConverter.GetBytes(baudRate, Endianness.LittleEndian));
            data.AddRange(EndianAwareBitConverter.GetBytes((short) inMask, Endianness.LittleEndian));
            data.AddRange(EndianAwareBitConverter.GetBytes((short) mask, Endianness.LittleEndian));
            // Four trailing zero bytes bring the payload to 20 bytes: 2 + 2 + 4 + 4 + 2 + 2 + 4.
            data.Add(0);
            data.Add(0);
            data.Add(0);
            data.Add(0);
            return data.ToArray();
        }
    }
}
