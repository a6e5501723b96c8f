#region Using
using System;
#endregion

namespace PriraRen.Parameters
{
    /// <summary>
    /// Static definition of a setting: identity, type, units and routing, shared by every value
    /// instance built from it.
    /// </summary>
    public abstract class ControllerParameterDescriptor
    {
        public string Description { get; set; }

        public uint Id { get; set; }

        /// <summary>
        /// The name for this descriptor.
        /// </summary>
        public string Name { get; set; }

        public string Units { get; set; }

        public bool IncludeInList { get; set; }

        /// <summary>
        /// This instance may be a routed instance, which notionally indicates a target device used
        /// by the downstream system to determine where to delivery any message containing this
        /// instance. This representation is known as TargetDevice which may be null or empty, if 
        /// the controller is the direct target for this parameter.
        /// </summary>
        public string TargetDevice { get; set; }

        /// <summary>
        /// Routed instances should have a TargetDevice assigned.
        /// </summary>
        public bool IsRoutedParameter => !string.IsNullOrWhiteSpace(TargetDevice);

        public ParameterType ParameterType { get; set; }

        public bool ReadOnly { get; set; } = false;


        public abstract string Validate( ControllerParameter parameter ); // validate a controller parameter instance against the specifications given (descriptor instance)
        public abstract string Validate(); // validate the controller parameter set up in this instance (e.g, minimum <= maximum)

        public abstract ControllerParameter CreateStoreInstance();

        /// <summary>
        /// Fields are assigned before the null check, so the exception is raised only after they
        /// are set; a null name always throws.
        /// </summary>
        protected ControllerParameterDescriptor( ParameterType type, uint id, string name )
        {
            this.ParameterType = type;
            this.Id = id;
            this.Name = name;
            IncludeInList = true;

            if (name == null) {
                throw new ArgumentNullException( "Invalid parameter specification - name required" );
            }
        }

        /// <summary>
        /// The same as the constructor above, with the id given first.
        /// </summary>
        protected ControllerParameterDescriptor( uint id, ParameterType type, string name ) : this( type, id, name )
        {
            IncludeInList = true;
        }
    }
}
