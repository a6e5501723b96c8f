using Common.Logging;
using WindToolsWebService.Models;
using JcaController.Communication;
using WindToolsService.Common;
using JcaController.Parameters;
using Newtonsoft.Json;
using System;
using Common.Tools;
using Common.Tools.Background;
using WindToolsWebService.Models.DeviceEnumerationModels;

namespace WindToolsWebService.Controllers
{
    /// <summary>
    /// Owns the enumeration on/off state, which follows client pings, and applies the serial and
    /// TCP enumeration settings stored in files.
    /// </summary>
    public class PagesController : IPagesController
    {
        /// <summary>
        /// Guards _isEnumerating, the start/stop calls on the device connection manager and the
        /// read, change and write of the serial settings file, so the poll thread and request
        /// threads do not interleave them.
        /// </summary>
        private readonly Object _lock = new Object();

        /// <summary>
        /// A client that has not pinged for longer than this many seconds is treated as gone.
        /// </summary>
        private const int PAGE_TIMEOUT_SEC = 8;
        private IBackgroundPoll _poller;
        private TimeSpan _timeout;

        private IDeviceConnectionManager _deviceConnectionManager;
        private IParameterGetSetEngine _parameterGetSetEngine;
        private ILog _logger;
        /// <summary>
        /// Starts true because enumeration is assumed to be running when the service starts, so the
        /// first timeout stops it.
        /// </summary>
        private bool _isEnumerating = true;
        private SerilogProvider _serilogProvider;
        private SerialPortsFactory _serialPortsFactory;
        private LogLevelModel _levelSwitch;

        public PagesController(IBackgroundPollFactory pollFactory, IDeviceConnectionManager deviceConnectionManager, IParameterGetSetEngine parameterGetSetEngine, VersionInfo versionInfo, ILogProvider logProvider)
        {
            LastPing = DateTime.Now;
            Version = versionInfo;
            // The cast throws if the injected provider is not a SerilogProvider, because the level
            // switch is needed below.
            _serilogProvider = (SerilogProvider)logProvider;
            _levelSwitch = new LogLevelModel() { LogLevel = _serilogProvider.LevelSwitch.MinimumLevel };
            _logger = logProvider.GetLogger<PagesController>();

            _timeout = new TimeSpan(0, 0, PAGE_TIMEOUT_SEC);
            _deviceConnectionManager = deviceConnectionManager;
            _parameterGetSetEngine = parameterGetSetEngine;

            //Setup polling to check the client's last ping
            _poller = pollFactory.GetNewBackgroundPoll(5000);
            _poller.PollMethod = CheckLastPing;
            _poller.StartPolling();

            _serialPortsFactory = new SerialPortsFactory(logProvider);
        }

        /// <summary>
        /// The returned bool is false only on the call that stops enumeration. Exactly 8 s since
        /// the last ping matches neither branch, so the state is left as it is.
        /// </summary>
        private Boolean CheckLastPing()
        {
            lock (_lock)
            {
                //If the client has disconnected and enumeration is currently on, turn it off
                if (DateTime.Now.Subtract(LastPing) > _timeout && _isEnumerating)
                {
                    _isEnumerating = false;
                    // The NoWait stops are used so the caller does not block while holding _lock.
                    _parameterGetSetEngine.StopNoWait();
                    _deviceConnectionManager?.StopNoWait();

                    _logger.Info("Device Enumerator Stopped");
                    return false;
                }
                //Otherwise restart enumeration
                else if (DateTime.Now.Subtract(LastPing) < _timeout && !_isEnumerating)
                {
                    _isEnumerating = true;
                    _deviceConnectionManager.Start();

                    //reread the enumeration status in case the file was changed before the client re-pinged the server
                    GetSerialEnumerationStatus();
                    GetTcpEnumerationStatus();

                    _logger.Info("Device Enumerator Restarted");
                    return true;
                }
            }

            return true;
        }

        /// <summary>
        /// Resumes enumeration right away when a client connects, instead of waiting for the next
        /// poll tick. It does nothing if enumeration is already running.
        /// </summary>
        public void NewConnection()
        {
            lock (_lock)
            {
                if (!_isEnumerating)
                {
                    _isEnumerating = true;
                    _deviceConnectionManager.Start();

                    //reread the enumeration status in case the file was changed before the client re-pinged the server
                    GetSerialEnumerationStatus();
                    GetTcpEnumerationStatus();

                    _logger.Info("Device Enumerator Restarted");
                }
            }
        }

        /// <summary>
        /// A simple tally of the last time the client pinged the server
        /// </summary>
        public DateTime LastPing { get; set; }

        public VersionInfo Version { get; private set; }

        public LogLevelModel LevelSwitch
        {
            get
            {
                return _levelSwitch;
            }

            // Changes the live Serilog minimum level as well as the stored model. A null value
            // throws on the last line after the field has been replaced.
            set
            {
                _logger.Info($"Changing log level to {value?.LogLevel} from {_levelSwitch?.LogLevel}");
                _levelSwitch = value;
                _serilogProvider.LevelSwitch.MinimumLevel = _levelSwitch.LogLevel;
            }
        }

        /// <summary>
        /// Any read or parse failure is logged and returns a new model with its default values, so
        /// callers can read its members.
        /// </summary>
        private T ReadEnumerationModelFile<T>(String filePath) where T : new()
        {
            // If read was to fail due to an exception, or the file holds no model, this returns a new T
            T model = new T();
            try
            {
                String jsonStringModel = File.ReadAllText(filePath);
                model = JsonConvert.DeserializeObject<T>(jsonStringModel) ?? model;
            }
            catch (Exception e)
            {
                if (e is IOException || e is JsonException)
                {
                    _logger.Warn($"{typeof(T)} IO or Json exception while reading enumeration status");
                }
                else
                {
                    _logger.Warn($"{typeof(T)} Exception while reading enumeration status");
                }
            }
            return model;
        }

        /// <summary>
        /// Writes the new serial devices list to file, reads the new tcp and serial status and manages the devices based on the new status
        /// </summary>
        /// <param name="deviceToAdd">The serial device to add to the serial polled devices list</param>
        /// <returns>True if the device was successfully added to the serial polled devices list, false otherwise</returns>
        public bool AddPolledSerialDevice(string deviceToAdd)
        {
            lock (_lock)
            {
                bool wasDeviceAdded = false;

                // Read the serial enumeration status file
                SerialEnumerationModel serialEnumerationStatus = ReadEnumerationModelFile<SerialEnumerationModel>(FilePaths.SERIAL_ENUMERATION_MODEL_PATH);

                // A port that is already listed is not written again, and the call returns false.
                if (!serialEnumerationStatus.SerialPortsList.Contains(deviceToAdd))
                {
                    // Only ports that the system reports as present can be added.
                    if (_serialPortsFactory.AvailableSerialPorts().Contains(deviceToAdd))
                    {
                        serialEnumerationStatus.SerialPortsList.Add(deviceToAdd);
                        // The file is written before enumeration is applied, so a later reread matches
                        // what is being polled.
                        File.WriteAllText(FilePaths.SERIAL_ENUMERATION_MODEL_PATH, JsonConvert.SerializeObject(serialEnumerationStatus));

                        ManageSerialEnumeration(serialEnumerationStatus);
                        wasDeviceAdded = true;
                    }
                }

                return wasDeviceAdded;
            }
        }


        /// <summary>
        /// Writes the new serial devices list to file, reads the new tcp and serial status and manages the devices based on the new status
        /// </summary>
        /// <param name="deviceToRemove">The serial device to remove from the serial polled devices list</param>
        /// <returns>True if the device was successfully removed from the serial polled devices list, false otherwise</returns>
        public bool RemovePolledDevice(string deviceToRemove)
        {
            lock (_lock)
            {
                bool wasDeviceRemoved = false;

                // Read the serial enumeration status file
                SerialEnumerationModel serialEnumerationStatus = ReadEnumerationModelFile<SerialEnumerationModel>(FilePaths.SERIAL_ENUMERATION_MODEL_PATH);

                if (serialEnumerationStatus.SerialPortsList.Contains(deviceToRemove))
                {
                    serialEnumerationStatus.SerialPortsList.Remove(deviceToRemove);
                    File.WriteAllText(FilePaths.SERIAL_ENUMERATION_MODEL_PATH, JsonConvert.SerializeObject(serialEnumerationStatus));

                    ManageSerialEnumeration(serialEnumerationStatus);
                    wasDeviceRemoved = true;
                }

                return wasDeviceRemoved;
            }
        }

        /// <summary>
        /// Converts the passed serial ports list to a list and uses it to call the device connection manager to manage what ports should be polled
        /// </summary>
        /// <param name="arePortsManuallyManaged">If the serial ports are being manually managed</param>
        /// <param name="portsList">List of serial ports to be managed if arePortsManuallyManaged is true</param>
        private void UpdateSerialPortsList(bool arePortsManuallyManaged, List<String> portsList)
        {
            lock (_lock)
            {
                _deviceConnectionManager.UpdateSerialPolledDevices(arePortsManuallyManaged, portsList);

                if (arePortsManuallyManaged)
                {
                    // Manual mode with an empty list stops serial polling altogether, rather than
                    // starting it with nothing to poll.
                    if (portsList.Count == 0)
                    {
                        //manual management with no devices, stop polling serial ports
                        _deviceConnectionManager.StopSerial();
                    }
                    else
                    {
                        _deviceConnectionManager.StartSerial();
                    }
                }
                else
                {
                    // In automatic mode all serial ports are enumerated, so serial polling is
                    // always started.
                    _deviceConnectionManager.StartSerial();
                }
            }
        }

        /// <summary>
        /// Tells the device connection manager to enable or disable TCP Enumeration
        /// </summary>
        /// <param name="isEnabled">True to enable TCP Enumeration, false to disable it</param>
        private void ManageTcpEnumeration(Boolean isEnabled)
        {
            lock (_lock)
            {
                if (isEnabled)
                {
                    _deviceConnectionManager.StartTCP();
                }
                else
                {
                    _deviceConnectionManager.StopTCP();
                }
            }
        }

        /// <summary>
        /// Interprets the serial enumeration model to determine if all serial ports should enumerated or manage the selected serial ports
        /// </summary>
        /// <param name="model">The serial enumeration model to interpret that dictates enumeration behavior</param>
        private void ManageSerialEnumeration(SerialEnumerationModel model)
        {
            // AllSerialEnabled overrides the stored port list. The list is kept in the file but an
            // empty list is passed on.
            if (model.AllSerialEnabled)
            {
                UpdateSerialPortsList(false, new List<String>());
            }
            else
            {
                UpdateSerialPortsList(true, model.SerialPortsList);
            }
        }

        /// <summary>
        /// Reading the status also applies it, so calling it from the UI re-syncs enumeration with
        /// the file.
        /// </summary>
        public Boolean GetTcpEnumerationStatus()
        {
            TcpEnumerationModel model = ReadEnumerationModelFile<TcpEnumerationModel>(FilePaths.TCP_ENUMERATION_MODEL_PATH);
            ManageTcpEnumeration(model.IsEnabled);
            return model.IsEnabled;
        }

        public SerialEnumerationModel GetSerialEnumerationStatus()
        {
            SerialEnumerationModel model = ReadEnumerationModelFile<SerialEnumerationModel>(FilePaths.SERIAL_ENUMERATION_MODEL_PATH);
            ManageSerialEnumeration(model);
            return model;
        }

        /// <summary>
        /// Reads, changes and writes the file back so that the port list stored beside the flag is
        /// kept.
        /// </summary>
        public void SetSerialEnumerationStatus(bool allSerialEnabled)
        {
            lock (_lock)
            {
                SerialEnumerationModel model = ReadEnumerationModelFile<SerialEnumerationModel>(FilePaths.SERIAL_ENUMERATION_MODEL_PATH);
                model.AllSerialEnabled = allSerialEnabled;
                File.WriteAllText(FilePaths.SERIAL_ENUMERATION_MODEL_PATH, JsonConvert.SerializeObject(model));
                ManageSerialEnumeration(model);
            }
        }

        public void SetTcpEnumerationStatus(bool isTcpEnabled)
        {
            TcpEnumerationModel model = ReadEnumerationModelFile<TcpEnumerationModel>(FilePaths.TCP_ENUMERATION_MODEL_PATH);
            model.IsEnabled = isTcpEnabled;
            File.WriteAllText(FilePaths.TCP_ENUMERATION_MODEL_PATH, JsonConvert.SerializeObject(model));
            ManageTcpEnumeration(model.IsEnabled);
        }
    }
}
