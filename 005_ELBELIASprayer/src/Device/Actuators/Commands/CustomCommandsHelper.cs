/*
 * Packs CAN message identities into int command keys. The message kind (NMT 1, SDO 2, TPDO 3, RPDO
 * 4) sits in bits 24 and up. For PDOs, the CANopen COB-ID (function base plus node) is shifted
 * left 8 bits, with the PDO index in the low byte. For NMT and SDO, the node ID sits in bits 16–23
 * and the SDO index in the low 16 bits. Example: GetTpdo1CommandKey(0x40) gives 0x180+0x40=0x1C0,
 * so the key is 0x03000000+0x1C000+0 = 0x0301C000.
 */
namespace ELBELIA.Sprayer.Device.Actuators.Commands;

using Devices;
using Devices.VCG;
using Devices.VCG.Commands;
using Sensors;

/// <summary>
/// Actuator module custom commands helper
/// </summary>
public static class CustomCommandsHelper
{
    private const int BitsPerHexDigit = 0x4;
    private const int NmtKeyPrefix = 1;
    private const int RpdoKeyPrefix = 4;
    private const int SdoKeyPrefix = 2;
    private const int TpdoKeyPrefix = 3;

    public static int GetErrorCommandKey(byte nodeId)
    {
        // The error key uses the TPDO prefix with base 0x80, so node 0x40 maps to 0x0300C000.
        return GetTpdoCommandKey((ushort)(0x80 + nodeId), 0x0);
    }

    public static int GetNmtCommandKey(byte nodeId)
    {
        return (NmtKeyPrefix << (BitsPerHexDigit * 6)) + (nodeId << 0x10);
    }

    public static int GetRpdo1CommandKey(byte nodeId)
    {
        return GetRpdoCommandKey((ushort)(0x200 + nodeId), 0);
    }

    public static int GetRpdo2CommandKey(byte nodeId, byte pdoIndex)
    {
        return GetRpdoCommandKey((ushort)(0x300 + nodeId), pdoIndex);
    }

    public static int GetRpdo3CommandKey(byte nodeId, byte pdoIndex)
    {
        return GetRpdoCommandKey((ushort)(0x400 + nodeId), pdoIndex);
    }

    public static int GetRpdo4CommandKey(byte nodeId, byte pdoIndex)
    {
        return GetRpdoCommandKey((ushort)(0x500 + nodeId), pdoIndex);
    }

    private static int GetRpdoCommandKey(ushort pdoReceive, byte pdoIndex)
    {
        // The largest COB-ID, 0x57F, shifted by 8 stays below bit 24, so no field overlaps the
        // prefix.
        return (RpdoKeyPrefix << (BitsPerHexDigit * 6)) + (pdoReceive << (BitsPerHexDigit * 2)) + pdoIndex;
    }

    public static int GetSdoCommandKey(byte nodeId, short sdoIndex)
    {
        return (SdoKeyPrefix << (BitsPerHexDigit * 6)) + (nodeId << 0x10) + sdoIndex;
    }

    public static int GetTpdo1CommandKey(byte nodeId)
    {
        return GetTpdoCommandKey((ushort)(0x180 + nodeId), 0x0);
    }

    public static int GetTpdo2CommandKey(byte nodeId, byte pdoIndex)
    {
        return GetTpdoCommandKey((ushort)(0x280 + nodeId), pdoIndex);
    }

    public static int GetTpdo3CommandKey(byte nodeId, byte pdoIndex)
    {
        return GetTpdoCommandKey((ushort)(0x380 + nodeId), pdoIndex);
    }
    public static int GetTpdo4CommandKey(byte nodeId, byte pdoIndex)
    {
        return GetTpdoCommandKey((ushort)(0x480 + nodeId), pdoIndex);
    }

    private static int GetTpdoCommandKey(ushort pdoTransmit, byte pdoIndex)
    {
        return (TpdoKeyPrefix << (BitsPerHexDigit * 6)) + (pdoTransmit << (BitsPerHexDigit * 2)) + pdoIndex;
    }
}
