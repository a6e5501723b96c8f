namespace PriraRen.Parameters
{
    /// <summary>
    /// One named entry of a choice list; Value is the raw number it stands for.
    /// </summary>
    public class EnumerationParameterOption
    {
        /// <summary>
        /// The human readable name for this option value
        /// </summary>
        public string Name { get; set; }
        
        public object Value { get; set; }
    }
}
