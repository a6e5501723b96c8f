/*
 * Holds a configuration's name, image name, software part number and version, with a success flag
 * and message.
 */
namespace WindToolsWebService.Models
{
    public class ConfigurationModel
    {
        public string ConfigName { get; set; }
        public string ImageName { get; set; }
        public uint SoftwarePartNumber { get; set; }
        public string Version { get; set; }
        public string Message { get; set; }
        public bool Success { get; set; }
    }
}
