/*
 * Returns a terminal address with a success flag and a message.
 */
namespace WindToolsWebService.Models
{
    public class TerminalAccessModel
    {
        public string PuttyAddress { get; set; }
        public bool Success { get; set; }
        public string Message { get; set; }
    }
}
