// Stand-in for the maker's device library (JcaController.Communication). The devices are not real:
// they are simulated in-process from devices.json, and the connection manager derives which of
// them are connected from its enumeration switches.
using Common.Tools;
using JcaController.Communication.Serial;
using JcaController.FileOperations.Common;
using JcaController.Protocol;
using JcaController.Reprogramming;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JcaController.Communication
{
    /// <summary>How a device is connected.</summary>
    public enum DeviceConnectionType { Serial, TCP, BluetoothClassic, J1939 }

    /// <summary>Which Bluetooth Classic devices manual management connects.</summary>
    public enum BluetoothClassicConnectionFilter { None, PairedDevices }

    /// <summary>A TCP device the service expects to find.</summary>
    public class TcpDeviceConnectionInfo
    {
        public string Address { get; set; } = "";
    }

    /// <summary>A Bluetooth Classic device paired with this machine.</summary>
    public class BluetoothClassicDeviceInfo
    {
        public string Name { get; set; } = "";
        public string Address { get; set; } = "";
    }

    /// <summary>What a device reports about itself.</summary>
    public class DeviceInformation
    {
        public string DeviceName { get; set; } = "";
        public string SerialNumber { get; set; } = "";
        public HardwareRevision HardwareRevision { get; set; }
        public uint? PartNumber { get; set; }
        public string ApplicationSoftwareVersion { get; set; } = "";
        public HardwarePlatform HardwarePlatform { get; set; }
        public bool IsVerbose { get; set; }
        public string BranchName { get; set; } = "";
        public string PfwSoftwareVersion { get; set; } = "";
        public string PfwBranchName { get; set; } = "";
        public ErrorSource ActiveErrors { get; set; }
        public LastError LastErrorCode { get; set; }
        public string BootloaderVersion { get; set; } = "";
        public HardwareAccssories HardwareAccessories { get; set; }
        public byte CommunicationModulesCount { get; set; }
        public string CommunicationModule1Version { get; set; } = "";
        public string CommunicationModule2Version { get; set; } = "";
        public string CommunicationModule3Version { get; set; } = "";
        public string CommunicationModule4Version { get; set; } = "";

        public string GetHardwarePlatformString()
        {
            return HardwarePlatform.ToString();
        }
    }

    /// <summary>A connection to one device.</summary>
    public interface IDeviceConnection
    {
        DeviceInformation DeviceInformation { get; }
        DeviceConnectionType ConnectionType { get; }
        DateTime LastReceived { get; }
        bool IsSlave { get; }
        byte Address { get; }
        void Send(byte[] packet);
        void Close();
    }

    /// <summary>A device reached through another one (a J1939 slave).</summary>
    public interface IDeviceSlaveConnection : IDeviceConnection
    {
        IDeviceConnection MasterConnection { get; }
    }

    /// <summary>
    /// A simulated device: its identity, parameter values, files and firmware image live in memory.
    /// </summary>
    public class DeviceConnection : IDeviceConnection
    {
        private static readonly Lazy<List<DeviceConnection>> _simulated = new Lazy<List<DeviceConnection>>(Load);

        public DeviceInformation DeviceInformation { get; set; } = new DeviceInformation();
        public DeviceConnectionType ConnectionType { get; set; }
        public DateTime LastReceived { get; set; } = DateTime.Now;
        public virtual bool IsSlave => false;
        public byte Address { get; set; }
        /// <summary>Network address of a TCP device.</summary>
        public string TcpAddress { get; set; } = "";
        /// <summary>Address of a paired Bluetooth Classic device.</summary>
        public string BluetoothAddress { get; set; } = "";
        public List<SlaveDeviceConnection> Slaves { get; set; } = new List<SlaveDeviceConnection>();
        /// <summary>Parameter values by id, as text.</summary>
        public Dictionary<uint, string> Parameters { get; set; } = new Dictionary<uint, string>();
        /// <summary>Files by name, as text in devices.json.</summary>
        [JsonProperty("Files")]
        public Dictionary<string, string> InitialFiles { get; set; } = new Dictionary<string, string>();
        [JsonIgnore]
        public Dictionary<string, (byte[] Data, DateTime Timestamp)> Files { get; } = new Dictionary<string, (byte[] Data, DateTime Timestamp)>();
        [JsonIgnore]
        public byte[]? FirmwareImage { get; set; }
        [JsonIgnore]
        public bool IsClosed { get; set; }
        [JsonIgnore]
        public bool DisconnectReceived { get; private set; }

        /// <summary>Every simulated device, masters before their slaves, in the order of devices.json.</summary>
        public static List<DeviceConnection> Simulated => _simulated.Value;

        /// <summary>Takes a disconnect packet addressed to this device; other packets are ignored.</summary>
        public void Send(byte[] packet)
        {
            if (packet.Length == 4 && packet[0] == DisconnectPacketFormatter.START_BYTE && packet[1] == Address
                && packet[2] == DisconnectPacketFormatter.DISCONNECT_COMMAND && packet[3] == DisconnectPacketFormatter.Checksum(packet))
            {
                DisconnectReceived = true;
            }
        }

        public void Close()
        {
            IsClosed = true;
        }

        private static List<DeviceConnection> Load()
        {
            var devices = new List<DeviceConnection>();
            foreach (JToken token in JArray.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "devices.json"))))
            {
                DeviceConnection device = (string?)token["ConnectionType"] == nameof(DeviceConnectionType.Serial)
                    ? token.ToObject<SerialDeviceConnection>()! : token.ToObject<DeviceConnection>()!;
                devices.Add(device);
                foreach (SlaveDeviceConnection slave in device.Slaves)
                {
                    slave.MasterConnection = device;
                    slave.ConnectionType = DeviceConnectionType.J1939;
                    devices.Add(slave);
                }
            }
            foreach (DeviceConnection device in devices)
            {
                foreach (var file in device.InitialFiles)
                {
                    device.Files[file.Key] = (System.Text.Encoding.UTF8.GetBytes(file.Value), DateTime.Now);
                }
            }
            return devices;
        }
    }

    /// <summary>A simulated J1939 slave, reached through its master.</summary>
    public class SlaveDeviceConnection : DeviceConnection, IDeviceSlaveConnection
    {
        public override bool IsSlave => true;
        [JsonIgnore]
        public IDeviceConnection MasterConnection { get; set; } = null!;
    }

    /// <summary>Starts, stops and steers device enumeration.</summary>
    public interface IDeviceConnectionManager
    {
        void Start();
        void StopNoWait();
        void UpdateSerialPolledDevices(bool arePortsManuallyManaged, List<string> portsList);
        void StartSerial();
        void StopSerial();
        void StartTCP();
        void StopTCP();
        /// <summary>The devices connected now.</summary>
        List<IDeviceConnection> ConnectedDevices { get; }
        /// <summary>Manual management; a null list leaves that connection type to enumeration.</summary>
        void ManageDevices(bool manuallyManage, List<string>? serialPorts, List<TcpDeviceConnectionInfo>? tcpDevices, List<byte>? j1939Addresses, BluetoothClassicConnectionFilter bluetoothFilter);
        IList<BluetoothClassicDeviceInfo> GetPairedBluetoothClassicDevices();
    }

    /// <summary>
    /// Simulated enumeration: the connected devices follow the running, serial and TCP switches, the
    /// polled serial ports, the expected TCP devices and manual management.
    /// </summary>
    public class DeviceConnectionManager : IDeviceConnectionManager
    {
        private readonly object _lock = new object();
        private readonly List<TcpDeviceConnectionInfo> _expectedTcpDevices;
        private bool _running, _serial, _tcp, _serialPortsManual, _manual;
        private List<string> _serialPorts = new List<string>();
        private List<string>? _managedSerialPorts;
        private List<TcpDeviceConnectionInfo>? _managedTcpDevices;
        private List<byte>? _managedJ1939;
        private BluetoothClassicConnectionFilter _bluetoothFilter;

        public DeviceConnectionManager(List<TcpDeviceConnectionInfo> expectedTcpDevices)
        {
            _expectedTcpDevices = expectedTcpDevices;
        }

        public void Start() { lock (_lock) _running = true; }
        public void StopNoWait() { lock (_lock) _running = false; }
        public void StopSerial() { lock (_lock) _serial = false; }
        public void StartTCP() { lock (_lock) _tcp = true; }
        public void StopTCP() { lock (_lock) _tcp = false; }

        /// <summary>Starting serial enumeration reopens serial ports closed since.</summary>
        public void StartSerial()
        {
            lock (_lock)
            {
                _serial = true;
                DeviceConnection.Simulated.ForEach(x => x.IsClosed = false);
            }
        }

        public void UpdateSerialPolledDevices(bool arePortsManuallyManaged, List<string> portsList)
        {
            lock (_lock)
            {
                _serialPortsManual = arePortsManuallyManaged;
                _serialPorts = new List<string>(portsList);
            }
        }

        public void ManageDevices(bool manuallyManage, List<string>? serialPorts, List<TcpDeviceConnectionInfo>? tcpDevices, List<byte>? j1939Addresses, BluetoothClassicConnectionFilter bluetoothFilter)
        {
            lock (_lock)
            {
                _manual = manuallyManage;
                _managedSerialPorts = serialPorts;
                _managedTcpDevices = tcpDevices;
                _managedJ1939 = j1939Addresses;
                _bluetoothFilter = bluetoothFilter;
            }
        }

        public List<IDeviceConnection> ConnectedDevices
        {
            get
            {
                lock (_lock)
                {
                    var connected = new List<IDeviceConnection>();
                    foreach (DeviceConnection device in DeviceConnection.Simulated)
                    {
                        if (_running && !device.IsClosed && IsConnected(device, connected))
                        {
                            device.LastReceived = DateTime.Now;
                            connected.Add(device);
                        }
                    }
                    return connected;
                }
            }
        }

        /// <summary>Masters come before their slaves, so a slave's master is already decided.</summary>
        private bool IsConnected(DeviceConnection device, List<IDeviceConnection> connectedSoFar)
        {
            switch (device)
            {
                case SlaveDeviceConnection slave:
                    return connectedSoFar.Contains(slave.MasterConnection)
                        && (!_manual || _managedJ1939 == null || _managedJ1939.Contains(slave.Address));
                case SerialDeviceConnection serial:
                    return _serial && (!_serialPortsManual || _serialPorts.Contains(serial.PortName))
                        && (!_manual || _managedSerialPorts == null || _managedSerialPorts.Contains(serial.PortName));
            }
            switch (device.ConnectionType)
            {
                case DeviceConnectionType.TCP:
                    var tcpDevices = _manual && _managedTcpDevices != null ? _managedTcpDevices : _expectedTcpDevices;
                    return _tcp && tcpDevices.Any(x => x.Address == device.TcpAddress);
                case DeviceConnectionType.BluetoothClassic:
                    return _manual && _bluetoothFilter == BluetoothClassicConnectionFilter.PairedDevices;
                default:
                    return false;
            }
        }

        public IList<BluetoothClassicDeviceInfo> GetPairedBluetoothClassicDevices()
        {
            return DeviceConnection.Simulated.Where(x => x.ConnectionType == DeviceConnectionType.BluetoothClassic)
                .Select(x => new BluetoothClassicDeviceInfo { Name = x.DeviceInformation.DeviceName, Address = x.BluetoothAddress }).ToList();
        }
    }

    /// <summary>Lists the serial ports present on this machine: those of the simulated serial devices.</summary>
    public class SerialPortsFactory
    {
        public SerialPortsFactory(ILogProvider logProvider)
        {
        }

        public List<string> AvailableSerialPorts()
        {
            return DeviceConnection.Simulated.OfType<SerialDeviceConnection>().Select(x => x.PortName).ToList();
        }
    }

    /// <summary>Hands out the workers that operate on a device.</summary>
    public interface IWorkerFactory
    {
        IFileService GetFileOperationService(IDeviceConnection device);
        IReprogrammer? GetReprogrammer();
    }

    /// <summary>Workers for the simulated devices.</summary>
    public class WorkerFactory : IWorkerFactory
    {
        public IFileService GetFileOperationService(IDeviceConnection device)
        {
            return new FileService((DeviceConnection)device);
        }

        public IReprogrammer? GetReprogrammer()
        {
            return new Reprogrammer();
        }
    }
}

namespace JcaController.Communication.Serial
{
    /// <summary>A simulated device on a serial port.</summary>
    public class SerialDeviceConnection : DeviceConnection
    {
        public string PortName { get; set; } = "";
    }
}
