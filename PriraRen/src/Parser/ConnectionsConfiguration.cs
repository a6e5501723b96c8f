/*
 * Groups connection options; the constructor turns USB on, while J1939 stays false and Wifi stays
 * null unless assigned.
 */
namespace PriraRen.Parser
{
    public class ConnectionsConfiguration
    {
        public bool EnableUsb { get; set; }

        public bool EnableJ1939 { get; set; }

        public WifiConnectionSettings Wifi { get; set; }

        public ConnectionsConfiguration()
        {
            EnableUsb = true;
        }
    }
}
