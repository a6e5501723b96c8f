using Common.Logging;
using WindToolsWebService.Models;
using JcaController.Communication;
using JcaController.Communication.Serial;
using JcaController.Protocol;
using Common.Tools;

namespace WindToolsWebService.Controllers
{
    public class TerminalAccessController : ITerminalAccessController
    {
        private ILog _logger;
        private List<TcpDeviceConnectionInfo> _expectedTcpDevices;

        public TerminalAccessController(List<TcpDeviceConnectionInfo> expectedTcpDevices, ILogProvider logProvider)
        {
            _logger = logProvider.GetLogger<TerminalAccessController>();
            _expectedTcpDevices = expectedTcpDevices;
        }

        /// <summary>
        /// Releases the device from its current use and configures its port for putty to utilize
        /// </summary>
        /// <param name="device">The device to release</param>
        /// <returns>An object containing the port that putty terminal will use, and if the device was successfully configured</returns>
        public TerminalAccessModel ReleaseTerminal(IDeviceConnection device)
        {
            TerminalAccessModel model = new TerminalAccessModel() { Success = false };

            // A serial device has a disconnect packet sent and its port closed, so the terminal
            // can open the same COM port.
            if (device.ConnectionType == DeviceConnectionType.Serial)
            {
                SerialDeviceConnection serialDevice = (SerialDeviceConnection)device;
                model.PuttyAddress = serialDevice.PortName;

                DisconnectPacketFormatter packetFormatter = new DisconnectPacketFormatter();
                packetFormatter.CreatePacket(device.Address);
                packetFormatter.CompletePacket();
                device.Send(packetFormatter.Packet);

                device.Close();

                model.Success = true;
            }
            else if (device.ConnectionType == DeviceConnectionType.TCP)
            {
                // TCP devices are not closed. The terminal always uses port 2001 on the first
                // expected TCP device, whichever TCP device is passed in, and the list must not be
                // empty.
                model.PuttyAddress = _expectedTcpDevices[0].Address + ":2001";
                model.Success = true;
            }

            return model;
        }
    }
}
