/*
 * Describes a fixed-width integer parameter: its byte size and signedness, its allowed raw range
 * and a decimal scale. The constructor maps NumericType to Size and Signed, then seeds the range
 * from the full span of that width. Callers may narrow the range through the setters, which only
 * touch the range that matches the sign. Ranges are kept in raw integer units; GetMinValue and
 * GetMaxValue divide by ScaleFactor to give scaled values, while CheckRange tests a parameter's
 * stored bytes against the raw limits.
 */
using System;

#region Using
#endregion

namespace PriraRen.Parameters
{
    public class NumericParameterDescriptor : ControllerParameterDescriptor
    {
        // Validation messages
        public const string ReverseRangeMessage   = "MinValue greater than MaxValue";
        public const string RangeExceedsBoundsMessage = "Range set outside limits (determined by size)";
        public const string ScaleOutOfRange = "Scale out of range";
        public const string InvalidSize = "Invalid Size value";


        public NumericParameterType NumericType { get; private set; }
        public ulong MaxValue { get; set; }
        public ulong MinValue { get; set; }
        public Int64 MinSignedValue { get; set; }
        public Int64 MaxSignedValue { get; set; }
        public bool Signed { get; protected set; }
        public virtual int Scale { get; set; }
        /// <summary>
        /// Ten to the power Scale: Scale 2 gives 100, so a raw 1234 reads as 12.34. A negative
        /// Scale gives a fraction that Floor turns into 0.
        /// </summary>
        public decimal ScaleFactor => Convert.ToDecimal(Math.Floor(Math.Pow(10, Scale)));
        public int Size { get; protected set; }
        public bool UseUpDownControl { get; set; }



        public NumericParameterDescriptor( NumericParameterType numericType, uint id, string name ) : base( ParameterType.Numeric, id, name )
        {
            NumericType = numericType;

            // Must run before AssignRange, which indexes its tables by Size and picks a table by
            // Signed.
            BuildSizeAndSign();
            this.UseUpDownControl = false;
            AssignRange();
        }

        public decimal GetMinValue()
        {
            decimal result = 0;

            try {
                result = Signed ? Convert.ToDecimal(MinSignedValue) : Convert.ToDecimal(MinValue);
            }
            catch( InvalidCastException ) {
                if( Signed ) {
                    result =  Decimal.MinValue;
                }
            }

            // Scales the raw limit: a MinSignedValue of -500 with Scale 2 gives -5.
            return (result / ScaleFactor);
        }

        public decimal GetMaxValue()
        {
            decimal result = 0;
            try {
                result = Signed ? Convert.ToDecimal(MaxSignedValue) : Convert.ToDecimal( MaxValue );
            }
            catch( InvalidCastException ) {
                if( Signed ) {
                    result = Decimal.MinValue;
                }
            }
            // Same scaling: an unsigned 16-bit range with Scale 1 gives 65535 / 10 = 6553.5.
            return (result / ScaleFactor);
        }

        /// <summary>
        /// Each setter pair writes only the field that matches Signed, so calling the overload for
        /// the other sign has no effect.
        /// </summary>
        public void SetMinValue( Int64 value ) {
            if (Signed) {
                MinSignedValue = value;
            }
        }

        public void SetMinValue( UInt64 value ) {
            if( !Signed ) {
                MinValue = value;
            }
        }

        public void SetMaxValue( Int64 value ) {
            if (Signed) {
                MaxSignedValue = value;
            }
        }

        public void SetMaxValue( UInt64 value ) 
        {
            if( !Signed ) {
                MaxValue = value;
            }
        }

        public override ControllerParameter CreateStoreInstance()
        {
            return new NumericParameter( this );
        }

        /// <summary>
        /// Reports only the first problem found, so a reversed range is reported ahead of a bad
        /// Size; null means valid.
        /// </summary>
        public override string Validate() {
            string result = null;

            if (Signed) {
                if( MinSignedValue > MaxSignedValue ) {
                    result = "Invalid range (min greater than max)";
                }
            } else {
                if( MinValue > MaxValue ) {
                    result = "Invalid range (min greater than max)";
                }
            }

            if (result == null && !ValidateSize()) {
                result = InvalidSize;
            }

            return result;
        }

        public override string Validate( ControllerParameter parameter ) {
            if( parameter is NumericParameter numberParameter ) {
                return Validate( numberParameter );
            }
            throw new ArgumentException( "Can only process NumericParameter types", nameof( parameter ) );
        }

        /// <summary>
        /// ValueError is checked before the range, and null is returned when both checks pass.
        /// </summary>
        protected string Validate( NumericParameter parameter )
        {
            if (parameter.ValueError) {
                return "Unable to retrieve/set value";
            }
            if( !CheckRange( parameter ) ) {
                return "Out of range";
            }

            return null;
        }

        // check numeric range -> should be good
        protected bool CheckRange( NumericParameter parameter )
        {
            if( Signed ) {
                return CheckRangeSigned( parameter );
            }

            // Widens the stored bytes to 8 zero-filled bytes with no sign extension, so the two
            // bytes FF FF read as 65535.
            Byte[] sized = new byte[8];

            Array.Clear( sized, 0, sized.Length );

            Byte[] src = parameter.GetBytes();

            // Copies at most 8 bytes, so a longer buffer contributes only its first 8.
            Array.Copy( src, sized, Math.Min( src.Length, sized.Length ) );

            // ToUInt64 does not do sign extension of any kind
            UInt64 value = BitConverter.ToUInt64( sized, 0 );

            return value >= MinValue && value <= MaxValue;
        }

        protected bool CheckRangeSigned( NumericParameter parameter )
        {
            Byte[] src = parameter.GetBytes();

            // In little-endian order the last byte is the most significant, so its top bit is the
            // sign.
            int    testByte  = ( src[src.Length - 1] & 0x80 ) >> 7; // sign bit appropriately set
            Byte[] sized     = new byte[8];

            Array.Clear( sized, 0, sized.Length );
            Array.Copy( src, sized, Math.Min( sized.Length, src.Length ) );

            // Sign-extends by filling the upper bytes with 0xFF: the single byte FE becomes FE FF
            // FF FF FF FF FF FF, which reads as -2.
            if( sized.Length > src.Length && testByte == 1 ) // input array is signed and sized has more values than src
            {
                for( int i = src.Length; i < sized.Length; i++ ) {
                    sized.SetValue( Byte.MaxValue, i );
                }
            }

            // ToInt64 properly performs sign extension
            Int64 value = BitConverter.ToInt64( sized, 0 );

            return value >= MinSignedValue && value <= MaxSignedValue;
        }

        protected bool ValidateSize()
        {
            // Only widths that have a matching integer type are valid, so a Size of 3 fails.
            return Size == 1 || Size == 2 || Size == 4 || Size == 8;
        }

        private void BuildSizeAndSign()
        {
            // The Fixed and plain variants of each width map to the same Size and Signed; the
            // scale is held separately in Scale.
            switch( NumericType ) {

                case NumericParameterType.SignedFixed8Bit:
                    Size = 1; Signed = true;
                    break;

                case NumericParameterType.SignedFixed16Bit:
                    Size = 2; Signed = true;
                    break;

                case NumericParameterType.SignedFixed32Bit:
                    Size = 4; Signed = true;
                    break;

                case NumericParameterType.SignedFixed64Bit:
                    Size = 8; Signed = true;
                    break;

                case NumericParameterType.UnsignedFixed8Bit:
                    Size = 1; Signed = false;
                    break;

                case NumericParameterType.UnsignedFixed16Bit:
                    Size = 2; Signed = false;
                    break;

                case NumericParameterType.UnsignedFixed32Bit:
                    Size = 4; Signed = false;
                    break;

                case NumericParameterType.UnsignedFixed64Bit:
                    Size = 8; Signed = false;
                    break;

                case NumericParameterType.Signed8Bit:
                    Size = 1; Signed = true;
                    break;

                case NumericParameterType.Signed16Bit:
                    Size = 2; Signed = true;
                    break;

                case NumericParameterType.Signed32Bit:
                    Size = 4; Signed = true;
                    break;

                case NumericParameterType.Signed64Bit:
                    Size = 8; Signed = true;
                    break;

                case NumericParameterType.Unsigned8Bit:
                    Size = 1; Signed = false;
                    break;

                case NumericParameterType.Unsigned16Bit:
                    Size = 2; Signed = false;
                    break;

                case NumericParameterType.Unsigned32Bit:
                    Size = 4; Signed = false;
                    break;

                case NumericParameterType.Unsigned64Bit:
                    Size = 8; Signed = false;
                    break;

                default:
                    // An unlisted type stops construction here, before AssignRange runs.
                    throw new Exception( "Unknown numeric parameter type." );
            }
        }

        private void AssignRange()
        {
            // The tables have 9 entries indexed directly by byte count. Sizes 1, 2, 4 and 8 hold
            // the type limits, and the gaps hold 0.
            if( Size >= 0 && Size < SignedMinimums.Length ) {

                if( Signed ) {
                    MinSignedValue = SignedMinimums[Size];
                    MaxSignedValue = SignedMaximums[Size];
                } else {
                    MaxValue = UnsignedMaximums[Size];
                    MinValue = 0;
                }

            }
        }

        /// <summary>
        /// Indexed by Size in bytes: UnsignedMaximums[2] is 65535 and SignedMinimums[1] is -128.
        /// </summary>
        static readonly UInt64[] UnsignedMaximums = new UInt64[] {0, Byte.MaxValue, UInt16.MaxValue, 0, UInt32.MaxValue, 0, 0, 0, UInt64.MaxValue };
        static readonly Int64[]  SignedMinimums   = new Int64[] { 0, SByte.MinValue, Int16.MinValue, 0, Int32.MinValue, 0, 0, 0, Int64.MinValue };
        static readonly Int64[]  SignedMaximums   = new Int64[] { 0, SByte.MaxValue, Int16.MaxValue, 0, Int32.MaxValue, 0, 0, 0, Int64.MaxValue };
    }
}
