namespace PriraRen.Parameters
{
    /// <summary>
    ///     Supported controller parameter types
    /// </summary>
    public enum ParameterType
    {
        /// <summary>
        /// Struct has no case in the converter's type mapping.
        /// </summary>
        Numeric,
        String,
        Boolean,
        Enumeration,
        Struct
    }
}
