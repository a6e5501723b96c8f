/*
 * Reads the attributes of a controllerToolsConfiguration XML node into a ConfigurationMetaData.
 * The constructor stores the node and rejects any other element name at once, so ExtractMetaData
 * only ever runs on a node with that name. ExtractMetaData walks every attribute, turns id,
 * version, name and generated into typed values, and throws InvalidConfigurationException on any
 * value that fails to parse or any attribute it does not know.
 */
using System;
using System.Globalization;
using System.Xml;

namespace PriraRen.Parser
{
    public class XmlConfigurationMetaDataParser
    {
        private readonly XmlNode element;

        /// <summary>
        /// Compared with each attribute's LocalName, so a prefix on an attribute does not change
        /// which case it falls into.
        /// </summary>
        public const string IdAttribute = "id";
        public const string VersionAttribute = "version";
        public const string NameAttribute = "name";
        public const string GeneratedAttribute = "generated";

        public XmlConfigurationMetaDataParser(XmlNode element)
        {
            this.element = element;
            VerifyElement();
        }

        public ConfigurationMetaData ExtractMetaData()
        {
            var result = new ConfigurationMetaData();
            // A node with no attribute collection yields metadata whose fields are all null.
            if (element.Attributes == null) return result;

            foreach (XmlAttribute xmlAttribute in element.Attributes)
            {
                // Namespace declarations are not metadata, so a namespaced root element passes.
                if (xmlAttribute.NamespaceURI == "http://www.w3.org/2000/xmlns/") continue;

                switch (xmlAttribute.LocalName)
                {
                    case IdAttribute:
                        Guid id;
                        // Guid.TryParse accepts its usual formats, such as with or without braces;
                        // anything else throws.
                        if (!Guid.TryParse(xmlAttribute.Value, out id))
                            throw new InvalidConfigurationException("Cannot parse the id attribute", GetType().FullName);
                        result.Id = id;
                        break;

                    case VersionAttribute:
                        {
                            int version;
                            // A plain integer such as "3" gives 3, while "3.0" or an empty value
                            // fails and throws.
                            if (!int.TryParse(xmlAttribute.Value, out version))
                                throw new InvalidConfigurationException("Invalid attribute version", GetType().FullName);
                            result.Version = version;
                            break;
                        }

                    case NameAttribute:
                        // Taken as written, so an empty value gives an empty name rather than
                        // null.
                        result.Name = xmlAttribute.Value;
                        break;

                    case GeneratedAttribute:
                        {
                            DateTime timestamp;
                            // Parsed with the invariant culture, so the same text reads as the same
                            // date on every machine.
                            if (!DateTime.TryParse(xmlAttribute.Value, CultureInfo.InvariantCulture, DateTimeStyles.None, out timestamp))
                                throw new InvalidConfigurationException("Invalid date/time attribute", GetType().FullName);
                            result.Generated = timestamp;
                            break;
                        }

                    // Any attribute other than id, version, name or generated rejects the whole
                    // root element. The message names the attribute.
                    default:
                        // The message uses the qualified Name, so a prefixed attribute such as
                        // x:foo appears with its prefix even though matching used LocalName.
                        throw new InvalidConfigurationException(
                            string.Format("Unexpected attribute {0} in the root application version", xmlAttribute.Name), GetType().FullName);
                        
                }

            }
            return result;
        }

        /// <summary>
        /// Throws InvalidOperationException rather than InvalidConfigurationException, so handlers
        /// for bad configuration content do not catch a wrong root. The check uses LocalName only,
        /// so a prefixed or namespaced root with that name passes.
        /// </summary>
        private void VerifyElement()
        {
            if (element.LocalName != "controllerToolsConfiguration")
                throw new InvalidOperationException(
                    "Expecting to parse the root controllerToolsConfiguration element");
        }
    }
}
