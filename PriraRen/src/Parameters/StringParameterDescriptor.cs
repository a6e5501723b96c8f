/*
 * Describes a string parameter by an allowed length range, 0 to Int32.MaxValue by default, and
 * creates StringParameter stores. Validate(parameter) checks the stored text's length against that
 * range. Validate() checks that the range itself is not reversed.
 */
#region Using
using System;
#endregion

namespace PriraRen.Parameters
{
    public class StringParameterDescriptor : ControllerParameterDescriptor
    {
        public StringParameterDescriptor( uint id, string name ) : base( ParameterType.String, id, name )
        { 
            MinimumLength = 0;
            MaximumLength = Int32.MaxValue;
        }

        public int MinimumLength { get; set; }
        public int MaximumLength { get; set; }

        /// <summary>
        /// A length outside the limits returns an error text; a valid value returns null.
        /// </summary>
        public string Validate( StringParameter parameter )
        {
            // Checks run in order: ValueError first, then null text, then length, and only the
            // first failure's message is returned.
            var text = parameter.Value as string;

            if (parameter.ValueError) {
                return "Unable to retrieve/set value";
            }

            if( text == null ) {
                return "String is null";
            }

            // Both bounds are inclusive: with a range of 2 to 5, a length of 5 passes and a length
            // of 6 fails.
            if (text.Length >= MinimumLength && text.Length <= MaximumLength) {
                return null;
            }
            
            return "Length outside specified range";
        }

        public override string Validate( ControllerParameter parameter )
        {
            if( parameter is StringParameter ) { 
                return Validate( (StringParameter)parameter );
            }
            throw new ArgumentException( "Incorrect parameter type for validation." );
        }

        public override string Validate() {
            if( MinimumLength > MaximumLength ) 
                return "MinimumLength cannot be greater than MaximumLength";
            return null;
        }

        public override ControllerParameter CreateStoreInstance()
        {
            return new StringParameter( this );
        }
    }
}
