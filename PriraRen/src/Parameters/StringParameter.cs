/*
 * Holds a lock-guarded string parameter carried as ASCII bytes. Update decodes from the offset to
 * the end of the buffer and cuts at the first NUL, so a zero-padded field yields just its text.
 * GetBytes encodes the text back without a terminator. Text writes through SetValue and
 * ImportValue always report success.
 */
#region Using
using System;
#endregion

namespace PriraRen.Parameters
{
    public class StringParameter : ControllerParameter
    {
        private string _value;
        public int MaximumLength { get; set; }

        public int MinimumLength { get; set; }

        public override object Value {
            get {
                lock( _lock ) {
                    return _value;
                }
            }
            set {
                // Only a string is accepted. A null fails the type test and throws, as does a
                // value of any other type.
                if( value is string val ) {
                    lock( _lock ) {
                        this._value = val;
                    }
                } else {
                    throw new ArgumentException( "unexpected type for value setter, expected string" );
                }
            }
        }

        private readonly object _lock = new ();


        public StringParameter( ControllerParameterDescriptor descriptor ) : base(descriptor)
        {
            // None of this class's methods check these limits.
            MaximumLength = Int32.MaxValue;
            MinimumLength = 0;
        }

        public override int Update( byte[] source, int offset = 0 )
        {
            // Takes every byte from offset to the end, so the return value counts the whole
            // remainder, including any bytes after a NUL. For example, a 16-byte buffer read at
            // offset 4 returns 12.
            int    length2Use = source.Length - offset;
            string rawData    = System.Text.Encoding.ASCII.GetString( source, offset, length2Use );
            
            var pos = rawData.IndexOf('\0');

            if (pos > -1) {
                rawData = rawData.Substring(0, pos);
            }
            
            this.Value = rawData;

            return length2Use;
        }

        public override void RestoreBytes( byte[] bytes )
        {
        	this.Update(bytes);
        }

        public override byte[] GetBytes()
        {
            // ASCII encoding turns any non-ASCII character into '?'.
            byte[] result = System.Text.Encoding.ASCII.GetBytes( (string) this.Value );

            return result;
        }
        
        public override bool SetValue( string value )
        {
            Value = value;
            return true;
        }

        public override string ExportValue()
        {
            return (string) Value;
        }

        public override bool ImportValue(string importText)
        {
            Value = importText;

            return true;
        }
    }
}
