// Stands in for the host's CAN frame types (ELBELIA.Devices: CanData, PacketType, CAN errors and their event
// arguments) and the VCG frame builder. The stand-in CAN port passes these frames in memory between a device and
// the VCG emulator, so a frame keeps its fields (packet type, sender, receiver, command id, sequence, PDO index,
// data) rather than a wire encoding.
namespace ELBELIA.Devices
{
    /// <summary>Kinds of VCG CAN frames.</summary>
    public enum PacketType
    {
        /// <summary>Peer-to-peer command frames (command id, sequence number, data).</summary>
        Legacy,
        Nmt,
        TPDO1,
        TPDO2,
        TPDO3,
        TPDO4,
        RPDO1,
        RPDO2,
        Sdo,
        TransmitPDO2 = TPDO2,
    }

    public class CanData
    {
        /// <summary>A peer-to-peer command frame.</summary>
        public CanData(byte commandId, byte sequenceNumber, byte sender, byte receiver, byte[] data)
        {
            CommandId = commandId;
            SequenceNumber = sequenceNumber;
            Sender = sender;
            Receiver = receiver;
            Data = data ?? Array.Empty<byte>();
            PacketType = PacketType.Legacy;
        }

        /// <summary>A PDO/NMT frame: index is the PDO's index on the module.</summary>
        public CanData(byte index, byte sender, byte receiver, byte[] data, PacketType packetType)
        {
            Index = index;
            Sender = sender;
            Receiver = receiver;
            Data = data ?? Array.Empty<byte>();
            PacketType = packetType;
        }

        public byte CommandId { get; }
        public byte SequenceNumber { get; }
        public byte Sender { get; }
        public byte Receiver { get; }
        public byte Index { get; }
        public byte[] Data { get; }
        public PacketType PacketType { get; }

        public static CanData CreateNmtData(byte[] data, byte sender) => new(0, sender, 0, data, PacketType.Nmt);

        public static CanData CreateTpdo1Data(byte[] data, byte sender) => new(0, sender, 0, data, PacketType.TPDO1);

        public static CanData CreateRpdo1Data(byte[] data, byte receiver) => new(0, 0, receiver, data, PacketType.RPDO1);

        public override string ToString() =>
            $"{PacketType} {Sender}->{Receiver} cmd {CommandId} seq {SequenceNumber} idx {Index} [{Convert.ToHexString(Data)}]";
    }

    public class CanDataReceivedEventArgs : EventArgs
    {
        public CanDataReceivedEventArgs(CanData data) => Data = data;

        public CanData Data { get; }

        /// <summary>Set by the command that took the frame, so the others leave it.</summary>
        public bool Handled { get; set; }
    }

    public enum CanError
    {
        InvalidPacket,
        PortError,
        PortConnectionLost,
    }

    public class CanErrorReceivedEventArgs : EventArgs
    {
        public CanErrorReceivedEventArgs(CanError error, string? message = null)
        {
            Error = error;
            Message = message;
        }

        public CanError Error { get; }
        public string? Message { get; }
    }
}

namespace ELBELIA.Devices.VCG.Commands
{
    /// <summary>Builds a PDO frame byte by byte (the PDO index first, as the receiving commands read it).</summary>
    public sealed class CanDataBuilder
    {
        private readonly List<byte> _data = new();
        private readonly byte _index;
        private readonly byte _sender;
        private readonly PacketType _packetType;

        private CanDataBuilder(byte index, byte sender, PacketType packetType)
        {
            _index = index;
            _sender = sender;
            _packetType = packetType;
        }

        public static CanDataBuilder CreateTpdo2(byte index, byte sender) => new(index, sender, PacketType.TPDO2);

        public static CanDataBuilder CreateTpdo4(byte index, byte sender) => new(index, sender, PacketType.TPDO4);

        public CanDataBuilder AddByte(byte value)
        {
            _data.Add(value);
            return this;
        }

        public CanDataBuilder AddBytes(byte[] values)
        {
            _data.AddRange(values);
            return this;
        }

        /// <summary>The frame: its first data byte is the PDO index, the bytes added follow.</summary>
        public CanData Build() => new(_index, _sender, 0, new[] { _index }.Concat(_data).ToArray(), _packetType);
    }
}
