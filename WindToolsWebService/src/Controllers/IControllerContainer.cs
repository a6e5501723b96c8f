/*
 * Exposes each controller interface, plus the log provider, through a get-only property. Code that
 * receives one container can then reach the device, parameter, reprogramming, file, configuration,
 * terminal, page, log listener, device-operation and bulk controllers without holding each one
 * separately.
 */
using Common.Tools;

namespace WindToolsWebService.Controllers
{
    public interface IControllerContainer
    {
        public IDeviceConnectionManagerController DeviceController { get; }

        public IParametersController ParametersController { get; }

        public IReprogrammingController ReprogrammingController { get; }

        public IFileOperationsController FileOperationsController { get; }

        public IConfigurationController ConfigurationController { get; }

        public ITerminalAccessController TerminalAccessController { get; }

        public IPagesController PagesController { get; }

        public ILogProvider LogProvider { get; }

        public ILogListenerController LogListenerController { get; }

        public IDeviceOperationsController DeviceOperationsController { get; }

        public IBulkOperationsController BulkOperationsController { get; }

    }
}
