namespace WindToolsWebService
{
    /// <summary>
    /// Static class containing string constants of all REST file paths
    /// </summary>
    public static class RestPaths
    { 
        /// <summary>
        /// Prefix shared by every route in the service; the other constants repeat it literally
        /// rather than building on this field, so a version change must update each of them too.
        /// </summary>
        private const string ApiVersionString = "/api-v1";
        /// <summary>
        /// Base for the bulk routes; each bulk path is this plus its own suffix, for example
        /// "/api-v1/bulk/skip".
        /// </summary>
        private const string BulkString = "/api-v1/bulk";
        /// <summary>
        /// Base for configuration routes; ExportConfig takes two further segments, the config name
        /// and version, added where the route is mapped.
        /// </summary>
        private const string ConfigString = "/api-v1/configs";
        /// <summary>
        /// Base for parameter routes; ExportParameters and ImportParameters spell the same prefix
        /// out in full instead of using it.
        /// </summary>
        private const string  Parameters = "/api-v1/parameters";

        #region Bulk 

        /// <summary>
        /// For validating a cumulus spreadsheet
        /// </summary>
        public static readonly string CumulusValidate = BulkString + "/cumulus-validate";
        /// <summary>
        /// For executing a bulk update from a cumulus spreadsheet
        /// </summary>
        public static readonly string CumulusExecute = BulkString + "/cumulus-execute";
        
        /// <summary>
        /// To get list of updates from a cumulus spreadsheet
        /// </summary>
        public static readonly string CumulusGetUpdates = BulkString + "/cumulus-get-updates";
        
        /// <summary>
        /// To verify the zip folder for a bulk update 
        /// </summary>
        public static readonly string BulkValidate     = BulkString + "/validate";
        
        /// <summary>
        /// To execute a bulk update from a zip folder
        /// </summary>
        public static readonly string BulkExecute      = BulkString + "/execute";
        
        /// <summary>
        /// To retrieve the latest StageUpdate data
        /// </summary>
        public static readonly string BulkUpdates      = BulkString + "/updates";

       
        /// <summary>
        /// To skip a step in a bulk operation (if applicable)
        /// </summary>
        public static readonly string Skip             = BulkString + "/skip";
       
        /// <summary>
        /// To Cancel a bulk operation
        /// </summary>
        public static readonly string Cancel           = BulkString + "/cancel";
        

        #endregion

        #region Configurations

        /// <summary>
        /// For getting the current App Configuration
        /// </summary>
        public static readonly string CurrentConfig    = ConfigString + "/current";
        
        /// <summary>
        /// For getting the list of available configurations
        /// </summary>
        public static readonly string AllConfigsInfo     = ConfigString + "/info/all";
        
        /// <summary>
        /// For getting the current configuration
        /// </summary>
        public static readonly string CurrentConfigInfo    = ConfigString + "/info/current";
        
        /// <summary>
        /// For setting the App Configuration
        /// </summary>
        public static readonly string SetConfig        = ConfigString + "/set";
        
        /// <summary>
        /// For converting a legacy configuration file
        /// </summary>
        public static readonly string ConvertConfig    = ConfigString + "/convert";
        
        /// <summary>
        /// For importing a configuration file
        /// </summary>
        public static readonly string ImportConfig     = ConfigString + "/import";
        
        /// <summary>
        /// For exporting the App Config - need to add the config name and version as suffix
        /// </summary>
        public static readonly string ExportConfig = ConfigString + "/export";
        
        #endregion

        /// <summary>
        /// For listing available connected devices
        /// </summary>
        public static readonly string Devices          = "/api-v1/devices";
        
        /// <summary>
        /// Gets the Devices currently managed by the application
        /// </summary>
        public static readonly string UpdateDevicesStatus = "/api-v1/update-devices/status";
        
        /// <summary>
        /// Handles the managing of device connections
        /// </summary>
        public static readonly string UpdateDevices = "/api-v1/update-devices";
        
        /// <summary>
        /// For listing available BT Classic Paired devices 
        /// </summary>
        public static readonly string AvailableBluetoothClassicPairedDevices = "/api-v1/devices/available-bluetooth-classic-paired-devices";

        #region Files

        /// <summary>
        /// Base path for file operations
        /// </summary>
        public static readonly string Files = "/api-v1/files";

        /// <summary>
        /// File progress
        /// </summary>
        public static readonly string FileProgress = Files + "/progress";
        /// <summary>
        /// For downloading files
        /// </summary>
        public static readonly string FileDownload     = Files + "/download";
        
        /// <summary>
        /// For uploading files
        /// </summary>
        public static readonly string FileUpload       = Files + "/upload";
        
        /// <summary>
        /// For deleting files
        /// </summary>
        public static readonly string FileDelete       = Files + "/delete";
      
        /// <summary>
        /// For cancelling a file operation
        /// </summary>
        public static readonly string FileCancel       = Files + "/cancel";
        
        /// <summary>
        /// For datalog files
        /// </summary>
        public static readonly string DataLog          = Files + "/datalog";

        /// <summary>
        /// To get list of local datalog files
        /// </summary>
        public static readonly string LocalDataLog     = Files + "/local-datalog";

        #endregion

        #region Logs

        /// <summary>
        /// Base for log routes; the start, stop, list and fetch paths below are built on it.
        /// </summary>
        public static readonly string Logs             = "/api-v1/logs";

        /// <summary>
        /// For starting logs
        /// </summary>
        public static readonly string StartLogs        = Logs + "/start";

        /// <summary>
        /// For stopping logs
        /// </summary>
        public static readonly string StopLogs         = Logs + "/stop";

        /// <summary>
        /// For listing available logs
        /// </summary>
        public static readonly string AvailableLogs    = Logs + "/availablelogs";

        /// <summary>
        /// For getting logs
        /// </summary>
        public static readonly string GetLogs          = Logs + "/getlogs";

        #endregion

        #region Miscellaneous

        /// <summary>
        /// For testing connections to server
        /// </summary>
        public static readonly string Ping             = "/api-v1/ping";
        /// <summary>
        /// For fetching version information about the web service
        /// </summary>
        public static readonly string Version          = "/api-v1/version";
        /// <summary>
        /// For setting the log level
        /// </summary>
        public static readonly string LogLevel = "/api-v1/log-level";
        /// <summary>
        /// For manual serial polling
        /// </summary>
        public static readonly string PolledSerialDevices = "/api-v1/polled-serial-devices";
        /// <summary>
        /// For removing from poll list
        /// </summary>
        public static readonly string RemovePolledSerialDevice = "/api-v1/remove-polled-serial-device";
        /// <summary>
        /// TCP/IP connections
        /// </summary>
        public static readonly string TcpEnumeration = "/api-v1/tcp-enumeration";
        
        /// <summary>
        /// List all serial ports a devices are on
        /// </summary>
        public static readonly string AllSerialEnumeration = "/api-v1/all-serial-enumeration";


        #endregion
        #region Parameters

        /// <summary>
        /// To get list of parameters
        /// </summary>
        public static readonly string GetParameters = Parameters +"/get"; 
        
        /// <summary>
        /// To set parameters
        /// </summary>
        public static readonly string SetParameters = Parameters + "/set"; 

        /// <summary>
        /// For starting the polling
        /// </summary>
        public static readonly string PollStart = Parameters + "/poll/start";

        /// <summary>
        /// For stopping the polling
        /// </summary>
        public static readonly string PollStop = Parameters + "/poll/stop";

        /// <summary>
        /// Gets values set in PollSetValues
        /// </summary>
        public static readonly string PollGet = Parameters + "/poll/get";

        /// <summary>
        /// Sets a list of values to be added to normal polling, but written at freq
        /// </summary>
        public static readonly string PollSetValues = Parameters + "/poll/set-values";

        /// <summary>
        /// Exports parameters; the literal equals Parameters + "/export", so the two must be kept
        /// in step by hand.
        /// </summary>
        public static readonly string ExportParameters  = "/api-v1/parameters/export";
        
        /// <summary>
        /// Imports parameters; the literal equals Parameters + "/import", so the two must be kept
        /// in step by hand.
        /// </summary>
        public static readonly string ImportParameters  = "/api-v1/parameters/import";

        #endregion

        #region Reprogram

        /// <summary>
        /// For starting reprogram
        /// </summary>
        public static readonly string Reprogram = "/api-v1/reprogram";

        /// <summary>
        /// For retrieving reprogram progress
        /// </summary>
        public static readonly string ReprogramProgress = Reprogram + "/progress";

        #endregion

        #region Terminal

        /// <summary>
        /// For terminal access
        /// </summary>
        public static readonly string Terminal = "/api-v1/terminal";

        #endregion
    }
}
