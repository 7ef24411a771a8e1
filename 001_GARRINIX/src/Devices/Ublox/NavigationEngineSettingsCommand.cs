/*
 * Builds a CFG-NAV5 command on a zero-filled 36-byte (0x24) payload in which each navigation
 * setting has a fixed offset. Each nullable property keeps its value in a backing field and writes
 * it into the payload. It then sets or clears its own bit in Mask, the little-endian word at
 * offsets 0 and 1, which marks the fields the command carries. The constructors only assign
 * properties. Several properties share one mask bit, so whichever of them was assigned last
 * decides that bit.
 */
namespace GARRINIX.Devices.Ublox
{
    using System;
    using SELVEREN.Common;

    public class NavigationEngineSettingsCommand : ConfigureUbloxCommand
    {
        #region Constructors

        /// <summary>
        /// Sets five properties and leaves the rest null; no setter in this class writes offsets
        /// 13, 26, 27 or 31 to 35.
        /// </summary>
        public NavigationEngineSettingsCommand(UbloxPlatform? dynModel = null, PositionFixingMode? fixMode = null, sbyte? minElevation = null, byte? staticHoldThreshold = null, ushort? staticHoldDistance = null) : base(PollNavigationEngineSettingsCommand.CfgNav5, new byte[0x24], "CFG-NAV5")
        {
            CommandAcknowledgementReplyType = UbloxResponse.StandardAcknowledgement;

            // A non-null argument goes through its setter and sets its bytes and mask bit. A null
            // argument returns early because the backing field already holds null, so the
            // constructors never clear a bit.
            DynModel = dynModel;
            FixMode = fixMode;
            MinElevation = minElevation;
            StaticHoldDistance = staticHoldDistance;
            StaticHoldThreshold = staticHoldThreshold;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="NavigationEngineSettingsCommand"/> class.
        /// </summary>
        public NavigationEngineSettingsCommand(
            UbloxPlatform? dynModel = null,
            PositionFixingMode? fixMode = null,
            int? fixedAltitude = null,
            uint? fixedAltitudeVariation = null,
            sbyte? minElevation = null,
            ushort? pDop = null,
            ushort? tDop = null,
            ushort? pAcc = null,
            ushort? tAcc = null,
            byte? staticHoldThreshold = null,
            byte? dgpsTimeout = null,
            byte? cnoThresholdNumberSatellites = null,
            byte? cnoThreshold = null,
            ushort? staticHoldMaxDistance = null,
            UbloxUtcStandard? utcStandard = null
        ) : base(PollNavigationEngineSettingsCommand.CfgNav5, new byte[0x24], "CFG-NAV5")
        {
            CommandAcknowledgementReplyType = UbloxResponse.StandardAcknowledgement;

            DynModel = dynModel;
            FixMode = fixMode;
            FixedAltitude = fixedAltitude;
            FixedAltitudeVariation = fixedAltitudeVariation;
            MinElevation = minElevation;
            PDop = pDop;
            TDop = tDop;
            PAcc = pAcc;
            TAcc = tAcc;
            StaticHoldThreshold = staticHoldThreshold;
            DgpsTimeout = dgpsTimeout;
            CnoThresholdNumberSatellites = cnoThresholdNumberSatellites;
            CnoThreshold = cnoThreshold;
            // The staticHoldMaxDistance argument feeds the StaticHoldDistance property, which
            // writes offsets 28 and 29.
            StaticHoldDistance = staticHoldMaxDistance;
            UtcStandard = utcStandard;

        }

        #endregion

        #region Properties

        /// <summary>
        /// Writes one byte at offset 25. It shares the CnoThresholdsValid bit with
        /// CnoThresholdNumberSatellites.
        /// </summary>
        public byte? CnoThreshold
        {
            get => _cnoFixThreshold;
            set
            {
                // Returning when nothing changed skips the payload rewrite and leaves the mask
                // untouched.
                if (_cnoFixThreshold == value)
                    return;
                _cnoFixThreshold = value;
                var payload = GetPayload();
                {
                    // The value is widened to short and only the low byte is copied. For example,
                    // 35 gives the bytes 0x23, 0x00, so payload[25] becomes 0x23; null writes 0.
                    var temp = EndianAwareBitConverter.GetBytes((short) (value ?? 0), Endianness.LittleEndian);
                    Array.Copy(temp, 0, payload, 25, 1);
                }
                // UpdatePayload runs before Mask is assigned, because the Mask setter does its own
                // GetPayload and UpdatePayload round trip and has to start from a payload that
                // already holds this field.
                UpdatePayload(payload);
                Mask = value.HasValue
                    ? Mask | Nav5Bitfield.CnoThresholdsValid
                    : Mask & ~Nav5Bitfield.CnoThresholdsValid;
            }
        }
            private byte? _cnoFixThreshold;

        /// <summary>
        /// Writes one byte at offset 24, the low byte of the value widened to short, and shares the
        /// CnoThresholdsValid bit with CnoThreshold.
        /// </summary>
        public byte? CnoThresholdNumberSatellites
        {
            get => _cnoThresholdNumberSatellites;
            set
            {
                if (_cnoThresholdNumberSatellites == value)
                    return;
                _cnoThresholdNumberSatellites = value;
                var payload = GetPayload();
                {
                    var temp = EndianAwareBitConverter.GetBytes((short) (value ?? 0), Endianness.LittleEndian);
                    Array.Copy(temp, 0, payload, 24, 1);
                }
                UpdatePayload(payload);
                Mask = value.HasValue
                    ? Mask | Nav5Bitfield.CnoThresholdsValid
                    : Mask & ~Nav5Bitfield.CnoThresholdsValid;
            }
        }
            private byte? _cnoThresholdNumberSatellites;

        /// <summary>
        /// Writes one byte at offset 23 and owns the DgpsValid bit.
        /// </summary>
        public byte? DgpsTimeout
        {
            get => _dgpsTimeout;
            set
            {
                if (_dgpsTimeout == value)
                    return;
                _dgpsTimeout = value;
                var payload = GetPayload();
                {
                    var temp = EndianAwareBitConverter.GetBytes((short) (value ?? 0), Endianness.LittleEndian);
                    Array.Copy(temp, 0, payload, 23, 1);
                }
                UpdatePayload(payload);
                Mask = value.HasValue
                    ? Mask | Nav5Bitfield.DgpsValid
                    : Mask & ~Nav5Bitfield.DgpsValid;
            }
        }
            private byte? _dgpsTimeout;

        public UbloxPlatform? DynModel
        {
            get => _dynModel;
            set
            {
                if (_dynModel == value)
                    return;
                _dynModel = value;
                var payload = GetPayload();
                // The enum's numeric value is stored in one byte at offset 2, or 0 when null.
                payload[2] = value.HasValue ? (byte) value.Value : (byte) 0;
                UpdatePayload(payload);
                Mask = value.HasValue
                    ? Mask | Nav5Bitfield.Dynamic
                    : Mask & ~Nav5Bitfield.Dynamic;
            }
        }
            private UbloxPlatform? _dynModel;

        /// <summary>
        /// Writes a four-byte little-endian signed value at offsets 4 to 7; for example, 1000
        /// becomes E8 03 00 00. It shares the FixMode bit with FixMode and FixedAltitudeVariation.
        /// </summary>
        public int? FixedAltitude
        {
            get => _fixedAltitude;
            set
            {
                if (_fixedAltitude == value)
                    return;
                _fixedAltitude = value;
                var payload = GetPayload();
                {
                    var temp = EndianAwareBitConverter.GetBytes(value ?? 0, Endianness.LittleEndian);
                    Array.Copy(temp, 0, payload, 4, 4);
                }
                UpdatePayload(payload);
                Mask = value.HasValue
                    ? Mask | Nav5Bitfield.FixMode
                    : Mask & ~Nav5Bitfield.FixMode;
            }
        }
            private int? _fixedAltitude;

        /// <summary>
        /// Writes a four-byte little-endian unsigned value at offsets 8 to 11 and shares the
        /// FixMode bit.
        /// </summary>
        public uint? FixedAltitudeVariation
        {
            get => _fixedAltitudeVariation;
            set
            {
                if (_fixedAltitudeVariation == value)
                    return;
                _fixedAltitudeVariation = value;
                var payload = GetPayload();
                {
                    var temp = EndianAwareBitConverter.GetBytes(value ?? 0, Endianness.LittleEndian);
                    Array.Copy(temp, 0, payload, 8, 4);
                }
                UpdatePayload(payload);
                Mask = value.HasValue
                    ? Mask | Nav5Bitfield.FixMode
                    : Mask & ~Nav5Bitfield.FixMode;
            }
        }
            private uint? _fixedAltitudeVariation;

        public PositionFixingMode? FixMode
        {
            get => _fixMode;
            set
            {
                if (_fixMode == value)
                    return;
                _fixMode = value;
                var payload = GetPayload();
                // The enum's numeric value goes into one byte at offset 3, or 0 when null.
                payload[3] = value.HasValue ? (byte) value.Value : (byte) 0;
                UpdatePayload(payload);
                Mask = value.HasValue
                    ? Mask | Nav5Bitfield.FixMode
                    : Mask & ~Nav5Bitfield.FixMode;
            }
        }
            private PositionFixingMode? _fixMode;

        /// <summary>
        /// Gets or sets the bitfield mask to indicate which parmeters updates the command should contain.
        /// </summary>
        public Nav5Bitfield Mask
        {
            // Mask has no backing field; each read decodes bytes 0 and 1 of the payload as a
            // little-endian ushort.
            get => (Nav5Bitfield) EndianAwareBitConverter.ToUInt16(GetPayload(), 0, Endianness.LittleEndian);
            set
            {
                // For example, a mask of 0x0105 stores payload[0] = 0x05 and payload[1] = 0x01.
                var temp = EndianAwareBitConverter.GetBytes((ushort)value, Endianness.LittleEndian);
                var payload = GetPayload();
                payload[0] = temp[0];
                payload[1] = temp[1];
                UpdatePayload(payload);
            }
        }

        public sbyte? MinElevation
        {
            get => _minElevation;
            set
            {
                if (_minElevation == value)
                    return;
                _minElevation = value;
                var payload = GetPayload();
                // Casting sbyte to byte keeps the two's-complement bits, so -5 is stored as 0xFB
                // and 10 as 0x0A.
                payload[12] = value.HasValue ? (byte) value.Value : (byte) 0;
                UpdatePayload(payload);
                Mask = value.HasValue
                    ? Mask | Nav5Bitfield.MinElevation
                    : Mask & ~Nav5Bitfield.MinElevation;
            }
        }
            private sbyte? _minElevation;

        /// <summary>
        /// Writes two little-endian bytes at offsets 18 and 19 and shares the PositionMask bit with
        /// PDop.
        /// </summary>
        public ushort? PAcc
        {
            get => _pAcc;
            set
            {
                if (_pAcc == value)
                    return;
                _pAcc = value;
                var payload = GetPayload();
                {
                    var temp = EndianAwareBitConverter.GetBytes(value ?? 0, Endianness.LittleEndian);
                    Array.Copy(temp, 0, payload, 18, 2);
                }
                UpdatePayload(payload);
                Mask = value.HasValue
                    ? Mask | Nav5Bitfield.PositionMask
                    : Mask & ~Nav5Bitfield.PositionMask;
            }
        }
            private ushort? _pAcc;

        /// <summary>
        /// Writes two little-endian bytes at offsets 14 and 15 and shares the PositionMask bit with
        /// PAcc.
        /// </summary>
        public ushort? PDop
        {
            get => _pDop;
            set
            {
                if (_pDop == value)
                    return;
                _pDop = value;
                var payload = GetPayload();
                {
                    var temp = EndianAwareBitConverter.GetBytes(value ?? 0, Endianness.LittleEndian);
                    Array.Copy(temp, 0, payload, 14, 2);
                }
                UpdatePayload(payload);
                Mask = value.HasValue
                    ? Mask | Nav5Bitfield.PositionMask
                    : Mask & ~Nav5Bitfield.PositionMask;
            }
        }
            private ushort? _pDop;

        /// <summary>
        /// Stores the distance at offsets 28 and 29 and shares the StaticHoldMaxDistance bit with
        /// StaticHoldThreshold.
        /// </summary>
        public ushort? StaticHoldDistance
        {
            get => _staticHoldDistance;
            set
            {
                if (_staticHoldDistance == value)
                    return;
                _staticHoldDistance = value;
                var payload = GetPayload();
                if (value.HasValue)
                {

                    // Little-endian split: for example, 300 gives payload[28] = 0x2C and
                    // payload[29] = 0x01.
                    var temp = EndianAwareBitConverter.GetBytes(value.Value, Endianness.LittleEndian);
                    payload[28] = temp[0];
                    payload[29] = temp[1];
                }

                UpdatePayload(payload);
                Mask = value.HasValue
                    ? Mask | Nav5Bitfield.StaticHoldMaxDistance
                    : Mask & ~Nav5Bitfield.StaticHoldMaxDistance;
            }
        }
            private ushort? _staticHoldDistance;

        public byte? StaticHoldThreshold
        {
            get => _staticHoldThreshold;
            set
            {
                if (_staticHoldThreshold == value)
                    return;
                _staticHoldThreshold = value;
                var payload = GetPayload();
                // GetValueOrDefault writes 0 at offset 22 when the value is null.
                payload[22] = value.GetValueOrDefault();
                UpdatePayload(payload);
                // The bit is shared with StaticHoldDistance, so whichever of the two was assigned
                // last decides it.
                Mask = value.HasValue
                    ? Mask | Nav5Bitfield.StaticHoldMaxDistance
                    : Mask & ~Nav5Bitfield.StaticHoldMaxDistance;
            }
        }
            private byte? _staticHoldThreshold;

        /// <summary>
        /// Writes two little-endian bytes at offsets 20 and 21 and shares the TimeMask bit with
        /// TDop.
        /// </summary>
        public ushort? TAcc
        {
            get => _tAcc;
            set
            {
                if (_tAcc == value)
                    return;
                _tAcc = value;
                var payload = GetPayload();
                {
                    var temp = EndianAwareBitConverter.GetBytes(value ?? 0, Endianness.LittleEndian);
                    Array.Copy(temp, 0, payload, 20, 2);
                }
                UpdatePayload(payload);
                Mask = value.HasValue
                    ? Mask | Nav5Bitfield.TimeMask
                    : Mask & ~Nav5Bitfield.TimeMask;
            }
        }

            private ushort? _tAcc;

        /// <summary>
        /// Writes two little-endian bytes at offsets 16 and 17 and shares the TimeMask bit with
        /// TAcc.
        /// </summary>
        public ushort? TDop
        {
            get => _tDop;
            set
            {
                if (_tDop == value)
                    return;
                _tDop = value;
                var payload = GetPayload();
                {
                    var temp = EndianAwareBitConverter.GetBytes(value ?? 0, Endianness.LittleEndian);
                    Array.Copy(temp, 0, payload, 16, 2);
                }
                UpdatePayload(payload);
                Mask = value.HasValue
                    ? Mask | Nav5Bitfield.TimeMask
                    : Mask & ~Nav5Bitfield.TimeMask;
            }
        }
            private ushort? _tDop;

        public UbloxUtcStandard? UtcStandard
        {
            get => _utcStandard;
            set
            {
                if (_utcStandard == value)
                    return;
                _utcStandard = value;
                var payload = GetPayload();
                {
                    // Only the low byte of the enum's value, widened to short, is copied to offset
                    // 30; null writes 0.
                    var temp = EndianAwareBitConverter.GetBytes((short) (value ?? 0), Endianness.LittleEndian);
                    Array.Copy(temp, 0, payload, 30, 1);
                }
                UpdatePayload(payload);
                Mask = value.HasValue
                    ? Mask | Nav5Bitfield.Utc
                    : Mask & ~Nav5Bitfield.Utc;
            }
        }
            private UbloxUtcStandard? _utcStandard;



        #endregion
    }
}
