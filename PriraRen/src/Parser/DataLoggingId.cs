/*
 * Carries the latitudeId, longitudeId and speedOverGroundId strings plus a public Option field.
 */
namespace PriraRen.Parser
{
    public class DataLoggingId
    {
        public string latitudeId { get; set; }
        public string longitudeId { get; set; }
        public string speedOverGroundId { get; set; }
        public string Option;
    }
}
