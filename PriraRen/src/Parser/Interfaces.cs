using PriraRen.Parameters;
using PriraRen.Parser.LiveData;
using System.Collections.Generic;
using System.Drawing;

namespace PriraRen.Parser
{
    /// <summary>
    /// Gives access to a loaded legacy configuration: its parameters, pages, switches and images.
    /// </summary>
    public interface IApplicationConfigurationService
    {
        /// <summary>
        ///     Initialize the service
        /// </summary>
        /// <returns>True if successful</returns>
        bool Initialize();

        /// <summary>
        ///     Load a configuration
        /// </summary>
        /// <param name="arguments">Arguments used to create controller parameter list</param>
        /// <returns>True if successful</returns>
        bool LoadConfiguration(params object[] arguments);

        /// <summary>
        ///     Get the configuration description
        /// </summary>
        /// <returns>The configuration description</returns>
        string? GetConfigurationDescription();

        /// <summary>
        ///     Get the name of the taskbar icon that has been loaded into Windows
        /// </summary>
        /// <returns>Name of the taskbar icon</returns>
        string? GetTaskbarIconName();

        /// <summary>
        ///     Get the in-memory taskbar icon used to set the controller application taskbar icon
        /// </summary>
        /// <returns>The controller application taskbar icon</returns>
        Icon? GetTaskbarIcon();

        /// <summary>
        ///     Get the controller application window title
        /// </summary>
        /// <returns>The main window title</returns>
        string? GetWindowTitle();

        /// <summary>
        ///     Get the full, flat list of controller parameters
        /// </summary>
        /// <returns>List of controller parameter descriptors</returns>
        IEnumerable<ControllerParameterDescriptor>? GetParametersList();

        /// <summary>
        ///     Get the parameter categories from the configuration
        /// </summary>
        /// <returns>List of parameter categories</returns>
        IEnumerable<ParameterCategory>? GetParameterCategoriesList();

        /// <summary>
        ///     Get a list of all live data pages
        /// </summary>
        /// <returns>List of data pages within a category</returns>
        IEnumerable<DataPage>? GetDataPagesList();

        /// <summary>
        ///     Get a list of all data logging parameters
        /// </summary>
        /// <returns>List of parameters to be logged</returns>
        IEnumerable<DataLoggingId>? GetDataLoggingList();

        /// <summary>
        ///     Get the enable parameters flag
        /// </summary>
        /// <returns>True - if enabled; false - if disabled</returns>
        bool GetEnableParameters();

        /// <summary>
        ///     Get the enable reprogramming flag
        /// </summary>
        /// <returns>True - if enabled; false - if disabled</returns>
        bool GetEnableReprogramming();

        /// <summary>
        ///     Get the enable messages flag
        /// </summary>
        /// <returns>True - if enabled; false - if disabled</returns>
        bool GetEnableMessages();

        /// <summary>
        ///     Get the enable date and time flag
        /// </summary>
        /// <returns>True - if enabled; false - if disabled</returns>
        bool GetEnableDateTime();

        /// <summary>
        ///     Get the enable live data flag
        /// </summary>
        /// <returns>True - if enabled; false - if disabled</returns>
        bool GetEnableLiveData();

        /// <summary>
        ///     Get the enable files flag
        /// </summary>
        /// <returns>True - if enabled; false - if disabled</returns>
        bool GetEnableFiles();

        /// <summary>
        ///     Get the enable data logging flag
        /// </summary>
        /// <returns>True - if enabled; false - if disabled</returns>
        bool GetEnableDataLogging();

        /// <summary>
        ///     Get the enable controller diagnostics flag
        /// </summary>
        /// <returns>True - if enabled; false - if disabled</returns>
        bool GetEnableControllerDiagnostics();

        /// <summary>
        ///     Get the enable change configuration flag
        /// </summary>
        /// <returns>True - if enabled; false - if disabled</returns>
        bool GetEnableChangeConfiguration();

        /// <summary>
        ///     Get the raw application configuration
        /// </summary>
        /// <returns>The application configuration</returns>
        LegacyApplicationConfiguration GetConfiguration();

        /// <summary>
        ///     Get main window logo
        /// </summary>
        /// <returns>The main window logo</returns>
        Image GetLogo();
    }

    /// <summary>
    /// Turns a source definition into a legacy configuration.
    /// </summary>
    public interface IConfigurationParser
    {
        /// <summary>
        ///     Get parsed configuration
        /// </summary>
        /// <returns>Application configuration, null if not parsed</returns>
        LegacyApplicationConfiguration ParsedConfiguration { get; }

        /// <summary>
        ///     Parse a controller parameter definition (format depends on implementation)
        /// </summary>
        /// <param name="source">The controller parameter definition</param>
        /// <returns>True if parsing was successful</returns>
        bool Parse(object source);
    }
}
