using JcaController.Communication;
using JcaController.Parameters;
using JcaController.Protocol;
using System;
using System.Linq;
using System.Text;
using System.Text.Json.Serialization;

namespace WindToolsWebService.Models
{
    /// <summary>
    /// Snapshot of a connected device sent to the web front end; the enum fields serialize as names
    /// under System.Text.Json.
    /// </summary>
    public class DeviceConnectionModel
    {
        public string DeviceName { get; set; }
        public string SerialNumber { get; set; }
        public uint ControllerIndex { get; set; }
        /// <summary>
        /// The type of connection that was made, this corresponds to the interface in which communcations occured across to the device.
        /// </summary>
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public DeviceConnectionType ConnectionType { get; set; }
        /// <summary>
        /// The hardwareversion of the device connection. This can be used to understand capabilities or expectations of a device.
        /// </summary>
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public HardwareRevision HardwareRevision { get; set; }
        /// <summary>
        /// The window lift project number, eg 480056, this value can be used to determine capabilities or application requirements.
        /// </summary>
        public uint? SoftwarePartNumber { get; set; }
        /// <summary>
        /// The version of application software running on the device.
        /// </summary>
        public string SoftwareVersion { get; set; }
        /// <summary>
        /// The common name of the hardware, eg. CUBA ED1
        /// </summary>
        public string HardwarePlatform { get; set; }
        /// <summary>
        /// The Numerical representation of the PlatformId
        /// </summary>
        public int HardwarePlatformId { get; set; }
        /// <summary>
        /// Last time data was received from a device
        /// </summary>
        public DateTime LastReceivedData {  get; set; }
        /// <summary>
        /// The J1939 address of the device
        /// </summary>
        public byte Address { get; set; }
        /// <summary>
        /// Unique guid that can be used to confirm that we are still communicating with the same device
        /// </summary>
        public string Guid { get; set; }
        /// <summary>
        /// Whether the device is a slave to another device or not
        /// </summary>
        public bool IsSlave { get; set; }
        /// <summary>
        /// If this device is a slave device, the associated guid that is returned can be matched to the master device
        /// for more information
        /// </summary>
        public string MasterGuid { get; set; }

        #region Verbose device properties
        /// <summary>
        /// Indicates whether the following verbose information is valid
        /// </summary>
        public bool IsVerbose { get; set; }
        /// <summary>
        /// Internal development information, returns the Git build branch that the software was built from
        /// </summary>
        public string BranchName { get; set; }
        /// <summary>
        /// Pfw software version loaded onto the device
        /// </summary>
        public string PfwSoftwareVersion { get; set; }
        /// <summary>
        /// Internal development information, returns the Git build branch that the pfw software was built from
        /// </summary>
        public string PfwBranchName { get; set; }
        /// <summary>
        /// Describes any active errors on the device
        /// </summary>
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public ErrorSource ActiveErrors { get; set; }
        /// <summary>
        /// Describes the last error that occured on the device
        /// </summary>
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public LastError LastErrorCode { get; set; }
        /// <summary>
        /// Bootloader version loaded onto the device
        /// </summary>
        public string BootloaderVersion { get; set; }
        /// <summary>
        /// Hardware attached to the device
        /// </summary>
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public HardwareAccssories HardwareAccessories { get; set; }
        /// <summary>
        /// Number of communication modules attached to a device
        /// </summary>
        public byte CommunicationModulesCount { get; set; }
        /// <summary>
        /// Version of PFW running on the first attached communications module
        /// </summary>
        public string CommunicationModule1Version { get; set; }
        /// <summary>
        /// Version of PFW running on the second attached communcations module
        /// </summary>
        public string CommunicationModule2Version { get; set; }
        /// <summary>
        /// Version of PFW running on the third attached communcations module
        /// </summary>
        public string CommunicationModule3Version { get; set; }
        /// <summary>
        /// Version of PFW running on the fourth attached communcations module
        /// </summary>
        public string CommunicationModule4Version { get; set; }
        #endregion

        /// <summary>
        /// Builds the model from a live connection; the verbose fields are filled only when the
        /// device reports verbose data, otherwise they keep their defaults.
        /// </summary>
        public static DeviceConnectionModel Create(IDeviceConnection device, IDeviceIndexer deviceIndexer)
        {
            DeviceConnectionModel model = new DeviceConnectionModel();
            model.DeviceName = device.DeviceInformation.DeviceName;
            model.SerialNumber = device.DeviceInformation.SerialNumber;

            // The index comes from the shared indexer, so it is stable only as long as that
            // indexer keeps the device.
            model.ControllerIndex = deviceIndexer.GetIndex(device);
            model.ConnectionType = device.ConnectionType;
            model.HardwareRevision = device.DeviceInformation.HardwareRevision;
            model.SoftwarePartNumber = device.DeviceInformation.PartNumber;
            model.SoftwareVersion = device.DeviceInformation.ApplicationSoftwareVersion.ToString();
            model.HardwarePlatform = device.DeviceInformation.GetHardwarePlatformString();
            model.HardwarePlatformId = (int) device.DeviceInformation.HardwarePlatform;
            model.LastReceivedData = device.LastReceived;
            model.Guid = GetDeviceConnectionGuid(device);
            model.IsSlave = device.IsSlave;
            if (device.IsSlave)
            {
                // A slave is assumed to implement IDeviceSlaveConnection; the cast throws if
                // IsSlave is true on any other connection type.
                model.MasterGuid = GetDeviceConnectionGuid(((IDeviceSlaveConnection)device).MasterConnection);
            }

            model.IsVerbose = device.DeviceInformation.IsVerbose;
            // If this is a verbose device, we have some more information we can provide
            if (model.IsVerbose)
            {
                model.BranchName = device.DeviceInformation.BranchName;
                model.PfwSoftwareVersion = device.DeviceInformation.PfwSoftwareVersion.ToString();
                model.PfwBranchName = device.DeviceInformation.PfwBranchName;
                model.ActiveErrors = device.DeviceInformation.ActiveErrors;
                model.LastErrorCode = device.DeviceInformation.LastErrorCode;
                model.BootloaderVersion = device.DeviceInformation.BootloaderVersion.ToString();
                model.HardwareAccessories = device.DeviceInformation.HardwareAccessories;
                model.CommunicationModulesCount = device.DeviceInformation.CommunicationModulesCount;
                model.CommunicationModule1Version = device.DeviceInformation.CommunicationModule1Version.ToString();
                model.CommunicationModule2Version = device.DeviceInformation.CommunicationModule2Version.ToString();
                model.CommunicationModule3Version = device.DeviceInformation.CommunicationModule3Version.ToString();
                model.CommunicationModule4Version = device.DeviceInformation.CommunicationModule4Version.ToString();
            }
            return model;
        }

        /// <summary>
        /// The identity key is a plain concatenation with no separators, e.g. name "A", serial "12"
        /// and name "A1", serial "2" give the same prefix, and it changes when the software version
        /// changes.
        /// </summary>
        public static string GetDeviceConnectionGuid(IDeviceConnection device)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(device.DeviceInformation.DeviceName);
            sb.Append(device.DeviceInformation.SerialNumber);
            sb.Append(device.ConnectionType.ToString());
            sb.Append(device.DeviceInformation.PartNumber);
            sb.Append(device.DeviceInformation.ApplicationSoftwareVersion);

            return sb.ToString();
        }
    }
}
