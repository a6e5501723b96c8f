/*
 * Defines the exceptions thrown while reading a configuration, all derived from
 * ControllerToolsException. Each records the parser type as a string so a handler can tell which
 * parser failed.
 */
using PriraRen.Common;

namespace PriraRen.Parser
{
    public class InvalidConfigurationException : ControllerToolsException
    {
        public readonly string ParserType;

        public InvalidConfigurationException(string message, string parserType) : base(message)
        {
            ParserType = parserType;
        }
    }

    public class UnknownAttributeException : InvalidConfigurationException
    {
        /// <summary>
        /// Builds its message from the names, so node "a" with attribute "b" gives
        /// "Unknown/unexpected attribute b for node a".
        /// </summary>
        public UnknownAttributeException(string nodeName, string attributeName, string parserType) : base($"Unknown/unexpected attribute {attributeName} for node {nodeName}", parserType) { }
    }

    /// <summary>
    /// Derives directly from ControllerToolsException, so a catch for InvalidConfigurationException
    /// does not catch it; its message is fixed and the expected-source description goes to
    /// ExpectedSource.
    /// </summary>
    public class InvalidConfigurationSourceException : ControllerToolsException
    {
        public readonly string ExpectedSource;
        public readonly string ParserType;

        public InvalidConfigurationSourceException(string expectedSourceDescription, string parserType) :
            base("Configuration parser cannot parse provided input")
        {
            ExpectedSource = expectedSourceDescription;
            ParserType = parserType;
        }
    }

    /// <summary>
    /// Adds the name and numeric ID of the faulty parameter to the invalid-configuration data.
    /// </summary>
    public class InvalidParameterDefinitionException : InvalidConfigurationException
    {
        public readonly string ParameterName;
        public readonly uint ParameterId;

        public InvalidParameterDefinitionException(string message, string parserType, string parameterName, uint parameterId) :
            base(message, parserType)
        {
            ParameterName = parameterName;
            ParameterId = parameterId;
        }
    }


}
