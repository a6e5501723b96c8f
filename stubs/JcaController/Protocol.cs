// Stand-in for the maker's device library (JcaController.Protocol): the device description enums
// and the disconnect packet, as far as the web service uses them.
namespace JcaController.Protocol
{
    /// <summary>Hardware revision reported by a device.</summary>
    public enum HardwareRevision { Unknown, RevA, RevB }

    /// <summary>Hardware platform reported by a device.</summary>
    public enum HardwarePlatform { Unknown, WindToolController, WindToolSensor }

    /// <summary>Active error flags of a device.</summary>
    [Flags]
    public enum ErrorSource { None = 0, Motor = 1, Sensor = 2, Communication = 4 }

    /// <summary>Last error a device reported.</summary>
    public enum LastError { None, Overcurrent, Undervoltage, Timeout }

    /// <summary>Accessories attached to a device.</summary>
    [Flags]
    public enum HardwareAccssories { None = 0, Display = 1, Keypad = 2 }

    /// <summary>
    /// Builds the packet that tells a device to release its port: start byte, address, disconnect
    /// command and a checksum over the three.
    /// </summary>
    public class DisconnectPacketFormatter
    {
        public const byte START_BYTE = 0x02;
        public const byte DISCONNECT_COMMAND = 0xD1;

        public byte[] Packet { get; private set; } = Array.Empty<byte>();

        public void CreatePacket(byte address)
        {
            Packet = new byte[] { START_BYTE, address, DISCONNECT_COMMAND, 0 };
        }

        public void CompletePacket()
        {
            Packet[3] = Checksum(Packet);
        }

        /// <summary>Sum of all bytes but the last, modulo 256.</summary>
        public static byte Checksum(byte[] packet)
        {
            return (byte)packet.Take(packet.Length - 1).Sum(x => x);
        }
    }
}
