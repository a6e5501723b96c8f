#region Using
#endregion

namespace PriraRen.Parameters
{
    /// <summary>
    /// Base for one live value of a setting, tied to the descriptor that gives its size, sign,
    /// range and labels.
    /// </summary>
    public abstract class ControllerParameter
    {
        public abstract object Value { get; set; }

        /// <summary>
        /// Update the value stored based on the passed array. Uses the passed array to determine the size
        /// of the update value (this prevents some issues with indexing in loops.  Returns the size of the data
        /// this value covers. 
        /// </summary>
        /// <param name="source">Byte array containing the data to modify this parameter with</param>
        /// <param name="offset">Start of the data to modify with</param>
        /// <returns>Quantity of data items in source used to update this value.</returns>
        public abstract int Update( byte[] source, int offset = 0 );

        /// <summary>
        /// Returns a byte array containing data extracted from this parameter.
        /// </summary>
        /// <returns>Raw data  representing this parameter</returns>
        public abstract byte[] GetBytes();


        /// <summary>
        /// Interprets the passed in string and assigns the value represented by the string to this parameter. If not possible, the method will return false.
        /// </summary>
        /// <param name="value">String representation of the value to be assigned to this parameter.</param>
        /// <returns>True if successful, false otherwise</returns>
        public abstract bool SetValue( string value );

        /// <summary>
        /// IF the enclosed value cannot be retrieved, the directive sets this to true.
        /// </summary>
        public bool ValueError { get; set; }

        /// <summary>
        /// Returns an appropriate string representation of the value of this object.
        /// </summary>
        /// <returns>ToString of the value</returns>
        public virtual string GetValueString()
        {
            // A null Value shows as an empty string.
            return this.Value != null ? Value.ToString() : string.Empty;
        }


        
        /// <summary>
        /// The Include flag is used to determine whether or not the value should be stored for this parameter when
        /// copying from the controller to a database record set, or from a database record set to the controller.
        /// If true, it will be stored, if false, it will not be stored.
        /// </summary>
        public bool Include { get; set; }

        /// <summary>
        /// Retrieves the descriptor for this instance
        /// </summary>
        public ControllerParameterDescriptor Descriptor => DescriptorInstance;

        #region private/protected
        protected ControllerParameterDescriptor DescriptorInstance { get; set; }
        #endregion

        /// <summary>
        /// ValueError starts clear; Include keeps the default false until set.
        /// </summary>
        protected ControllerParameter( ControllerParameterDescriptor descriptor )
        {
            this.DescriptorInstance = descriptor;
            this.ValueError = false;
        }

        /// <summary>
        /// Loads raw bytes saved earlier back into the value.
        /// </summary>
        public abstract void RestoreBytes( byte[] bytes );
        
        /// <summary>
        /// Retrieves the serialized version of the parameter value. For example, using 
        /// this function will provide the numeric version of an enumeration parameter, rather
        /// than the label associated with the enumeration value. 
        /// </summary>
        /// <returns>The serialized form value of this parameter.</returns>
        public abstract string ExportValue();

        /// <summary>
        /// Uses the provided string to update the value of the parameter. This value should be in
        /// the same format (and correspond to) the value returned by ExportValue().
        /// </summary>
        /// <param name="importText">String value to interpret and store.</param>
        /// <returns>True if the value could be assigned, false otherwise</returns>
        public abstract bool ImportValue( string importText );
    }
}
