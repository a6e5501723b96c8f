/*
 * Declares how application configurations are imported, converted from a legacy format, listed and
 * made current. AppConfigInfo exposes the current configuration as a model, and AppConfig exposes
 * the underlying ApplicationConfiguration.
 */
using JcaController.Parameters;
using WindToolsWebService.Models;

namespace WindToolsWebService.Controllers
{
    public interface IConfigurationController
    {
        public ConfigurationModel ConvertConfigFromLegacy(string fileName, Stream file);

        public ConfigurationModel ImportConfig(string fileName, Stream configFile);

        public List<ConfigurationModel> GetAvailableConfigs();

        public ConfigurationModel AppConfigInfo { get; }

        public ApplicationConfiguration AppConfig { get; set; }

        public ConfigurationModel SetAppConfig(ConfigurationModel configModel);
    }
}
