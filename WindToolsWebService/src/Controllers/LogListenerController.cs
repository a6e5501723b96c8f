/*
 * Holds the log listener passed to the constructor and exposes it through a read-only property.
 */
using JcaController.LoggingInterface;

namespace WindToolsWebService.Controllers
{
    public class LogListenerController : ILogListenerController
    {
        public LogListenerController(ILogListener logListener)
        {
            LogListener = logListener;
        }

        public ILogListener LogListener { get; private set; }
    }
}
