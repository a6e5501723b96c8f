/*
 * Pairs a name with a one-byte hardware revision, so revisions range 0 to 255.
 */
namespace PriraRen.Parser
{
    public class DeviceNameMapping
    {
        public string Name { get; set; }
        public byte HardwareRevision { get; set; }
    }
}
