/*
 * Groups live-data points under a title, starting with an empty list.
 */
namespace PriraRen.Parser.LiveData
{
    public class DataPage
    {
        public string Title { get; set; }

        public System.Collections.Generic.IList<DataPoint> Parameters { get; set; }

        public DataPage()
        {
            Parameters = new System.Collections.Generic.List<DataPoint>();
        }
    }
}
