/*
 * Holds a single lock-guarded bool for a controller parameter and moves it between raw bytes,
 * parsed text and display labels. Writes from bytes, text or an object all go through the Value
 * setter. GetValueString reads the descriptor's OnLabel or OffLabel to show the state.
 */
#region Using
using System;
using System.Globalization;
#endregion

namespace PriraRen.Parameters
{
    public class BooleanParameter : ControllerParameter
    {
        public override object Value { 
            get {
                lock( _lock ) { 
                    return _currentValue;
                }
            }
            set {
                // A bool is stored as is. Any other IConvertible goes through ToBoolean with the
                // invariant culture, so a nonzero number becomes true and the string "True"
                // becomes true. A string that ToBoolean cannot parse throws from that call.
                if (value is bool newValue) { 
                    lock( _lock ) {
                        _currentValue = newValue;
                    }
                } else if (value is IConvertible convertibleNewValue){
                    lock( _lock ) {
                        _currentValue = convertibleNewValue.ToBoolean(CultureInfo.InvariantCulture);
                    }
                }else {
                    throw new ArgumentException( "Expected a valid boolean for value" );
                }
            }
        }

        private bool _currentValue;
        
        private readonly object _lock = new ();


        public BooleanParameter( BooleanParameterDescriptor descriptor ) : base(descriptor)
        {

        }

        public override int Update(byte[] source, int offset = 0)
        {
            // Reads one byte at offset, and any nonzero byte counts as true.
            var newValue = BitConverter.ToBoolean( source, offset );
            
            this.Value = newValue;

            // Returns one byte, so a caller walking a packed buffer can advance its offset by it.
            return BitConverter.GetBytes( newValue ).Length;
        }

        public override byte[] GetBytes()
        {
            var result = BitConverter.GetBytes((bool) Value);

            return result;
        }

        public override void RestoreBytes(byte[] bytes)
        {
            // Starts at offset 0, so the bytes returned by GetBytes round-trip.
            Update( bytes );
        }

        public override bool SetValue(string value)
        {
            // Unlike the Value setter, this accepts only "True" or "False", case-insensitively. On
            // failure the value is left unchanged and false is returned.
            var succeeded = bool.TryParse(value, out var result);

            if (succeeded) {
                this.Value = result;
            }

            return succeeded;
        }

        public override string GetValueString() {
            var descriptor = (BooleanParameterDescriptor) this.DescriptorInstance;

            return _currentValue ? descriptor.OnLabel : descriptor.OffLabel;
        }
        
        public override string ExportValue()
        {
            return _currentValue.ToString();
        }

        public override bool ImportValue(string importText)
        {
            var succeeded = bool.TryParse( importText, out var result );

            if (succeeded) {
                Value = result;
            }

            return succeeded;
        }
    }
}
