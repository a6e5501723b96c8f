/*
 * Describes an enumeration parameter as a list of named options layered over a separate base
 * descriptor that supplies the stored number. CreateStoreInstance needs BaseTypeDescriptor
 * assigned and at least one option, because it seeds the new parameter with the first option's
 * value. Validate() checks the option list itself, while Validate(parameter) checks a live value
 * against that list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PriraRen.Parameters
{
    public class EnumerationParameterDescriptor : ControllerParameterDescriptor
    {
        public ControllerParameterDescriptor BaseTypeDescriptor { get; set; }

        public IList<EnumerationParameterOption> AllowedValues { get; set; }

        public EnumerationParameterDescriptor( uint id, string name ) : base( ParameterType.Enumeration, id, name )
        { 
            AllowedValues = new List<EnumerationParameterOption>();
        }

        public override string Validate( ControllerParameter parameter ) {
            if( parameter is EnumerationParameter enumerationParameter ) {
                return Validate( enumerationParameter );
            }
            throw new System.InvalidOperationException( $"Cannot validate instance of provided type ({parameter?.GetType().FullName ?? "null"})" );
        }

        public override string Validate()
        {
            if( AllowedValues.Count == 0) {
                return "Must have at least one value";
            }
            if (!CheckForDuplicateNames()) {
                return "All value names must be unique";
            }
            return null;
        }

        public override ControllerParameter CreateStoreInstance()
        {
            if (BaseTypeDescriptor == null) {
                throw new InvalidOperationException("Must assign the base type descriptor first.");
            }
            
            EnumerationParameter instance = new EnumerationParameter(this);
                        
            // On an empty AllowedValues list this index throws ArgumentOutOfRangeException;
            // Validate() reports that case as "Must have at least one value".
            instance.Value = AllowedValues[0].Value;
            
            return instance;
        }

        private string Validate( EnumerationParameter parameter ) {
            
            if (parameter.ValueError) {
                return "Unable to retrieve/set value";
            }
            
            foreach (var option in AllowedValues) {
                // Uses object.Equals, so the boxed types must match as well as the number: a Value
                // of 3L does not equal an option stored as the int 3.
                if( parameter.Value.Equals( option.Value ) ) {
                    return null;
                }
            }

            return "Value outside specified range";
        }

        private bool CheckForDuplicateNames() {
            
            // Duplicate names collapse in the set, so a smaller count means a repeat: the names A,
            // B, A give 2 against a list of 3.
            var names   = new HashSet<string>(AllowedValues.Select(v => v.Name));
            var success = names.Count == AllowedValues.Count;
            return success;
        }
    }
}
