using System;
using System.Globalization;

#region Using
#endregion

namespace PriraRen.Parameters
{
    /// <summary>
    /// Represents a numeric parameter, such as an integer or fixed point value.
    /// </summary>
    public class NumericParameter : ControllerParameter
    {
        public NumericParameterDescriptor Descriptor { get { return _descriptor; } }

        /// <summary>
        /// Scaled value: raw integer divided by ScaleFactor, e.g. raw 1234 with Scale 2 reads back
        /// as 12.34.
        /// </summary>
        public override object Value {
            get {
                lock (_lock) {
                    return ( (_descriptor.Signed ? (IConvertible) _valueSigned : _value).ToDecimal(CultureInfo.InvariantCulture) / Descriptor.ScaleFactor);
                }
            }

            set {
                lock (_lock) {
                    // Integer types are treated as raw integers and stored without scaling;
                    // floating types and decimal go through SetValue and are multiplied by
                    // ScaleFactor. Non-IConvertible values are ignored silently.
                    if (value is IConvertible convertibleValue) {
                        byte[] newRawValue = null; // we'll convert to an array from the raw value and then update ourselves with the new array
                        var    typeCode    = convertibleValue.GetTypeCode();

                        switch (typeCode) {
                            // These types are ignored with no change and no error.
                            case TypeCode.Empty:
                            case TypeCode.Object:
                            case TypeCode.DBNull:
                            case TypeCode.Boolean:
                            case TypeCode.Char:
                            case TypeCode.DateTime:
                            case TypeCode.String:
                                break;

                            default:
                                throw new ArgumentOutOfRangeException();

                            case TypeCode.SByte: {
                                // Writes one byte; for sizes above 1, Update reads it with zero
                                // fill, so a negative sbyte gains no sign extension.
                                newRawValue = new[] {(byte)(sbyte) convertibleValue};
                                break;
                            }

                            case TypeCode.Byte: {
                                newRawValue = new[] {(byte) convertibleValue};
                                break;
                            }

                            case TypeCode.Int16: {
                                newRawValue = BitConverter.GetBytes(convertibleValue.ToInt16(CultureInfo.InvariantCulture));
                                break;
                            }

                            case TypeCode.UInt16: {
                                newRawValue = BitConverter.GetBytes(convertibleValue.ToUInt16(CultureInfo.InvariantCulture));
                                break;
                            }

                            case TypeCode.Int32: {
                                newRawValue = BitConverter.GetBytes(convertibleValue.ToInt32(CultureInfo.InvariantCulture));
                                break;
                            }

                            case TypeCode.UInt32: {
                                newRawValue = BitConverter.GetBytes(convertibleValue.ToUInt32(CultureInfo.InvariantCulture));
                                break;
                            }

                            case TypeCode.Int64: {
                                newRawValue = BitConverter.GetBytes(convertibleValue.ToInt64(CultureInfo.InvariantCulture));
                                break;
                            }

                            case TypeCode.UInt64: {
                                newRawValue = BitConverter.GetBytes(convertibleValue.ToUInt64(CultureInfo.InvariantCulture));
                                break;
                            }

                            case TypeCode.Single:
                            case TypeCode.Double: {
                                SetValue(convertibleValue.ToDecimal(CultureInfo.InvariantCulture));
                                break;
                            }

                            case TypeCode.Decimal: {
                                SetValue((decimal) convertibleValue);
                                break;
                            }
                        }

                        if (newRawValue != null) {
                            Update( newRawValue );
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Constructor
        /// Requires the passed in descriptor to be an instance of NumericParameterDescriptor
        /// </summary>
        /// <param name="descriptor">Descriptor instance for this parameter</param>
        /// <see cref="NumericParameterDescriptor"/>
        public NumericParameter( ControllerParameterDescriptor descriptor ) : base(descriptor)
        {
            if (! ( descriptor is NumericParameterDescriptor ) ) {
                throw new Exception( "Invalid type of descriptor - requires NumericParameterDescriptor instance" );
            }

            _descriptor = (NumericParameterDescriptor) descriptor;
            // Scratch buffer of 8 bytes, the width of the widest supported size.
            _sized = new Byte[8];

            // Starts within the descriptor range, so a new value validates cleanly.
            SetDefault();
        }

        /// <summary>
        /// Returns the internal array itself, not a copy.
        /// </summary>
        public override byte[] GetBytes() {
            lock( _lock ) {
                return _bytes;
            }
        }

        public override string GetValueString() {
            var descriptor = Descriptor;

            // Scale 0 gives ScaleFactor 1, so this only applies if the factor comes out as 0.
            if (descriptor.ScaleFactor == 0m) {
                return string.Empty;
            }
            
            var units = descriptor.Units;

            return string.IsNullOrEmpty(units) ? $"{Value}" : $"{Value} {units}";
        }

        public override bool SetValue( string value )
        {
            // Parses with the current culture, unlike Value which uses invariant culture.
            var succeeded = decimal.TryParse(value, out var result);

            if( succeeded ) {
                SetValue( result );
            }
            
            return succeeded;
        }

        public override void RestoreBytes( byte[] bytes ) {
        	this.Update( bytes );
        }

        #region private

        protected object _lock = new ();
        /// <summary>
        /// The magnitude of _value is * _descriptor.ScaleFactor -- it's a whole integer.
        /// </summary>
        protected ulong _value;      // the value in _bytes as an unsigned long
        protected long _valueSigned; // the value in _bytes as a signed long

        protected byte[] _bytes; // may be less than 8

        private readonly NumericParameterDescriptor _descriptor;
        private byte[] _sized; // always 8 bytes

        // NOTE: BitConverter properties use little endian. Will need a swap if we are on a different
        // architecture
        public void SetValue( decimal newValue ) {
            lock (_lock) {
                if( _descriptor.Signed ) {
                    _valueSigned = (long)( newValue * _descriptor.ScaleFactor);
                } else {
                    _value = (ulong)(newValue * _descriptor.ScaleFactor);
                }

                GetSizedValue();
            }
        }

        /// <summary>
        /// Handles getting the value as appropriately sized for export. Sets bytes as well.
        /// </summary>
        private object GetSizedValue() {
            object result = null;

            try {
                switch( _descriptor.Size ) {
                    case 1:
                        if( _descriptor.Signed ) {
                            result = Convert.ToSByte( _valueSigned );
                            _bytes = new[] {unchecked((byte)(sbyte) result)};
                        } else {
                            result = Convert.ToByte( _value );
                            _bytes = new[] {(Byte) result};
                        }

                        break;
                    case 2:
                        if( _descriptor.Signed ) {
                            result = Convert.ToInt16( _valueSigned );
                            _bytes = BitConverter.GetBytes( (Int16) result );
                        } else {
                            result = Convert.ToUInt16( _value );
                            _bytes = BitConverter.GetBytes( (UInt16) result );
                        }

                        break;
                    case 4:
                        if( _descriptor.Signed ) {
                            result = Convert.ToInt32( _valueSigned );
                            _bytes = BitConverter.GetBytes( (int) result );
                        } else {
                            result = Convert.ToUInt32( _value );
                            _bytes = BitConverter.GetBytes( (UInt32) result );
                        }

                        break;
                    case 8:
                        if( _descriptor.Signed ) {
                            result = Convert.ToInt64( _valueSigned );
                            _bytes = BitConverter.GetBytes( (Int64) result );
                        } else {
                            result = _value;
                            _bytes = BitConverter.GetBytes( (UInt64) result );
                        }

                        break;
                    // Size 3 leaves _bytes as it was.
                    case 3:
                        break;
                }
            } catch( OverflowException ) {
                if( _descriptor.Signed ) {
                    result = Convert.ToInt64( _valueSigned );
                    _bytes = BitConverter.GetBytes( (Int64) result );
                } else {
                    result = _value;
                    _bytes = BitConverter.GetBytes( (UInt64) result );
                }
            }

            return result;
        }

        /// <summary>
        /// Sets the _value to a suitable default value and populates the _bytes field.
        /// 
        /// Default must not be in an error state.
        /// </summary>
        private void SetDefault() {
            var descriptor = Descriptor;
            var minValue   = descriptor.GetMinValue();
            var maxValue   = descriptor.GetMaxValue();

            if( minValue >= 0 ) {
                SetValue( minValue );
                return;
            }

            if( maxValue < 0 ) {
                SetValue( minValue );
                return;
            }

            SetValue( 0 );
        }
        #endregion


        /// <summary>
        /// Copies at most Size bytes from offset, zero filling the rest of the 8-byte scratch, so
        /// short input reads as a smaller value with no sign extension. Returns bytes actually
        /// read.
        /// </summary>
        public override int Update( byte[] bytes, int offset = 0 )
        {
            if (bytes == null) {
                throw new ArgumentNullException(nameof(bytes));
            }

            // The scratch buffer is shared, so it is filled and read under the same lock as the value.
            lock( _lock ) {
                // Determine how much to read. Minimum of available source data or destination data
                Array.Clear( _sized, 0, _sized.Length );

                // Value to be extracted is not the right size, or the buffer is too small.
                var maxUsable = Math.Min( this.Descriptor.Size, bytes.Length - offset );

                // Copy the source array into the destination --
                Array.Copy( bytes, offset, _sized, 0, maxUsable );

                object result       = null;

                switch( _descriptor.Size ) {
                    case 1:
                        if (_descriptor.Signed) {
                            result = (SByte) _sized[0];
                        } else {
                            result = _sized[0];
                        }

                        break;

                    case 2:
                        if( _descriptor.Signed ) {
                            result = BitConverter.ToInt16( _sized, 0 );
                        } else {
                            result = BitConverter.ToUInt16( _sized, 0 );
                        }

                        break;

                    case 4:
                        if( _descriptor.Signed ) {
                            result = BitConverter.ToInt32( _sized, 0 );
                        } else {
                            result = BitConverter.ToUInt32( _sized, 0 );
                        }

                        break;

                    case 8:
                        if( _descriptor.Signed ) {
                            result = BitConverter.ToInt64( _sized, 0 );
                        } else {
                            result = BitConverter.ToUInt64( _sized, 0 );
                        }

                        break;

                    default:
                        throw new InvalidOperationException( "Unknown integer size" );
                }

                // Assign the appropriate value to the stored value, and its corresponding bytes to the bytes array
                // _bytes is always Size bytes after a raw update, even if the source was shorter.
                _bytes = new byte[_descriptor.Size];
                Array.Copy( _sized, _bytes, _descriptor.Size );

                if( _descriptor.Signed ) {
                    this._valueSigned = Convert.ToInt64( result );
                } else {
                    this._value = Convert.ToUInt64( result );
                }

                return maxUsable;
            }
        }

        /// <summary>
        /// Exports the scaled value with the current culture's number format; ImportValue parses it
        /// back the same way.
        /// </summary>
        public override string ExportValue()
        {
            if (Descriptor.ScaleFactor == 0m) {
                return String.Empty;
            }

            return string.Format("{0}", Value);
        }

        public override bool ImportValue( string importText )
        {
            var succeeded = decimal.TryParse(importText, out var result);

            if( succeeded ) {
                SetValue(result);
            }

            return succeeded;
        }

    }
}
