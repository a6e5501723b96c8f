// Stand-in for the maker's device library (JcaController.Parameters): the application
// configuration types, and parameter reads and writes against the simulated devices.
using System.Globalization;
using Common.Tools.Background;
using JcaController.Communication;

namespace JcaController.Parameters
{
    /// <summary>How a parameter's value is represented on the device.</summary>
    public enum ParameterType { Integer, Number, String }

    /// <summary>Whether a configuration entry is a parameter category or a data page.</summary>
    public enum PageType { Parameter, Page }

    /// <summary>Identifies a parameter on one controller; equal when Id and ControllerIndex are.</summary>
    public record ParameterId
    {
        public uint Id { get; set; }
        public uint ControllerIndex { get; set; }
    }

    /// <summary>One allowed value of an enumerated parameter.</summary>
    public class ParameterEnumerationOption
    {
        public string Name { get; set; } = "";
        public object Value { get; set; } = 0;
    }

    /// <summary>Describes a parameter: what it is, its type and the limits a value must keep.</summary>
    public record ParameterDescriptor
    {
        public ParameterId ParameterId { get; set; } = new ParameterId();
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public string Units { get; set; } = "";
        public bool ReadOnly { get; set; }
        public bool IncludeInList { get; set; }
        public ParameterType ParameterType { get; set; }
        public uint DecimalPlaces { get; set; }
        public decimal? MinValue { get; set; }
        public decimal? MaxValue { get; set; }
        public Type? ObjectType { get; set; }
        public uint? MinLength { get; set; }
        public uint? MaxLength { get; set; }
        public string? OnLabel { get; set; }
        public string? OffLabel { get; set; }
        public List<ParameterEnumerationOption>? AllowedValues { get; set; }
    }

    /// <summary>A parameter of a configuration.</summary>
    public class Parameter
    {
        public ParameterDescriptor Description { get; set; } = new ParameterDescriptor();
    }

    /// <summary>A category page or data page of a configuration and the parameters it shows.</summary>
    public class ApplicationParameterConfig
    {
        public PageType PageType { get; set; }
        public string? ParentCategory { get; set; }
        public string Category { get; set; } = "";
        public List<ParameterId> Parameters { get; set; } = new List<ParameterId>();
    }

    /// <summary>The parts of the front end a configuration turns on.</summary>
    public class ApplicationFeatures
    {
        public bool LiveData { get; set; }
        public bool Messages { get; set; }
        public bool Parameters { get; set; }
        public bool Reprogramming { get; set; }
        public bool DateTime { get; set; }
        public bool Files { get; set; }
        public bool DataLogging { get; set; }
        public bool EventLogging { get; set; }
        public bool BulkUpdate { get; set; }
        public bool TerminalAccess { get; set; }
    }

    /// <summary>An application configuration: its parameters, pages and features.</summary>
    public class ApplicationConfiguration
    {
        public string WindowTitle { get; set; } = "";
        public string Name { get; set; } = "";
        public string Version { get; set; } = "";
        public DateTime LastModified { get; set; }
        public string ImageName { get; set; } = "";
        public ApplicationFeatures Features { get; set; } = new ApplicationFeatures();
        public List<Parameter> Parameters { get; set; } = new List<Parameter>();
        public List<ApplicationParameterConfig> Configs { get; set; } = new List<ApplicationParameterConfig>();
    }

    /// <summary>A parameter value read from a device.</summary>
    public interface IParameter
    {
        ParameterDescriptor Description { get; }
        bool TryGetObject(out object value);
    }

    /// <summary>Outcome of a read or write of one parameter; Message says why it failed.</summary>
    public class ParameterResult
    {
        public ParameterId ParameterId { get; set; } = new ParameterId();
        public bool Success { get; set; }
        public string Message { get; set; } = "";
    }

    public class ParameterAsyncGetResult : ParameterResult
    {
        public object? Value { get; set; }
    }

    public class ParameterAsyncSetResult : ParameterResult
    {
    }

    public class ParameterSynchronousSetResult : ParameterResult
    {
    }

    /// <summary>A request to write a parameter from its text form.</summary>
    public class ParameterSetByStringRequest
    {
        public ParameterId ParameterId { get; set; } = new ParameterId();
        public string ParameterValueString { get; set; } = "";
    }

    /// <summary>Maps devices to controller indexes.</summary>
    public interface IDeviceIndexer
    {
        uint GetIndex(IDeviceConnection device);
        IDeviceConnection? GetDevice(uint controllerIndex);
    }

    /// <summary>Each simulated device keeps its place in devices.json as its index.</summary>
    public class DeviceIndexer : IDeviceIndexer
    {
        private readonly IDeviceConnectionManager _manager;

        public DeviceIndexer(IDeviceConnectionManager manager)
        {
            _manager = manager;
        }

        public uint GetIndex(IDeviceConnection device) => (uint)DeviceConnection.Simulated.IndexOf((DeviceConnection)device);

        public IDeviceConnection? GetDevice(uint controllerIndex) => _manager.ConnectedDevices.FirstOrDefault(x => GetIndex(x) == controllerIndex);
    }

    /// <summary>Reads and writes parameters of the current configuration.</summary>
    public interface IParameterManager
    {
        /// <summary>The parameters of the current configuration.</summary>
        List<Parameter> Parameters { get; set; }
        IParameterGetSetEngine GetSetEngine { get; }
        Task<List<ParameterAsyncGetResult>> GetRequest(List<ParameterId> parameterIds, int timeoutMs, int retryMs);
        Task<List<ParameterAsyncSetResult>> SetRequestByString(List<ParameterSetByStringRequest> requests);
        List<ParameterSynchronousSetResult> SetRequestByStringWithoutBulkSet(List<ParameterSetByStringRequest> requests);
    }

    /// <summary>Polls a chosen set of parameters in the background.</summary>
    public interface IParameterGetSetEngine
    {
        void Start();
        void StopNoWait();
        void RequestParametersToPoll(List<ParameterId> parameterIds);
        List<IParameter> PolledParameters { get; }
    }

    /// <summary>A polled value.</summary>
    public class PolledParameter : IParameter
    {
        private readonly object _value;

        public PolledParameter(ParameterDescriptor description, object value)
        {
            Description = description;
            _value = value;
        }

        public ParameterDescriptor Description { get; }

        public bool TryGetObject(out object value)
        {
            value = _value;
            return true;
        }
    }

    /// <summary>
    /// Parameter values live on the simulated device found by ControllerIndex, as text; the
    /// descriptor of the current configuration gives their type and the rules a new value must keep.
    /// </summary>
    public class ParameterManager : IParameterManager
    {
        private readonly IDeviceIndexer _deviceIndexer;

        public ParameterManager(IDeviceIndexer deviceIndexer, IBackgroundPollFactory pollFactory)
        {
            _deviceIndexer = deviceIndexer;
            GetSetEngine = new ParameterGetSetEngine(this, pollFactory);
        }

        public List<Parameter> Parameters { get; set; } = new List<Parameter>();

        public IParameterGetSetEngine GetSetEngine { get; }

        public Task<List<ParameterAsyncGetResult>> GetRequest(List<ParameterId> parameterIds, int timeoutMs, int retryMs)
        {
            return Task.FromResult(parameterIds.Select(Get).ToList());
        }

        public Task<List<ParameterAsyncSetResult>> SetRequestByString(List<ParameterSetByStringRequest> requests)
        {
            return Task.FromResult(requests.Select(x => Set<ParameterAsyncSetResult>(x)).ToList());
        }

        public List<ParameterSynchronousSetResult> SetRequestByStringWithoutBulkSet(List<ParameterSetByStringRequest> requests)
        {
            return requests.Select(x => Set<ParameterSynchronousSetResult>(x)).ToList();
        }

        /// <summary>The descriptor is found by Id: the configuration's ids name controller 0.</summary>
        public ParameterDescriptor? FindDescriptor(ParameterId id) => Parameters.Select(x => x.Description).FirstOrDefault(x => x.ParameterId.Id == id.Id);

        /// <summary>Reads a value, typed by its descriptor; a value never written reads as the type's default.</summary>
        public ParameterAsyncGetResult Get(ParameterId id)
        {
            var result = new ParameterAsyncGetResult { ParameterId = id };
            ParameterDescriptor? descriptor = FindDescriptor(id);
            if (descriptor == null || _deviceIndexer.GetDevice(id.ControllerIndex) is not DeviceConnection device)
            {
                result.Message = descriptor == null ? "Unknown parameter" : "No device at this controller index";
                return result;
            }
            device.Parameters.TryGetValue(id.Id, out string? text);
            result.Value = ToObject(descriptor, text);
            result.Success = true;
            return result;
        }

        private static object ToObject(ParameterDescriptor descriptor, string? text)
        {
            Type type = descriptor.ObjectType ?? typeof(string);
            if (type == typeof(string))
            {
                return text ?? "";
            }
            if (text == null)
            {
                return Activator.CreateInstance(type)!;
            }
            if (type == typeof(bool))
            {
                return bool.Parse(text);
            }
            if (descriptor.ParameterType == ParameterType.Number)
            {
                return decimal.Parse(text, CultureInfo.InvariantCulture);
            }
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        private T Set<T>(ParameterSetByStringRequest request) where T : ParameterResult, new()
        {
            var result = new T { ParameterId = request.ParameterId };
            ParameterDescriptor? descriptor = FindDescriptor(request.ParameterId);
            string? error = descriptor == null ? "Unknown parameter" : null;
            string? text = null;
            if (descriptor != null && _deviceIndexer.GetDevice(request.ParameterId.ControllerIndex) is DeviceConnection device)
            {
                error = Validate(descriptor, request.ParameterValueString ?? "", out text);
                if (error == null)
                {
                    device.Parameters[request.ParameterId.Id] = text!;
                }
            }
            else
            {
                error ??= "No device at this controller index";
            }
            result.Success = error == null;
            result.Message = error ?? "";
            return result;
        }

        /// <summary>Checks a value against its descriptor; gives the reason it is refused, or null and the value to store.</summary>
        public static string? Validate(ParameterDescriptor descriptor, string value, out string? stored)
        {
            stored = null;
            Type type = descriptor.ObjectType ?? typeof(string);
            if (descriptor.ReadOnly)
            {
                return "Parameter is read-only";
            }
            if (descriptor.AllowedValues != null && descriptor.AllowedValues.Count > 0)
            {
                ParameterEnumerationOption? option = descriptor.AllowedValues.FirstOrDefault(x =>
                    string.Equals(x.Name, value, StringComparison.OrdinalIgnoreCase) || Convert.ToString(x.Value, CultureInfo.InvariantCulture) == value);
                stored = option == null ? null : Convert.ToString(option.Value, CultureInfo.InvariantCulture);
                return option == null ? $"'{value}' is not an allowed value" : null;
            }
            if (type == typeof(bool))
            {
                if (value == "1" || bool.TryParse(value, out bool b) && b || string.Equals(value, descriptor.OnLabel, StringComparison.OrdinalIgnoreCase))
                {
                    stored = bool.TrueString;
                }
                else if (value == "0" || bool.TryParse(value, out b) || string.Equals(value, descriptor.OffLabel, StringComparison.OrdinalIgnoreCase))
                {
                    stored = bool.FalseString;
                }
                return stored == null ? $"'{value}' is not a boolean value" : null;
            }
            if (type == typeof(string))
            {
                if (value.Length < (descriptor.MinLength ?? 0) || value.Length > (descriptor.MaxLength ?? uint.MaxValue))
                {
                    return $"Length must be between {descriptor.MinLength ?? 0} and {descriptor.MaxLength}";
                }
                stored = value;
                return null;
            }
            if (!decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out decimal number))
            {
                return $"'{value}' is not a number";
            }
            if (descriptor.ParameterType == ParameterType.Integer && number != decimal.Truncate(number))
            {
                return $"'{value}' is not a whole number";
            }
            if (number < descriptor.MinValue || number > descriptor.MaxValue)
            {
                return $"Value must be between {descriptor.MinValue} and {descriptor.MaxValue}";
            }
            stored = number.ToString(CultureInfo.InvariantCulture);
            return null;
        }
    }

    /// <summary>While started, reads the requested parameters on a background poll.</summary>
    public class ParameterGetSetEngine : IParameterGetSetEngine
    {
        private const int POLL_INTERVAL_MS = 250;
        private readonly ParameterManager _manager;
        private readonly IBackgroundPoll _poll;
        private List<ParameterId> _requested = new List<ParameterId>();

        public ParameterGetSetEngine(ParameterManager manager, IBackgroundPollFactory pollFactory)
        {
            _manager = manager;
            _poll = pollFactory.GetNewBackgroundPoll(POLL_INTERVAL_MS);
            _poll.PollMethod = Poll;
        }

        public List<IParameter> PolledParameters { get; private set; } = new List<IParameter>();

        public void Start() => _poll.StartPolling();

        public void StopNoWait() => _poll.StopPolling();

        public void RequestParametersToPoll(List<ParameterId> parameterIds)
        {
            _requested = parameterIds.ToList();
        }

        /// <summary>Values that cannot be read are left out.</summary>
        private bool Poll()
        {
            var polled = new List<IParameter>();
            foreach (ParameterId id in _requested)
            {
                ParameterAsyncGetResult result = _manager.Get(id);
                if (result.Success)
                {
                    polled.Add(new PolledParameter(_manager.FindDescriptor(id)! with { ParameterId = id }, result.Value!));
                }
            }
            PolledParameters = polled;
            return true;
        }
    }
}
