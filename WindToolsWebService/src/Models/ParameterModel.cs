/*
 * Carries a parameter id and its value as an untyped object, built either from a live parameter or
 * from an asynchronous get result.
 */
using JcaController.Parameters;

namespace WindToolsWebService.Models
{
    public class ParameterModel
    {
        public ParameterId ParameterId { get; set; }
        public object Value { get; set; }

        /// <summary>
        /// Overwrites both fields in place from a live parameter, reading the value through
        /// TryGetObject.
        /// </summary>
        public void UpdateFromParameter(IParameter parameter)
        {
            ParameterId = parameter.Description.ParameterId;
            parameter.TryGetObject(out object value);
            Value = value;
        }

        public static ParameterModel Create(IParameter parameter)
        {
            ParameterModel model = new ParameterModel() { ParameterId = parameter.Description.ParameterId };
            parameter.TryGetObject(out object value);
            model.Value = value;
            return model;
        }

        /// <summary>
        /// Copies the id and value straight from an async get result, with no parameter lookup.
        /// </summary>
        public static ParameterModel Create(ParameterAsyncGetResult parameter)
        {
            return new ParameterModel()
            {
                ParameterId = parameter.ParameterId,
                Value = parameter.Value
            };
        }
    }
}
