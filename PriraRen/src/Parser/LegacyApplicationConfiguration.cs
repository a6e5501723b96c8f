/*
 * Holds one parsed application configuration: window and taskbar appearance, logo, feature
 * switches, parameter categories, data pages, data logging IDs, device mappings and connection
 * settings. FileConfigurationService hands these values out through its getters.
 */
using System.Collections.Generic;
using PriraRen.Parameters;
using PriraRen.Parser.LiveData;
using System.Drawing;

namespace PriraRen.Parser
{
    public class LegacyApplicationConfiguration
    {
        public string WindowTitle { get; set; }

        public ConfigurationMetaData MetaData { get; set; }

        public IList<ParameterCategory> Parameters { get; set; }

        public IList<DataPage> DataPages { get; set; }

        public IList<DataLoggingId> DataLogging { get; set; }

        public int CommDeviceID { get; set; }

        public bool EnableLiveData { get; set; }

        public bool EnableMessagesWindow { get; set; }

        public bool EnableParameters { get; set; }

        public bool EnableReprogramming { get; set; }

        public bool EnableDateTime { get; set; }

        public bool EnableFiles { get; set; }

        public bool EnableDataLogging { get; set; }

        public bool EnableControllerDiagnostics { get; set; }

        public bool EnableMultipleConfigurations { get; set; }

        public Image Logo { get; set; }

        public Color LogoBackColor { get; set; }

        public string TaskbarIconName { get; set; }

        public Icon TaskbarIcon { get; set; }

        public IList<DeviceNameMapping> DeviceMappings { get; set; }

        public ConnectionsConfiguration ConnectionSettings { get; set; }

        /// <summary>
        /// Creates MetaData, empty Parameters and DataPages lists and ConnectionSettings with USB
        /// on, so these do not start null. DataLogging, DeviceMappings, the strings, logo and icon
        /// start null, CommDeviceID starts at zero and every Enable flag starts false until the
        /// parser sets them.
        /// </summary>
        public LegacyApplicationConfiguration()
        {
            MetaData = new ConfigurationMetaData();
            Parameters = new List<ParameterCategory>();
            DataPages = new List<DataPage>();

            ConnectionSettings = new ConnectionsConfiguration();
        }
    }
}
