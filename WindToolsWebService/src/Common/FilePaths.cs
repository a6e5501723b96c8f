namespace WindToolsService.Common
{
    /// <summary>
    /// Folders and files the service keeps under its base directory; each folder is created when
    /// missing.
    /// </summary>
    public static class FilePaths
    {
        /// <summary>Configuration files, named {Name}_V{Version}.json</summary>
        public static readonly string CONFIG_FILES_PATH = GetFolder("Configs");

        /// <summary>Configuration images; ends with a separator so a file name can be appended.</summary>
        public static readonly string CONFIG_IMAGES_PATH = GetFolder("ConfigImages") + Path.DirectorySeparatorChar;

        public static readonly string SERIAL_ENUMERATION_MODEL_PATH = Path.Combine(GetFolder("Settings"), "SerialEnumeration.json");

        public static readonly string TCP_ENUMERATION_MODEL_PATH = Path.Combine(GetFolder("Settings"), "TcpEnumeration.json");

        /// <summary>Prepared bulk update zips and their release notes.</summary>
        public static readonly string CUMULUS_BULK_UPDATES_PATH = GetFolder("CumulusBulkUpdates");

        private static string GetFolder(string name)
        {
            return Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, name)).FullName;
        }
    }
}
