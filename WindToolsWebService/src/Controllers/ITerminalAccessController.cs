/*
 * Declares one operation: releasing terminal access on a connected device and reporting the
 * outcome as a model.
 */
using JcaController.Communication;
using WindToolsWebService.Models;

namespace WindToolsWebService.Controllers
{
    public interface ITerminalAccessController
    {
        TerminalAccessModel ReleaseTerminal(IDeviceConnection device);
    }
}
