using Common.Logging;
using Common.Tools;
using JcaController.Parameters;
using Newtonsoft.Json;
using PriraRen.Common;
using PriraRen.Converter;
using PriraRen.Parser;
using WindToolsService.Common;
using WindToolsWebService.Models;

namespace WindToolsWebService.Controllers
{
    /// <summary>
    /// Keeps the configurations as {Name}_V{Version}.json files in the configuration folder and holds
    /// the current one, whose parameters the parameter manager works with.
    /// </summary>
    public class ConfigurationController : IConfigurationController
    {
        private IParameterManager _parameterManager;
        private ILog _logger;

        public ConfigurationController(IParameterManager parameterManager, ILogProvider logProvider)
        {
            _logger = logProvider.GetLogger<ConfigurationController>();
            _parameterManager = parameterManager;
        }

        /// <summary>
        /// An empty configuration until one is set.
        /// </summary>
        public ApplicationConfiguration AppConfig { get; set; } = new ApplicationConfiguration();

        public ConfigurationModel AppConfigInfo { get; private set; } = new ConfigurationModel();

        /// <summary>
        /// Parses the legacy .jcf, converts it (saving its logo) and saves the result like an import.
        /// </summary>
        public ConfigurationModel ConvertConfigFromLegacy(string fileName, Stream file)
        {
            try
            {
                var configurationService = new FileConfigurationService(new XmlConfigurationParser());
                configurationService.LoadConfiguration(file);
                // The converter names the logo and the file after the configuration, so the name is checked first.
                string? name = configurationService.GetConfiguration().MetaData.Name;
                if (!IsFileName(name, "1.0.0"))
                {
                    return new ConfigurationModel { ConfigName = name, Success = false, Message = $"{fileName} has no usable configuration name" };
                }
                AppConfigConverter.FromLegacy(configurationService.GetConfiguration(), out ApplicationConfiguration? appConfig);
                return SaveConfig(appConfig!, $"Converted {fileName}");
            }
            // A bad logo (base64 or image data) or a non-numeric enumeration base type fails in the converter.
            catch (Exception e) when (e is ControllerToolsException || e is System.Xml.XmlException || e is FormatException || e is ArgumentException || e is InvalidCastException)
            {
                _logger.Warn($"Could not convert {fileName}: {e.Message}");
                return new ConfigurationModel { Success = false, Message = e.Message };
            }
        }

        public ConfigurationModel ImportConfig(string fileName, Stream configFile)
        {
            try
            {
                using var reader = new StreamReader(configFile);
                ApplicationConfiguration? appConfig = JsonConvert.DeserializeObject<ApplicationConfiguration>(reader.ReadToEnd());
                if (appConfig == null || !IsFileName(appConfig.Name, appConfig.Version))
                {
                    return new ConfigurationModel { Success = false, Message = $"{fileName} is not a configuration: it has no usable name or version" };
                }
                return SaveConfig(appConfig, $"Imported {fileName}");
            }
            catch (Exception e) when (e is JsonException || e is IOException)
            {
                return new ConfigurationModel { Success = false, Message = $"{fileName} is not a configuration: {e.Message}" };
            }
        }

        public List<ConfigurationModel> GetAvailableConfigs()
        {
            return Directory.GetFiles(FilePaths.CONFIG_FILES_PATH, "*.json").Select(ReadConfig).OfType<ApplicationConfiguration>()
                .Select(x => CreateModel(x, true, "")).ToList();
        }

        /// <summary>
        /// Makes the named configuration current and hands its parameters to the parameter manager.
        /// </summary>
        public ConfigurationModel SetAppConfig(ConfigurationModel configModel)
        {
            ApplicationConfiguration? appConfig = IsFileName(configModel.ConfigName, configModel.Version)
                ? ReadConfig(GetConfigPath(configModel.ConfigName, configModel.Version)) : null;
            if (appConfig == null)
            {
                return new ConfigurationModel { ConfigName = configModel.ConfigName, Version = configModel.Version, Success = false, Message = "Configuration could not be found" };
            }

            AppConfig = appConfig;
            _parameterManager.Parameters = appConfig.Parameters;
            AppConfigInfo = CreateModel(appConfig, true, "Configuration set");
            _logger.Info($"Configuration set to {appConfig.Name} version {appConfig.Version}");
            return AppConfigInfo;
        }

        private ConfigurationModel SaveConfig(ApplicationConfiguration appConfig, string message)
        {
            File.WriteAllText(GetConfigPath(appConfig.Name, appConfig.Version), JsonConvert.SerializeObject(appConfig, Formatting.Indented));
            return CreateModel(appConfig, true, message);
        }

        /// <summary>
        /// True when name and version are given and make a plain file name, one that stays in its folder.
        /// </summary>
        private static bool IsFileName(string? name, string? version)
        {
            return !string.IsNullOrWhiteSpace(name) && !string.IsNullOrWhiteSpace(version)
                && $"{name}_V{version}".IndexOfAny(Path.GetInvalidFileNameChars().Append('/').Append('\\').ToArray()) < 0;
        }

        private static string GetConfigPath(string name, string version)
        {
            return Path.Combine(FilePaths.CONFIG_FILES_PATH, $"{name}_V{version}.json");
        }

        /// <summary>
        /// A file that is missing or not a configuration gives null.
        /// </summary>
        private ApplicationConfiguration? ReadConfig(string path)
        {
            try
            {
                return JsonConvert.DeserializeObject<ApplicationConfiguration>(File.ReadAllText(path));
            }
            catch (Exception e) when (e is JsonException || e is IOException)
            {
                return null;
            }
        }

        private static ConfigurationModel CreateModel(ApplicationConfiguration appConfig, bool success, string message)
        {
            return new ConfigurationModel
            {
                ConfigName = appConfig.Name,
                Version = appConfig.Version,
                ImageName = appConfig.ImageName,
                Success = success,
                Message = message
            };
        }
    }
}
