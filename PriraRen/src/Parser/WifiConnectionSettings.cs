/*
 * Holds the Wifi enabled flag plus address and access point strings, which default to false and
 * null.
 */
using System;

namespace PriraRen.Parser
{
    public class WifiConnectionSettings
    {
        public Boolean Enabled { get; set; }
        public String Address { get; set; }
        public String AccessPoint { get; set; }
    }
}
