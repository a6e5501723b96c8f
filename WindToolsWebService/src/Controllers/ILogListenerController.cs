/*
 * Gives callers a single ILogListener through a get-only property.
 */
using JcaController.LoggingInterface;

namespace WindToolsWebService.Controllers
{
    public interface ILogListenerController
    {
        public ILogListener LogListener { get; }

    }
}
