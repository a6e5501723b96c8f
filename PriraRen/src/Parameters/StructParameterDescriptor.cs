/*
 * Models a composite controller parameter whose value is an ordered list of child parameters. The
 * descriptor holds child descriptors, and CreateStoreInstance builds a StructParameter that
 * creates one child store per descriptor, in order. Decoding walks the children across a byte
 * array, each starting where the previous one stopped, and encoding concatenates the children's
 * bytes. Validation checks the struct's ValueError flag first, then requires a matching child
 * count and returns the first child error. One lock guards the Value accessors and GetBytes.
 */
using System;
using System.Collections.Generic;

namespace PriraRen.Parameters
{
    internal class StructParameter : ControllerParameter
    {
        /// <summary>
        /// Guards the Value getter and setter and GetBytes. Update, and so RestoreBytes, run
        /// without it.
        /// </summary>
        private readonly object _lock = new();
        /// <summary>
        /// Holds the concatenated element bytes as last set or read by GetBytes.
        /// </summary>
        protected byte[]? _bytes;

        /// <summary>
        /// Set once in the constructor and non-null afterwards, holding one store per element
        /// descriptor in descriptor order.
        /// </summary>
        public List<ControllerParameter>? Elements { get; private set; }
        
        public override object? Value
        {
            get
            {
                lock (_lock)
                {
                    // Each read returns a new list of the element values in element order. An
                    // element that is itself a struct contributes its own nested list.
                    var values = new List<object?>();
                    if (Elements is not null)
                        foreach (var element in Elements)
                            values.Add(element.Value);

                    return values;
                }
            }

            set
            {
                // Only a List<object?> is accepted. A list with another element type, such as
                // List<int>, fails this pattern and throws.
                if (value is List<object?> listObj)
                {
                    lock (_lock)
                    {
                        var bytes = new List<byte>();
                        if (Elements is not null)
                        {
                            // Elements are indexed by position in the input list. A longer list
                            // throws ArgumentOutOfRangeException; a shorter one updates only the
                            // first elements, and _bytes then holds only their bytes.
                            for (var i = 0; i < listObj.Count; i++)
                            {
                                Elements[i].Value = listObj[i];
                                bytes.AddRange(Elements[i].GetBytes());
                            }
                        }

                        _bytes = bytes.ToArray();
                    }
                }
                else
                {
                    throw new ArgumentException("Unexpected values for the value setter");
                }
            }
        }

        /// <summary>
        /// The descriptor must be a StructParameterDescriptor, or the cast throws
        /// InvalidCastException. Its element list is read only here, so elements added to the
        /// descriptor later do not reach this instance.
        /// </summary>
        public StructParameter(ControllerParameterDescriptor descriptor)
            : base(descriptor)
        {
            var structDescriptor = (StructParameterDescriptor)descriptor;
            Elements = new List<ControllerParameter>();
            foreach (var controllerParameterDescriptor in structDescriptor.Elements)
            {
                Elements.Add(controllerParameterDescriptor.CreateStoreInstance());
            }
        }

        /// <summary>
        /// Elements read one after another from the offset; the returned count is how many bytes
        /// they used.
        /// </summary>
        public override int Update(byte[] bytes, int offset = 0)
        {
            var bytesUsed = 0;

            if (bytes == null)
            {
                throw new ArgumentNullException(nameof(bytes));
            }

            if (Elements is not null)
            {
                for (var i = 0; i < Elements.Count; i++)
                {
                    // Once the next start reaches the end of the array, the remaining elements are
                    // skipped and keep their old values. For example, offset 4, a 10-byte array
                    // and elements using 2 and 4 bytes read at 4 and 6 and return 6.
                    if (offset + bytesUsed < bytes.Length)
                    {
                        // Each element starts where the one before it stopped, counted from the
                        // offset argument.
                        bytesUsed += Elements[i].Update(bytes, offset + bytesUsed);
                    }
                }
            }

            return bytesUsed;
        }

        public override byte[]? GetBytes()
        {
            lock (_lock)
            {
                // Built from the elements on every call, so it follows Update and RestoreBytes too.
                var bytes = new List<byte>();
                if (Elements is not null)
                    foreach (var element in Elements)
                        bytes.AddRange(element.GetBytes());

                _bytes = bytes.ToArray();
                return _bytes;
            }
        }

        /// <summary>
        /// Decodes into the elements, which GetBytes then reflects.
        /// </summary>
        public override void RestoreBytes(byte[] bytes)
        {
            Update(bytes, 0);
        }

        public override bool SetValue(string newValue)
        {
            lock (_lock)
            {

            }

            return false;
        }

        public override string ExportValue()
        {
            return "";
        }

        public override bool ImportValue(string importText)
        {
            return false;
        }
    }


    public class StructParameterDescriptor : ControllerParameterDescriptor
    {
        public IList<ControllerParameterDescriptor> Elements { get; set; }

        /// <summary>
        /// Starts with no elements. Callers must fill Elements before CreateStoreInstance, because
        /// each store builds its children when it is created.
        /// </summary>
        public StructParameterDescriptor(uint id, string name)
            : base(ParameterType.Struct, id, name)
        {
            Elements = new List<ControllerParameterDescriptor>();
        }

        public override ControllerParameter CreateStoreInstance()
        {
            return new StructParameter(this);
        }

        public override string? Validate()
        {
            return null;
        }

        /// <summary>
        /// A null parameter, or any type other than StructParameter, throws ArgumentException
        /// instead of returning a message.
        /// </summary>
        public override string? Validate(ControllerParameter? parameter)
        {
            if (parameter is StructParameter structParameter)
            {
                return Validate(structParameter);
            }

            throw new ArgumentException("Can only process StructParameter types", nameof(parameter));
        }

        private string? Validate(StructParameter parameter)
        {
            if (parameter.ValueError)
            {
                return "Unable to retrieve/set value";
            }

            var parameterList = parameter.Elements!;

            // A child count that differs from this descriptor's throws an exception rather than
            // returning a validation message.
            if (Elements.Count != parameterList.Count)
            {
                throw new ArgumentException("The struct parameter elements do not match the struct descriptor elements.");
            }

            // Children are checked in order, and the first non-empty message is returned; later
            // children are not checked once one fails.
            for (var i = 0; i < Elements.Count; i++)
            {
                var error = Elements[i].Validate(parameterList[i]);
                if (!string.IsNullOrEmpty(error)) return error;
            }

            return null;
        }
    }
}
