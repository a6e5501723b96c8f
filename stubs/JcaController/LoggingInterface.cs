// Stand-in for the maker's device library (JcaController.LoggingInterface): a UDP listener for the
// log lines devices send. A datagram is UTF-8 text "DeviceName|SerialNumber|ConnectionType|message".
using System.Net;
using System.Net.Sockets;
using System.Text;
using JcaController.Communication;

namespace JcaController.LoggingInterface
{
    /// <summary>Names the device a log line came from.</summary>
    public record DeviceIdentifier(string DeviceName, string SerialNumber, DeviceConnectionType ConnectionType);

    /// <summary>One received log line.</summary>
    public class DeviceLogEntry
    {
        public DateTime TimeStamp { get; set; }
        public string Message { get; set; } = "";
    }

    public interface ILogListener
    {
        void Start();
        /// <summary>Stops listening and clears the stored logs.</summary>
        void Stop();
        /// <summary>The device's entries received after the given time.</summary>
        List<DeviceLogEntry> GetLogsFromDevice(DeviceIdentifier device, DateTime lastRequested);
    }

    public class UdpLogListener : ILogListener
    {
        private readonly int _port;
        private readonly List<(DeviceIdentifier Device, DeviceLogEntry Entry)> _entries = new List<(DeviceIdentifier, DeviceLogEntry)>();
        private UdpClient? _client;

        public UdpLogListener(int port)
        {
            _port = port;
        }

        public void Start()
        {
            lock (_entries)
            {
                if (_client != null)
                {
                    return;
                }
                _client = new UdpClient(new IPEndPoint(IPAddress.Any, _port));
                _ = Receive(_client);
            }
        }

        public void Stop()
        {
            lock (_entries)
            {
                _client?.Dispose();
                _client = null;
                _entries.Clear();
            }
        }

        public List<DeviceLogEntry> GetLogsFromDevice(DeviceIdentifier device, DateTime lastRequested)
        {
            lock (_entries)
            {
                return _entries.Where(x => x.Device == device && x.Entry.TimeStamp > lastRequested).Select(x => x.Entry).ToList();
            }
        }

        /// <summary>Datagrams that are not of the form above are dropped.</summary>
        private async Task Receive(UdpClient client)
        {
            try
            {
                while (true)
                {
                    UdpReceiveResult datagram = await client.ReceiveAsync();
                    string[] parts = Encoding.UTF8.GetString(datagram.Buffer).Split('|', 4);
                    if (parts.Length == 4 && Enum.TryParse(parts[2], out DeviceConnectionType type))
                    {
                        lock (_entries)
                        {
                            _entries.Add((new DeviceIdentifier(parts[0], parts[1], type), new DeviceLogEntry { TimeStamp = DateTime.Now, Message = parts[3].TrimEnd('\n') }));
                        }
                    }
                }
            }
            catch (ObjectDisposedException)
            {
            }
            catch (SocketException)
            {
            }
        }
    }
}
