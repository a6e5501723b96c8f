/*
 * Serves application settings from an injected configuration parser. A caller must first call
 * LoadConfiguration with the source as the first argument, which hands it to Parser.Parse and
 * records whether that returned true. After that, the getters read straight from
 * Parser.ParsedConfiguration. Only GetConfiguration checks the load flag; the other getters read
 * whatever the parser currently holds. Exceptions from parsing reach the caller, and any other
 * than file-not-found are logged at debug level first.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using PriraRen.Common;
using PriraRen.Parameters;
using PriraRen.Parser.LiveData;
using Common.Logging;

namespace PriraRen.Parser
{
    public class FileConfigurationService : IApplicationConfigurationService
    {
        /// <summary>
        /// Set once by the constructor; its ParsedConfiguration backs the settings getters below.
        /// </summary>
        protected IConfigurationParser Parser { get; private set; }
        private bool _loadAttempted;
        private static readonly ILog Log = LogManager.GetLogger(nameof(FileConfigurationService));

        public FileConfigurationService(IConfigurationParser parser)
        {
            Parser = parser;
        }

        /// <summary>
        /// Does no work and always reports success; the configuration is read only by
        /// LoadConfiguration.
        /// </summary>
        public bool Initialize()
        {
            return true;
        }

        public bool GetEnableLiveData()
        {
            return Parser.ParsedConfiguration.EnableLiveData;
        }

        public Image GetLogo()
        {
            return Parser.ParsedConfiguration.Logo;
        }

        public bool GetEnableChangeConfiguration()
        {
            return Parser.ParsedConfiguration.EnableMultipleConfigurations;
        }

        public LegacyApplicationConfiguration GetConfiguration()
        {
            // Reading the configuration before any LoadConfiguration call has finished throws; a
            // parse that threw or returned false leaves this flag false.
            if (_loadAttempted) return Parser.ParsedConfiguration;

            throw new ControllerToolsException("Must attempt to load configuration before accessing it");
        }

        /// <summary>
        /// Only arguments[0] is passed on and extra arguments are ignored, so
        /// LoadConfiguration("a.xml", 5) parses "a.xml". With no arguments it throws
        /// ArgumentException before the parser is touched. A later call whose Parse returns false
        /// closes GetConfiguration again, while one that throws leaves the flag as the previous
        /// call set it.
        /// </summary>
        public bool LoadConfiguration(params object[] arguments)
        {
            if (arguments.Length >= 1)
            {
                bool parsed;
                try
                {
                    parsed = Parser.Parse(arguments[0]);
                }
                catch (System.IO.FileNotFoundException)
                {
                    throw;
                }
                catch (Exception e)
                {
                    Log.Debug("Generic exception", e);
                    throw;
                }

                // Set only when Parse returns true without throwing, so a failed load keeps
                // GetConfiguration closed.
                _loadAttempted = parsed;
                return parsed;
            }
            throw new ArgumentException("Expected more arguments - [0] should be filename", nameof(arguments));
        }

        /// <summary>
        /// Returns MetaData.Name, which stays null unless a name was set.
        /// </summary>
        public string GetConfigurationDescription()
        {
            return Parser.ParsedConfiguration.MetaData.Name;
        }

        public string GetWindowTitle()
        {
            return Parser.ParsedConfiguration.WindowTitle;
        }

        public string GetTaskbarIconName()
        {
            return Parser.ParsedConfiguration.TaskbarIconName;
        }

        public Icon GetTaskbarIcon()
        {
            return Parser.ParsedConfiguration.TaskbarIcon;
        }
        
        public IEnumerable<ControllerParameterDescriptor> GetParametersList()
        {
            return null;
        }
        public IEnumerable<ParameterCategory> GetParameterCategoriesList()
        {
            return null;
        }
        /// <summary>
        /// DataPages starts as an empty list, so this is empty rather than null unless the parser
        /// replaced it.
        /// </summary>
        public IEnumerable<DataPage> GetDataPagesList()
        {
            return Parser.ParsedConfiguration.DataPages;
        }

        /// <summary>
        /// The LegacyApplicationConfiguration constructor does not create DataLogging, so this
        /// returns null unless the parser set it.
        /// </summary>
        public IEnumerable<DataLoggingId> GetDataLoggingList()
        {
            return Parser.ParsedConfiguration.DataLogging;
        }

        public bool GetEnableDateTime()
        {
            return Parser.ParsedConfiguration.EnableDateTime;
        }

        public bool GetEnableReprogramming()
        {
            return Parser.ParsedConfiguration.EnableReprogramming;
        }

        public bool GetEnableParameters()
        {
            return Parser.ParsedConfiguration.EnableParameters;
        }

        public bool GetEnableMessages()
        {
            return Parser.ParsedConfiguration.EnableMessagesWindow;
        }

        public bool GetEnableFiles()
        {
            return Parser.ParsedConfiguration.EnableFiles;
        }

        public bool GetEnableDataLogging()
        {
            return Parser.ParsedConfiguration.EnableDataLogging;
        }

        public bool GetEnableControllerDiagnostics()
        {
            return Parser.ParsedConfiguration.EnableControllerDiagnostics;
        }
    }

}
