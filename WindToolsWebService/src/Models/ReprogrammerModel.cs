/*
 * Reports a reprogramming status code and message for a controller, with a success flag.
 */
namespace WindToolsWebService.Models
{
    public class ReprogrammerModel
    {
        public int Status { get; set; }
        public string Message { get; set; }
        public uint ControllerIndex { get; set; }
        public bool Success { get; set; }
    }
}
