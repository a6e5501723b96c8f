using System;
using System.Linq;

namespace PriraRen.Parameters
{
    using global::Common.Logging;

    /// <summary>
    /// A choice-list value stored through an underlying value built from BaseTypeDescriptor;
    /// _currentValue caches the matching option, or null when none matches.
    /// </summary>
    public class EnumerationParameter : ControllerParameter
    {
        private ControllerParameter _underlyingInstance;
        private EnumerationParameterOption _currentValue;
        
        /// <summary>
        /// This property is used to read the value without regard to the allowed values. Use it with caution.
        /// </summary>
        public override object Value { 
            // Returns the raw numeric as Int64 or UInt64 by the base sign, or null if the
            // underlying value is not numeric.
            get {
                if (_underlyingInstance is NumericParameter numericParameter) { 
                    var valueReference = numericParameter.Value;

                    return numericParameter.Descriptor.Signed ? Convert.ToInt64(valueReference) : Convert.ToUInt64(valueReference);
                }
                
                return null;
            }
            // The option cache is refreshed under the same lock so it tracks the new number.
            set {
                lock( _lock ) {
                    _underlyingInstance.Value = value;
                    RefreshCurrentOption(); 
                }
            }
        }

        public EnumerationParameterDescriptor Descriptor => DescriptorInstance as EnumerationParameterDescriptor;
        private object _lock = new ();

        public EnumerationParameter(ControllerParameterDescriptor descriptor) : base(descriptor)
        {
            if( ! (descriptor is EnumerationParameterDescriptor) ) {
                throw new ArgumentException("Expected descriptor of type EnumerationParameterDescriptor, received " +
                                                    descriptor.GetType().FullName, "descriptor");
            }

            // Get the base type descriptor
            _underlyingInstance = ((EnumerationParameterDescriptor) descriptor).BaseTypeDescriptor.CreateStoreInstance();
        }

        /// <summary>
        /// Update the value stored based on the passed array. Uses the passed array to determine the size
        /// of the update value (this prevents some issues with indexing in loops.  Returns the size of the data
        /// this value covers.
        /// </summary>
        /// <param name="source">Byte array containing the data to modify this parameter with</param>
        /// <param name="offset">Start of the data to modify with</param>
        /// <returns>Quantity of data items in source used to update this value.</returns>
        public override int Update(byte[] source, int offset) {
            
            // First call the base class to update its value
            var sizeUsed = _underlyingInstance.Update( source, offset );

            // Refresh the option cache so it tracks the freshly read number.
            lock( _lock ) {
                RefreshCurrentOption();
            }

            return sizeUsed;
        }

        public override byte[] GetBytes()
        {
            return _underlyingInstance.GetBytes();
        }

        public override void RestoreBytes( byte[] bytes )
        {
            _underlyingInstance.RestoreBytes(bytes);
        }

        public override bool SetValue( string value )
        {
            var descriptorInstance = this.Descriptor;

            if (descriptorInstance != null) {

                // Match is by exact, case-sensitive name; the first match wins.
                var option = descriptorInstance.AllowedValues.FirstOrDefault(v => v.Name == value);

                if (option != null) {
                    this.Value = option.Value;
                    return true;
                }
            }

            return false;
        }

        public override string GetValueString() {
            return _currentValue != null ? _currentValue.Name : string.Empty;
        }
        
        /// <summary>
        /// Exports the number, not the label, so import can restore it.
        /// </summary>
        public override string ExportValue()
        {
            return (_underlyingInstance as NumericParameter).ExportValue();
        }

        public override bool ImportValue(string importText)
        {
            var outcome = _underlyingInstance.ImportValue( importText );

            // Refresh to ensure we are correct
            RefreshCurrentOption();

            return outcome;
        }
        
        /// <summary>
        /// Compares as 64-bit integers of the base sign; an option value that cannot convert is
        /// logged and skipped. No match leaves _currentValue null.
        /// </summary>
        private void RefreshCurrentOption() {
            if (_underlyingInstance is NumericParameter numericParameter) {
                var currentValue = numericParameter.Value;

                if( numericParameter.Descriptor.Signed ) {
                    _currentValue = Descriptor.AllowedValues.FirstOrDefault( 
                        option => { 
                            try {
                                return Convert.ToInt64(option.Value) == Convert.ToInt64(currentValue);
                            }
                            catch (OverflowException e) { 
                                Log.Error("Overflow exception", e);
                                return false;
                            }
                        });
                } else {
                    _currentValue = Descriptor.AllowedValues.FirstOrDefault(
                        option =>
                        { 
                            try {
                                return Convert.ToUInt64(option.Value) == Convert.ToUInt64(currentValue);
                            }
                            catch (OverflowException e) { 
                                Log.Error("Overflow exception", e);
                                return false;
                            }
                        }); 
                }
                
            }
        }
        
        private static readonly ILog Log = LogManager.GetLogger("EnumerationParameter");
    }
}
