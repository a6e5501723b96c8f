/*
 * Pairs a live-data item's numeric Id with its name.
 */
namespace PriraRen.Parser.LiveData
{
    public class DataPoint
    {
        public uint Id { get; set; }
        public string Name { get; set; }
    }
}
