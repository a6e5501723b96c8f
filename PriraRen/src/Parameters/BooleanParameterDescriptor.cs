#region Using
using System;
#endregion

namespace PriraRen.Parameters
{

    /// <summary>
    /// Describes an on/off setting and the labels used to display its two states.
    /// </summary>
    public class BooleanParameterDescriptor : ControllerParameterDescriptor
    {
        /// <summary>
        /// Constructor for BooleanParameterDescriptor
        /// </summary>
        public BooleanParameterDescriptor( uint id, string name ) : base( ParameterType.Boolean,id, name )
        { 
            OnLabel = DefaultOnLabel;
            OffLabel = DefaultOffLabel;
        }

        public const string DefaultOnLabel = "On";
        public const string DefaultOffLabel = "Off";
        /// <summary>
        /// Used when reading back data, set to "On" as a default.
        /// </summary>
        public string OnLabel { get; set; }
        /// <summary>
        /// Used when reading back data, set to "Off" as a default.
        /// </summary>
        public string OffLabel { get; set; }


        /// <summary>
        /// Only a retrieval error fails; a bool has no range to check.
        /// </summary>
        public string Validate( BooleanParameter parameter )
        {
            if (parameter.ValueError) {
                return "Unable to retrieve/set value";
            }

            return null;
        }

        public override string Validate( ControllerParameter parameter )
        {
            if( parameter is BooleanParameter ) {
                return Validate( (BooleanParameter)parameter );
            }
            throw new ArgumentException( "Incorrect type of parameter" );
        }

        public override ControllerParameter CreateStoreInstance()
        {
            return new BooleanParameter( this );
        }

        public override string Validate()
        {
            return null;
        }
    }

}
