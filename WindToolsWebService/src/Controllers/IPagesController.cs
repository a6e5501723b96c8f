/*
 * Declares page-level server state: the client's last ping time, version info and the adjustable
 * log level. It also declares switches for TCP and serial device enumeration, and adds or removes
 * individual polled serial devices by name, with a bool reporting success.
 */
using WindToolsWebService.Models;
using WindToolsService.Common;
using WindToolsWebService.Models.DeviceEnumerationModels;

namespace WindToolsWebService.Controllers
{
    public interface IPagesController
    {
        /// <summary>
        /// A simple tally of the last time the client pinged the server
        /// </summary>
        public DateTime LastPing { get; set; }

        public VersionInfo Version { get; }

        public LogLevelModel LevelSwitch { get; set; }

        public bool AddPolledSerialDevice(string deviceToAdd);

        public bool RemovePolledDevice(string deviceToRemove);

        public bool GetTcpEnumerationStatus();

        public SerialEnumerationModel GetSerialEnumerationStatus();

        public void SetTcpEnumerationStatus(bool isEnabled);

        public void SetSerialEnumerationStatus(bool allSerialEnabled);

        public void NewConnection();
    }
}
