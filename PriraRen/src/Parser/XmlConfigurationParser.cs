/*
 * Reads an XML configuration document into one LegacyApplicationConfiguration that the parser
 * holds in _configuration and exposes through ParsedConfiguration. Parse loads the XML, requires
 * exactly one root element, extracts its metadata, then sends each root child by element name to a
 * section parser; parameters, application, dataPages and dataLogging may each appear at most once.
 * Every section parser writes straight into the shared _configuration, so list sections such as
 * Parameters and DataPages keep growing if Parse runs again on the same instance. Parameters
 * become a category tree of typed descriptors: one method creates each descriptor from its type
 * name, then a type-specific overload fills it from the attributes left over. Parse either returns
 * true or throws; it never returns false.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Xml;
using Common.Logging;
using System.Text.RegularExpressions;
using PriraRen.Parameters;
using PriraRen.Parser.LiveData;
using PriraRen.Common;

namespace PriraRen.Parser
{
	/// <summary>
	/// Stateful parser. Construct one per configuration, call Parse, then read ParsedConfiguration.
	/// </summary>
	public class XmlConfigurationParser : IConfigurationParser
	{
		/// <summary>
		/// One static logger shared by every instance, looked up by the fixed name
		/// "ConfigurationLog".
		/// </summary>
		static readonly ILog Log = LogManager.GetLogger("ConfigurationLog");

		public XmlConfigurationParser()
		{
			// The configuration is created once, here, and not in Parse. Results from earlier
			// Parse calls on this instance therefore stay in it.
			_configuration = new LegacyApplicationConfiguration();
		}

		/// <summary>
		/// A string source goes to XmlDocument.Load as a file path or URI, and a Stream is read
		/// directly. Any other object, including null, fails both type tests and throws
		/// InvalidConfigurationSourceException.
		/// </summary>
		public bool Parse(object source)
		{
			Log.Debug(GetType().Name + " - Parse()");
			var doc = new XmlDocument();
			
			if(source is string) {
				doc.Load((string)source);
			}
			else if(source is Stream) {
				doc.Load((Stream)source);
			}
			else {
				throw new InvalidConfigurationSourceException("string - Filename of XML file to parse", GetType().FullName);
			}

			// GetElementsByTagName searches the whole document, not just the top level. A
			// root-named element nested anywhere below the real root therefore also counts and
			// triggers the "too many" error.
			var roots = doc.GetElementsByTagName(RootNode);
			if(roots.Count == 0) {
				throw new InvalidConfigurationException("Missing root configuration node", GetType().FullName);
			} else if(roots.Count > 1) {
				throw new InvalidConfigurationException("Too many root nodes", GetType().FullName);
			}

			var rootNode = roots[0];

			// Metadata is checked before any section is read, so a missing configuration id aborts
			// before _configuration gets any section data.
			ParseConfigurationRoot(rootNode); // see if root node has an identifier so we can extract the configuration's meta data

			bool seenParameters = false;
			bool seenApplication = false, seenDataPages = false, seenDataLogging=false;
			// The seen flags throw only when a section comes back a second time. By then the first
			// copy has already been written into _configuration.
			foreach (XmlNode child in rootNode.ChildNodes) {
				switch(child.Name) {
					case ParameterRootNode:
						if (seenParameters)
							throw new InvalidConfigurationException("Duplicate parameters section", GetType().FullName);
						ParseParametersSection(child);
						seenParameters = true;
						break;
					case ApplicationNode:
						if (seenApplication)
							throw new InvalidConfigurationException("Duplicate application section", GetType().FullName);
						ParseApplicationSection(child);
						seenApplication = true;
						break;
					case DataPagesRootNode:
						if (seenDataPages)
							throw new InvalidConfigurationException("Duplicate dataPages section", GetType().FullName);
						ParseDataPagesSection(child);
						seenDataPages = true;
						break;
					case DataLoggingNode:
						if (seenDataLogging)
							throw new InvalidConfigurationException("Duplicate dataLogging section", GetType().FullName);
						ParseDataLoggingSection(child);
						seenDataLogging = true;
						break;
                    // Devices children, unknown elements and comment nodes under the root all fall
                    // through without effect.
                    case DevicesRootNode:
                        break;
					default:
                        break;
                }
			}

			Log.Debug(GetType().Name + " - Parse() completed");

			return true;
		}

		/// <summary>
		/// Only non-null metadata is checked. If the extractor returns null, parsing continues with
		/// null MetaData.
		/// </summary>
		private void ParseConfigurationRoot(XmlNode element)
		{
			var mdParser = new XmlConfigurationMetaDataParser(element);
			_configuration.MetaData = mdParser.ExtractMetaData();

			if (_configuration.MetaData != null) {
				if (_configuration.MetaData.Id == null) {
					throw new InvalidConfigurationException("id attribute of the configuration is missing, aborting the parsing", GetType().FullName);
				}
			}
		}
		/// <summary>
		/// Converts the content of the parameters section in the xml configuration file into 
		/// a collection of parameter descriptors.
		/// </summary>
		/// <param name="child">Parameters root node.</param>
		private void ParseParametersSection(XmlNode child)
		{
			Log.Debug("ParseParametersSection");
			// Every top-level parameter and category is placed under this synthetic root category.
			// The root category is added to the configuration only after the loop finishes, so an
			// exception part-way leaves no trace of this section in Parameters.
			var rootCategory = new ParameterCategory() {
				Name = "Parameters"
			};
		
			foreach (XmlNode sectionChild in child.ChildNodes) {
				// Names are matched by LocalName, so any namespace prefix is ignored. Text content
				// other than comments reaches the default branch and throws.
				switch(sectionChild.LocalName) {
					case CategoryNode:
						ParseParameterCategory(sectionChild, rootCategory); // rootCategory has no parent
						break;
					case ParameterNode:
						var parameter = ParseParameterNode(sectionChild, rootCategory);
						if(parameter != null) {
							// Validate returns an error message, or null when the descriptor
							// passes. The message is carried into the thrown exception together
							// with the parameter's name and id.
							var validationError = parameter.Validate();
							if (validationError != null)
								throw new InvalidParameterDefinitionException(validationError, typeof(XmlConfigurationParser).Name, parameter.Name, parameter.Id);
							rootCategory.Parameters.Add(parameter);
						}
						break;
					default:
						if (sectionChild.LocalName != CommentNode)
							throw new InvalidConfigurationException(
							    string.Format("Unexpected node of type {0} in parameters section", sectionChild.LocalName), 
							    GetType().FullName);
						break;
				}
			}
			_configuration.Parameters.Add(rootCategory);
		}
		/// <summary>
		/// Parses a top level category node into a category without a parent.
		/// </summary>
		/// <param name="categoryNode">Top level node within a parameters section.</param>
		private ParameterCategory ParseParameterCategory(XmlNode categoryNode)
		{
			ParameterCategory parentCat = null;

			foreach (XmlAttribute attr in categoryNode.Attributes) {
				if (attr.LocalName == PARAM_CATEGORY_NAME) {
					parentCat = new ParameterCategory(null, attr.Value);
					Log.Debug("ParseParameterCategory - name " + attr.Value);
				} else {
					throw new UnknownAttributeException(CategoryNode, attr.LocalName, GetType().FullName);
				}
			}
			// Without a name attribute, parentCat stays null: the children are not visited and
			// null is returned.
			if((parentCat != null) && categoryNode.HasChildNodes) {
				foreach (XmlNode categoryChild in categoryNode.ChildNodes) {
					switch(categoryChild.LocalName) {
						case ParameterNode:
						Log.Debug("ParseParameterCategory - starting to parse parameter");
						var parameter = ParseParameterNode(categoryNode, parentCat);
						if(parameter != null) {
							parentCat.Parameters.Add(parameter);
						}
						break;
						case CategoryNode:
						Log.Debug("ParseParameterCategory " + parentCat.Name + ", nested category parsing beginning");
						// The two-argument overload attaches the nested category to parentCat
						// itself, so the return value is not needed here.
						ParseParameterCategory(categoryChild, parentCat);
					        break;
					    default:
					        // all the rest of the cases can be ignored and considered comments
					        break;
                    }
				}
			}
			return parentCat;       // this is the parent category           
		}
				/// <summary>
		/// Parses a category node with its parameters and nested categories 
		/// and adds it to the category it is nested in.
		/// </summary>
		/// <param name="categoryNode">Category node to parse.</param>
		/// <param name="parentCategory">Category the category node to parse is nested in.</param>
		private ParameterCategory ParseParameterCategory(XmlNode categoryNode, ParameterCategory parentCategory)
		{
			ParameterCategory category = null;
			Log.Debug("ParseParameterCategory, nested case starting");
			foreach (XmlAttribute attr in categoryNode.Attributes) {
				if (attr.LocalName == PARAM_CATEGORY_NAME) {
					var attrValue = attr.Value;
					if (String.IsNullOrWhiteSpace(attrValue))
						throw new InvalidConfigurationException("ParseParameterCategory - invalid attribute value (null/empty/whitespace) for category name"
                            , GetType().FullName);

					category = new ParameterCategory(parentCategory, attrValue);
					Log.Debug("Found category name " + attrValue);
				} else {
					throw new InvalidConfigurationException("ParseParameterCategory", GetType().FullName);
				}
			}
			if((category != null) && categoryNode.HasChildNodes) {
				foreach (XmlNode child in categoryNode.ChildNodes) {

                    // Only parameter and category children are handled. Comments and any other
                    // node kinds are passed over silently, because this switch has no default
                    // branch.
                    switch (child.LocalName)
                    {
                        case ParameterNode:
                            Log.Debug( "ParseParameterCategory - starting to parse parameter");
                            var parameter = ParseParameterNode(child, category);
                            if (parameter != null)
                            {
                                // Parameters directly under the parameters section get the
                                // same check.
                                var validationError = parameter.Validate();
                                if (validationError != null)
                                {
                                    throw new InvalidParameterDefinitionException(validationError, typeof(XmlConfigurationParser).Name, parameter.Name, parameter.Id);
                                }
                                category.Parameters.Add(parameter);
                            }
                            break;
                        case CategoryNode:
                            Log.Debug(
                                $"ParseParameterCategory {category.Name}, nested category parsing beginning");
                            // The recursion follows the XML nesting. Each nested call adds its own
                            // result to category before this loop moves on.
                            ParseParameterCategory(child, category);
                            break;
                    }
                }
			}
			if(category != null) {
				// The category is attached only after all of its children have been parsed. If an
				// exception occurs inside, the category never appears in its parent.
				parentCategory.Categories.Add(category);
			}
			return category;
		}

		/// <summary>
		/// Handles id, name, type, device, readOnly and includeInList here, and collects every
		/// other attribute into parameterAttributes for the type-specific overload. Name, id and
		/// type are required; the defaults are an empty description, not read-only, included in the
		/// list, and no target device.
		/// </summary>
		private ControllerParameterDescriptor ParseParameterNode(XmlNode node, ParameterCategory category)
		{
			ControllerParameterDescriptor descriptor = null;
			string parameterName = null;
			Dictionary<string, string> parameterAttributes = new Dictionary<string,string>();
			ParameterType? parameterType = null;
			uint? parameterId = null;
			string description = "";
			string targetDevice = null;
			bool readOnly = false;
			bool includeInList = true;
			NumericParameterType? numericParameterType = null;

			// Attributes are handled in document order. When an error message wants the id, the id
			// is available only if the id attribute came earlier.
			foreach (XmlAttribute attr in node.Attributes) {
				switch (attr.LocalName) {
				case PARAM_ATTRIBUTE_NAME:
					parameterName = attr.Value;
					Log.Debug("Parameter name " + parameterName);
					break;
				case PARAM_ATTRIBUTE_TYPE:
					// The out argument receives the numeric subtype, and it stays null for types
					// that are not numeric.
					parameterType = parseParameterType(attr.Value, out numericParameterType);
					break;
				case ParamIncludeInList:
					if (!bool.TryParse(attr.Value, out includeInList)) {
						// Empty string when the id attribute has not been read yet.
						var id = parameterId.HasValue ? parameterId.Value.ToString(CultureInfo.InvariantCulture) : string.Empty;
						Log.Error("Failed to parse the includeInList node for parameter " + id);
						throw new InvalidConfigurationException(String.Format("Could not parse the includeInList attribute"),
						                                        GetType().FullName);
					}
					break;
				case ParamTargetDevice:
					if (string.IsNullOrWhiteSpace(attr.Value)) {
						throw new InvalidConfigurationException(string.Format("Target device name must be specified with device attribute."),
										GetType().FullName);
					}
					targetDevice = attr.Value;
					break;
				case ParamReadOnly:
					if (!bool.TryParse(attr.Value, out readOnly)) {
						throw new InvalidConfigurationException(
						              String.Format("Could not parse the readOnly attribute from {0}", attr.Value),
						              GetType().FullName);
					}
					break;
				case PARAM_ATTRIBUTE_ID:
					uint parsedId;
					// Negative numbers, non-digits, and values above uint.MaxValue (4294967295)
					// all fail TryParse and throw.
					if (uint.TryParse(attr.Value, out parsedId))
					{
					    parameterId = parsedId;
					}
					else
					{
					    throw new InvalidConfigurationException("Invalid id for the parameter", GetType().FullName);
					}
			        break;
				default:
					// Two attributes with the same local name under different prefixes, such as
					// a:scale and b:scale, collide in Add and throw ArgumentException.
					parameterAttributes.Add(attr.LocalName, attr.Value);
					break;
				}
			}

			if (parameterName == null) {
				throw new InvalidConfigurationException("parameter name missing", GetType().FullName);
			}
			if (!parameterId.HasValue) {
				throw new InvalidConfigurationException(string.Format("parameter id missing for parameter {0}", parameterName), GetType().FullName);
			}
			if (!parameterType.HasValue) {
				throw new InvalidConfigurationException(string.Format("parameter type missing for parameter {0}", parameterId.Value), GetType().FullName);
			}

			// Allowed children are a description, value children for enumerations, and element
			// children for structs. Any other child, including an XML comment whose LocalName is
			// "#comment", throws.
			if (node.HasChildNodes) {
				foreach (XmlNode child in node.ChildNodes) {
					if (child.LocalName == ParameterDescriptionNode) {
						// When there are several description children, the last one wins.
						description = child.InnerText;
					} else if (parameterType.Value == ParameterType.Enumeration && child.LocalName == "value") {
						// enumeration values are parsed with the enumeration specifics
					} else if (parameterType.Value == ParameterType.Struct && child.LocalName == StructParameterElementNode) {
						continue;
					} else {
						throw new InvalidConfigurationException(string.Format("parameter {0}/{1} has unsupported child nodes {2}", parameterId, parameterName, child.LocalName), GetType().FullName);
					}
				}
			}

			// CreateDescriptorForType throws for every type outside Boolean, Numeric, String and
			// Enumeration, so for those types the switch below is never reached.
			descriptor = CreateDescriptorForType(parameterType.Value, numericParameterType, parameterId.Value, parameterName);
			switch (parameterType) {
				case ParameterType.Boolean:
					descriptor = new BooleanParameterDescriptor(parameterId.Value, parameterName);
					ParseParameterSpecifics((BooleanParameterDescriptor)descriptor, parameterAttributes);
					break;
				case ParameterType.Numeric:
					ParseParameterSpecifics((NumericParameterDescriptor)descriptor, parameterAttributes);
					break;
				case ParameterType.String:
					ParseParameterSpecifics((StringParameterDescriptor)descriptor, parameterAttributes);
					break;
				case ParameterType.Enumeration:
					ParseParameterSpecifics((EnumerationParameterDescriptor)descriptor, parameterAttributes, node);
					break;
				default:
					throw new InvalidConfigurationException(string.Format("Unsupported parameter type {0}", parameterType.ToString()), GetType().FullName);
			}

			// These common fields are applied after the type-specific parsing, so they take
			// precedence over anything that parsing set on the same properties.
			descriptor.Description = description;
			descriptor.IncludeInList = includeInList;
			descriptor.TargetDevice = targetDevice;
			descriptor.ReadOnly = readOnly;
			
			return descriptor;
		}

		/// <summary>
		/// Converts a string description of a parameter type into its corresponding enumeration values.
		/// </summary>
		/// <param name="value">String description of the parameter type.</param>
		/// <param name="numericParameterType">If parameter type is numeric, this parameter type specifies
		/// the type of numeric (Unsigned8, Unsigned16, Signed32, etc)</param>
		private ParameterType? parseParameterType(string value, out NumericParameterType? numericParameterType)
		{
			ParameterType? parameterType = null;
			numericParameterType = null;
			NumericParameterType numericType;
			ParameterType paramType;
			if (Enum.TryParse(value, false, out paramType)) {
				parameterType = paramType;
				Log.Debug($"Parameter type = {parameterType}");
			} else if(Enum.TryParse(value, false, out numericType)) {
				parameterType = ParameterType.Numeric;
				numericParameterType = numericType;
				Log.Debug($"Numeric parameter type = {numericType}");
			} else {
				Log.Debug(value + " is not a recognized type string");
				throw new InvalidConfigurationException(String.Format("Could not parse type value {0}", value), GetType().FullName);
			}
			return parameterType;
		}
		
		/// <summary>
		/// Maps a ParameterType to a new descriptor carrying the given id and name. For Numeric,
		/// numericType must hold a value, because .Value is read from it.
		/// </summary>
		private ControllerParameterDescriptor CreateDescriptorForType(ParameterType type, NumericParameterType? numericType, uint id, string name)
		{
			ControllerParameterDescriptor descriptor = null;
			switch (type) {
				case ParameterType.Boolean:
					descriptor = new BooleanParameterDescriptor(id, name);
					break;
				case ParameterType.Numeric:
					descriptor = new NumericParameterDescriptor(numericType.Value, id, name);
					break;
				case ParameterType.String:
					descriptor = new StringParameterDescriptor(id, name);
					break;
				case ParameterType.Enumeration:
					descriptor = new EnumerationParameterDescriptor(id, name);
					break;
				default:
					throw new InvalidConfigurationException(string.Format("Unsupported parameter type {0}", type.ToString()), GetType().FullName);
			}
			return descriptor;
		}

		/// <summary>
		/// The baseType attribute is required and uses the same type strings as a parameter's type
		/// attribute. The base descriptor reuses the enumeration's id and name and decides later
		/// how each option value is converted.
		/// </summary>
		private void ParseParameterSpecifics(EnumerationParameterDescriptor descriptor, Dictionary<string, string> attributes, XmlNode sourceNode)
		{
			if (attributes.ContainsKey("baseType")) {
				var rawValue = attributes["baseType"];
				NumericParameterType? numericType;
				var type = parseParameterType(rawValue, out numericType);
				descriptor.BaseTypeDescriptor = CreateDescriptorForType(type.Value, numericType, descriptor.Id, descriptor.Name);
				if (descriptor.BaseTypeDescriptor == null) {
					throw new InvalidConfigurationException(string.Format("Parameter {0} unrecognized baseType value {1}", descriptor.Id, rawValue ?? string.Empty), GetType().Name);
				}
			} else {
				throw new InvalidConfigurationException(string.Format("Parameter {0} missing baseType attribute", descriptor.Id), GetType().Name);
			}
			// Options that come back null are dropped, so the AllowedValues count can be lower
			// than the number of value children.
			if (sourceNode.HasChildNodes) {
				foreach (XmlNode child in sourceNode.ChildNodes) {
					switch(child.LocalName) {
						case ParameterDescriptionNode:
							descriptor.Description = child.InnerText;
							break;
						case "value":
							var enumValue = ParseEnumerationValueNode(descriptor, child);
							if (enumValue != null) {
								descriptor.AllowedValues.Add(enumValue);
							}
							break;
						default:  // CommentNode is expected
							break;
					}
				}
			}
		}

		/// <summary>
		/// Attributes are matched on Name, so unlike elsewhere a prefixed attribute does not match.
		/// Attributes other than name, value and label are ignored.
		/// </summary>
		private EnumerationParameterOption ParseEnumerationValueNode(EnumerationParameterDescriptor descriptor, XmlNode valueNode)
		{
			EnumerationParameterOption option = new EnumerationParameterOption();
			
			if (valueNode.Attributes != null) {
				foreach (XmlAttribute attr in valueNode.Attributes) {
					switch (attr.Name) {
						case PARAM_ATTRIBUTE_NAME:
							option.Name = attr.Value;
							break;
						case "value":
							// The value is converted to the base type. For a String base it is
							// kept as the raw text, for Boolean it goes through bool.Parse, and
							// for Numeric it goes through NumericStringParser with a width of 64
							// and the base's Signed flag. Any other base type leaves Value null.
							if (descriptor.BaseTypeDescriptor is StringParameterDescriptor) {
								option.Value = attr.Value;
							} else if (descriptor.BaseTypeDescriptor is BooleanParameterDescriptor) {
								try {
									// bool.Parse ignores case and surrounding whitespace, so "
									// TRUE " parses. Any other text raises FormatException, which
									// becomes a configuration error.
									option.Value = bool.Parse(attr.Value);
								} catch(FormatException) {
										throw new InvalidConfigurationException("Failed to parse a boolean when extracting the EnumerationParameter", GetType().Name);
								}
							} else if(descriptor.BaseTypeDescriptor is NumericParameterDescriptor) {
								try {
									var signed = ((NumericParameterDescriptor)descriptor.BaseTypeDescriptor).Signed;
									option.Value = NumericStringParser.Parse(attr.Value, 64, signed);
								} catch(ArgumentException) {
									throw new InvalidConfigurationException("Failed to parse a numeric parameter when extracting the enumeration parameter value", GetType().Name);
								}
							}
							break;
						case "label":
							break;
					}
				}
			}
			// An option lacking a name or a converted value is discarded silently rather than
			// reported.
			if(option.Value != null && option.Name != null) {
				return option;
			}
			return null;
		}

		private delegate void ParseMaxValueDelegate(NumericParameterDescriptor descriptor, string value);
		private delegate void ParseMinValueDelegate(NumericParameterDescriptor descriptor, string value);
		/// <summary>
		/// Element ids are positions that count only parsed elements. For example, three element
		/// children get ids 0, 1 and 2 in document order. Children of other kinds do not advance
		/// the count.
		/// </summary>
		private void ParseParameterSpecifics(StructParameterDescriptor descriptor, Dictionary<string, string> attributes, XmlNode sourceNode)
		{
			uint elementCount = 0;
			if (sourceNode.HasChildNodes) {
				foreach (XmlNode child in sourceNode.ChildNodes) {
					if (child.LocalName == StructParameterElementNode) {
						var element = ParseStructElementNode(child, elementCount);
						if(element != null) {
							descriptor.Elements.Add(element);
							++elementCount;
						}
					}
				}
			}
		}

		/// <summary>
		/// Works like ParseParameterNode, but the id is the element's position, there is no device
		/// attribute, and there is no required id. Attributes other than name, type, includeInList
		/// and readOnly are ignored and not collected, so elementAttributes stays empty and the
		/// type-specific overloads below receive no extra settings.
		/// </summary>
		private ControllerParameterDescriptor ParseStructElementNode(XmlNode elementNode, uint elementCount) {
			ControllerParameterDescriptor descriptor = null;
			string elementName = null;
			Dictionary<string, string> elementAttributes = new Dictionary<string,string>();
			ParameterType? elementType = null;
			string description = "";
			bool readOnly = false;
			bool includeInList = true;
			NumericParameterType? numericParameterType = null;

			if (elementNode.Attributes != null) {
				foreach (XmlAttribute attr in elementNode.Attributes) {
					switch (attr.Name) {
					case PARAM_ATTRIBUTE_NAME:
						elementName = attr.Value;
						Log.Debug("Parameter name " + elementName);
						break;
					case PARAM_ATTRIBUTE_TYPE:
						elementType = parseParameterType(attr.Value, out numericParameterType);
						break;
					case ParamIncludeInList:
						if (!bool.TryParse(attr.Value, out includeInList)) {
							Log.Error("Failed to parse the " + attr.Name + " node for element " + elementName);
							throw new InvalidConfigurationException(String.Format("Could not parse the includeInList attribute"),
							                                        GetType().FullName);
						}
						break;
					case ParamReadOnly:
						if (!bool.TryParse(attr.Value, out readOnly)) {
							throw new InvalidConfigurationException(
								String.Format("Could not parse the readOnly attribute from {0}", attr.Value),
							              GetType().FullName);
						}
						break;
					}
				}
			}

			if (elementName == null) {
				throw new InvalidConfigurationException("parameter name missing", GetType().FullName);
			}
			if (!elementType.HasValue) {
				throw new InvalidConfigurationException(string.Format("parameter type missing for element {0}", elementName), GetType().FullName);
			}

			if (elementNode.HasChildNodes) {
				foreach (XmlNode child in elementNode.ChildNodes) {
					// Any child other than a description or an enumeration value, including an XML
					// comment, throws.
					if (child.LocalName == ParameterDescriptionNode) {
						description = child.InnerText;
					} else if (elementType.Value == ParameterType.Enumeration && child.LocalName == "value") {
						// enumeration values are parsed with the enumeration specifics
					} else {
						throw new InvalidConfigurationException(string.Format("Element {0} has unsupported child nodes {1}", elementName, child.LocalName), GetType().FullName);
					}
				}
			}

			descriptor = CreateDescriptorForType(elementType.Value, numericParameterType, elementCount, elementName);
			switch (elementType) {
				case ParameterType.Boolean:
					descriptor = new BooleanParameterDescriptor(elementCount, elementName);
					ParseParameterSpecifics((BooleanParameterDescriptor)descriptor, elementAttributes);
					break;
				case ParameterType.Numeric:
					ParseParameterSpecifics((NumericParameterDescriptor)descriptor, elementAttributes);
					break;
				case ParameterType.String:
					ParseParameterSpecifics((StringParameterDescriptor)descriptor, elementAttributes);
					break;
				case ParameterType.Enumeration:
					ParseParameterSpecifics((EnumerationParameterDescriptor)descriptor, elementAttributes, elementNode);
					break;
				default:
					throw new InvalidConfigurationException(string.Format("Unsupported parameter type {0}", elementType.ToString()), GetType().FullName);
			}
			descriptor.Description = description;
			descriptor.IncludeInList = includeInList;
			descriptor.ReadOnly = readOnly;
			return descriptor;
		}
		
		const string ParamAttrUseUpDown = "useUpDownControl";
		const string ParameterScaleAttribute = "scale";
		const string ParameterUnitsAttribute = "units";

		/// <summary>
		/// Applies the leftover attributes to a numeric descriptor. Keys it does not recognise are
		/// skipped without error, unlike the string and boolean overloads, which throw.
		/// </summary>
		void ParseParameterSpecifics(NumericParameterDescriptor descriptor, Dictionary<string, string> attributes)
		{
			foreach (var attribute in attributes)
			{
				var key = attribute.Key;
				switch (key)
				{
					case ParamAttrUseUpDown:
						ParseUpDownAttribute(descriptor, attribute.Value);
						break;
					case ParameterScaleAttribute:
						ParseScaleAttribute(descriptor, attribute.Value);
						break;
					case ParameterUnitsAttribute:
						descriptor.Units = attribute.Value;
						break;
					// The bound is parsed at the descriptor's byte width and signedness. For
					// example, Size 2 and signed with "-40" parses as short -40 and is stored
					// through the long overload. "70000" fails short.TryParse, so no minimum is
					// set and no error is raised. A Size other than 1, 2, 4 or 8 leaves the bound
					// unset.
					case "minValue":
					switch (descriptor.Size)
					{
						case 1:
							if (descriptor.Signed) {
								ParseMinValueSigned8(descriptor, attribute.Value);
							}
							else {
								ParseMinValueUnsigned8(descriptor, attribute.Value);
							}
							break;
						case 2:
							if (descriptor.Signed) {
								ParseMinValueSigned16(descriptor, attribute.Value);
							}
							else {
								ParseMinValueUnsigned16(descriptor, attribute.Value);
							}
							break;
						case 4:
							if (descriptor.Signed) {
								ParseMinValueSigned32(descriptor, attribute.Value);
							}
							else {
								ParseMinValueUnsigned32(descriptor, attribute.Value);
							}
							break;
						case 8:
							if (descriptor.Signed) {
								ParseMinValueSigned64(descriptor, attribute.Value);
							}
							else {
								ParseMinValueUnsigned64(descriptor, attribute.Value);
							}
							break;
					}
				break;
						// Mirrors the minValue dispatch, with the same silent skip when parsing
						// fails or the size is not one of 1, 2, 4 or 8.
						case "maxValue":
					switch (descriptor.Size)
					{
						case 1:
							if (descriptor.Signed) {
								ParseMaxValueSigned8(descriptor, attribute.Value);
							}
							else {
								ParseMaxValueUnsigned8(descriptor, attribute.Value);
							}
							break;
						case 2:
							if (descriptor.Signed) {
								ParseMaxValueSigned16(descriptor, attribute.Value);
							}
							else {
								ParseMaxValueUnsigned16(descriptor, attribute.Value);
							}
							break;
						case 4:
							if (descriptor.Signed) {
								ParseMaxValueSigned32(descriptor, attribute.Value);
							}
							else {
								ParseMaxValueUnsigned32(descriptor, attribute.Value);
							}
							break;
						case 8:
							if (descriptor.Signed) {
								ParseMaxValueSigned64(descriptor, attribute.Value);
							}
							else {
								ParseMaxValueUnsigned64(descriptor, attribute.Value);
							}
							break;
					}
				break;
				}
			}
		}

		#region MIN/MAX PARSING
		/// <summary>
		/// Each helper parses at its own width and forwards to SetMinValue or SetMaxValue: signed
		/// widths pass a long and unsigned widths pass a ulong. Text that fails to parse leaves the
		/// bound untouched, with no exception.
		/// </summary>
		private void ParseMinValueSigned8(NumericParameterDescriptor descriptor, string value)
		{
			sbyte parsed;
			if(sbyte.TryParse(value, out parsed)) {
				descriptor.SetMinValue((long)parsed);
			}
		}
		private void ParseMaxValueSigned8(NumericParameterDescriptor descriptor, string value)
		{
			sbyte parsed;
			if(sbyte.TryParse(value, out parsed)) {
				descriptor.SetMaxValue((long)parsed);
			}
		}
		private void ParseMinValueSigned16(NumericParameterDescriptor descriptor, string value)
		{
			short parsed;
			if(short.TryParse(value, out parsed)) {
				descriptor.SetMinValue((long)parsed);
			}
		}
		private void ParseMaxValueSigned16(NumericParameterDescriptor descriptor, string value)
		{
			short parsed;
			if(short.TryParse(value, out parsed)) {
				descriptor.SetMaxValue((long)parsed);
			}
		}
		private void ParseMinValueSigned32(NumericParameterDescriptor descriptor, string value)
		{
			int parsed;
			if(int.TryParse(value, out parsed)) {
				descriptor.SetMinValue((long)parsed);
			}
		}
		private void ParseMaxValueSigned32(NumericParameterDescriptor descriptor, string value)
		{
			int parsed;
			if(int.TryParse(value, out parsed)) {
				descriptor.SetMaxValue((long)parsed);
			}
		}
		private void ParseMinValueSigned64(NumericParameterDescriptor descriptor, string value)
		{
			long parsed;
			if(long.TryParse(value, out parsed)) {
				descriptor.SetMinValue(parsed);
			}
		}
		private void ParseMaxValueSigned64(NumericParameterDescriptor descriptor, string value)
		{
			long parsed;
			if(long.TryParse(value, out parsed)) {
				descriptor.SetMaxValue(parsed);
			}
		}
		private void ParseMinValueUnsigned8(NumericParameterDescriptor descriptor, string value)
		{
			byte parsed;
			if(byte.TryParse(value, out parsed)) {
				descriptor.SetMinValue(Convert.ToUInt64(parsed));
			}
		}
		private void ParseMaxValueUnsigned8(NumericParameterDescriptor descriptor, string value)
		{
			byte parsed;
			if(byte.TryParse(value, out parsed)) {
				descriptor.SetMaxValue(Convert.ToUInt64(parsed));
			}
		}
		private void ParseMinValueUnsigned16(NumericParameterDescriptor descriptor, string value)
		{
			ushort parsed;
			if(ushort.TryParse(value, out parsed)) {
				descriptor.SetMinValue(Convert.ToUInt64(parsed));
			}
		}
		private void ParseMaxValueUnsigned16(NumericParameterDescriptor descriptor, string value)
		{
			ushort parsed;
			if(ushort.TryParse(value, out parsed)) {
				descriptor.SetMaxValue(Convert.ToUInt64(parsed));
			}
		}
		private void ParseMinValueUnsigned32(NumericParameterDescriptor descriptor, string value)
		{
			uint parsed;
			if(uint.TryParse(value, out parsed)) {
				descriptor.SetMinValue(Convert.ToUInt64(parsed));
			}
		}
		private void ParseMaxValueUnsigned32(NumericParameterDescriptor descriptor, string value)
		{
			uint parsed;
			if(uint.TryParse(value, out parsed)) {
				descriptor.SetMaxValue(Convert.ToUInt64(parsed));
			}
		}
		private void ParseMinValueUnsigned64(NumericParameterDescriptor descriptor, string value)
		{
			ulong parsed;
			if(ulong.TryParse(value, out parsed)) {
				descriptor.SetMinValue(parsed);
			}
		}
		private void ParseMaxValueUnsigned64(NumericParameterDescriptor descriptor, string value)
		{
			ulong parsed;
			if(ulong.TryParse(value, out parsed)) {
				descriptor.SetMaxValue(parsed);
			}
		}
		#endregion
		/// <summary>
		/// Scale must parse as an int, or parsing stops with a configuration error.
		/// </summary>
		private void ParseScaleAttribute(NumericParameterDescriptor descriptor, string value)
		{
			int scale;
			if (int.TryParse(value, out scale)) {
				descriptor.Scale = scale;
			} else {
				throw new InvalidConfigurationException(string.Format("Could not parse {0}, expected int", ParameterScaleAttribute), GetType().FullName);
			}
		}

		/// <summary>
		/// bool.TryParse ignores case and trims whitespace, so "True" and " false " are both
		/// accepted. Anything else throws.
		/// </summary>
		private bool ParseUpDownAttribute(string value)
		{
			bool useUpDownRaw;
			if (bool.TryParse(value, out useUpDownRaw)) {
				return useUpDownRaw;
			} else {
				throw new InvalidConfigurationException(string.Format("Could not parse {0}, expected bool", ParamAttrUseUpDown), GetType().FullName);
			}
		}
		private void ParseUpDownAttribute(NumericParameterDescriptor descriptor, string value)
		{
			descriptor.UseUpDownControl = ParseUpDownAttribute(value);
		}

		/// <summary>
		/// Only minLength and maxLength are accepted, and each must parse as an int. Any other
		/// leftover attribute throws. This method does not compare minLength against maxLength.
		/// </summary>
		private void ParseParameterSpecifics(StringParameterDescriptor descriptor, Dictionary<string, string> attributes)
		{
			foreach(var attribute in attributes) {
				var key = attribute.Key;
				switch(key) {
					case "minLength":
						int minLength;
						if (int.TryParse(attribute.Value, out minLength))
							descriptor.MinimumLength = minLength;
						else
							throw new InvalidConfigurationException(String.Format("Could not parse minLength, expected integer"), GetType().FullName);
						break;
					case "maxLength":
						int maxLength;
						if (int.TryParse(attribute.Value, out maxLength))
							descriptor.MaximumLength = maxLength;
						else
							throw new InvalidConfigurationException(String.Format("Could not parse maxLength, expected integer"), GetType().FullName);
						break;
					default:
						throw new InvalidConfigurationException(string.Format("string parameter unexpected attribute {0}", attribute.Key), GetType().FullName);
				}
			}
		}

		/// <summary>
		/// Only onLabel and offLabel are accepted, and their text is stored as given. Any other
		/// leftover attribute throws.
		/// </summary>
		private void ParseParameterSpecifics(BooleanParameterDescriptor descriptor, Dictionary<string, string> attributes)
		{
			foreach(var attribute in attributes) {
				switch(attribute.Key) {
					case "onLabel":
							descriptor.OnLabel = attribute.Value;
							break;
						case "offLabel":
							descriptor.OffLabel = attribute.Value;
							break;
						default:
							throw new InvalidConfigurationException(string.Format("boolean parameter unexpected attribute {0}", attribute.Key), GetType().FullName);
				}
			}
		}

        /// <summary>
		/// Parses the application section from the XML configuration.
		/// </summary>
		/// <param name="child">Application root node.</param>
		private void ParseApplicationSection(XmlNode child)
		{
			const string WINDOW_TITLE = "windowTitle";

			string windowTitle = null;

			foreach (XmlAttribute attr in child.Attributes) {
				if (attr.LocalName == WINDOW_TITLE) {
					windowTitle = attr.Value;
				}
			}
			if (child.HasChildNodes) {
				foreach (XmlNode appChild in child.ChildNodes) {
					switch(appChild.LocalName) {
						case "features":
							ParseApplicationFeaturesSection(appChild);
							break;
						case "connections":
							ParseConnectionsSection(appChild);
							break;
						case "commDevice":
							ParseCommDeviceSection(appChild);
							break;
						case "companyLogo":
							_configuration.Logo = ParseLogoNode(appChild);
							// The backColor attribute sits on the same companyLogo element, so it
							// is read after the image has been decoded.
							ParseLogoColorAttribute(appChild);
							break;
						case "taskbarIconFile":
							// used on the BCM to set the Icon on the Taskbar
							_configuration.TaskbarIconName = ParseTaskbarIconNameNode(appChild);
							break;
						case "taskbarIcon":
							// deprecated by TaskbarIconFile
							_configuration.TaskbarIcon = ParseTaskbarIconNode(appChild);
							break;
					}
				}
			}
			if(windowTitle != null) {
				_configuration.WindowTitle = windowTitle;
			}

		}

		/// <summary>
		/// A missing id attribute, or one that does not parse, leaves CommDeviceID at 0, because
		/// TryParse writes 0 to its out value on failure. Any attribute other than id throws.
		/// </summary>
		private void ParseCommDeviceSection(XmlNode featureNode)
		{
			const string COMM_DEVICE_ATTRIBUTE = "id";
			int id = 0;
			foreach (XmlAttribute attr in featureNode.Attributes) {
				if (attr.LocalName == COMM_DEVICE_ATTRIBUTE) {
					int.TryParse(attr.Value, out id);

				} else {
					throw new UnknownAttributeException(featureNode.LocalName, attr.LocalName, GetType().FullName);
				}
			}
			_configuration.CommDeviceID = id;
		}

		private string ParseTaskbarIconNameNode(XmlNode iconNode)
		{
			// Stores the file name as trimmed text. The icon is not loaded here.
			return iconNode.InnerText.Trim();
		}
		private Icon ParseTaskbarIconNode(XmlNode iconNode)
		{
			// The element text is Base64 image data. Invalid Base64 raises FormatException from
			// Convert.FromBase64String, and that exception is not wrapped.
			return new Icon(new MemoryStream(Convert.FromBase64String(iconNode.InnerText.Trim())));
		}

		private Image ParseLogoNode(XmlNode logoNode)
		{
			// Decodes the Base64 text and builds the Image from it.
			Image logoImage = Image.FromStream(new MemoryStream(Convert.FromBase64String(logoNode.InnerText)));
			var outputStream = new MemoryStream();
			logoImage.Save(outputStream, System.Drawing.Imaging.ImageFormat.Bmp);

            return logoImage;
		}

		/// <summary>
		/// Returns quietly when the logo element has no backColor attribute.
		/// </summary>
		private void ParseLogoColorAttribute(XmlNode logoNode)
		{
			if(logoNode.Attributes?["backColor"] == null) {
				return;
			}
            Log.Debug("Parsing the backColor attribute");

			// Reached only when the node has a backColor attribute.
			string backColorAttributeInput= logoNode.Attributes["backColor"].Value;
            // The pattern may match anywhere in the text. "rgb(10,20,30)" therefore matches and
            // uses 10, 20 and 30, while "255, 0, 0" does not match because of the spaces.
            // "300,0,0" matches, but Color.FromArgb then throws ArgumentException, since each part
            // must be 0 to 255.
            Regex r = new Regex(@"(\d+),(\d+),(\d+)");
            if (r.IsMatch(backColorAttributeInput))
            {
                var m = r.Match(backColorAttributeInput);
                var red = m.Groups[1].Value;
                var green = m.Groups[2].Value;
                var blue = m.Groups[3].Value;
                // The colour is opaque; for example "255,0,0" gives ARGB (255,255,0,0).
                _configuration.LogoBackColor = Color.FromArgb(int.Parse(red), int.Parse(green), int.Parse(blue));
            }
            else
            {
                Log.Fatal("Invalid Input for the backColor attribute:  " + backColorAttributeInput);	
                throw new InvalidConfigurationException("Invalid backColor attribute", typeof(XmlConfigurationParser).FullName);
            }
		}

		/// <summary>
		/// Each known feature flag is overwritten only when its enabled attribute parses. If the
		/// attribute is missing or invalid, the configuration keeps its current value. Unknown
		/// feature elements are ignored.
		/// </summary>
		private void ParseApplicationFeaturesSection(XmlNode applicationNode)
		{
			bool enabled;
			foreach (XmlNode featureNode in applicationNode.ChildNodes) {
				switch(featureNode.LocalName) {
					case "reprogramming":
					Log.Debug("Parsing features/reprogramming");
					if (ParseApplicationFeatureNode(featureNode, out enabled)) {
						_configuration.EnableReprogramming = enabled;
					}
					break;
					case "parameters":
					Log.Debug("Parsing features/parameters");
					if (ParseApplicationFeatureNode(featureNode, out enabled)) {
						_configuration.EnableParameters = enabled;
					}
					break;
					case "dateTime":
					Log.Debug("Parsing features/dateTime");
					if (ParseApplicationFeatureNode(featureNode, out enabled)) {
						_configuration.EnableDateTime = enabled;
					}
					break;
					case "liveData":
					Log.Debug("Parsing features/liveData");
					if (ParseApplicationFeatureNode(featureNode, out enabled)) {
						_configuration.EnableLiveData = enabled;
					}
					break;
					case "messages":
					Log.Debug("Parsing features/messages");
					if (ParseApplicationFeatureNode(featureNode, out enabled)) {
						_configuration.EnableMessagesWindow = enabled;
					}
					break;
					case "files":
					Log.Debug("Parsing features/files");
					if (ParseApplicationFeatureNode(featureNode, out enabled)) {
						_configuration.EnableFiles = enabled;
					}
					break;
					case "dataLogging":
					Log.Debug("Parsing features/dataLogging");
					if (ParseApplicationFeatureNode(featureNode, out enabled)) {
						_configuration.EnableDataLogging = enabled;
					}
					break;
					case "diagnostics":
					Log.Debug("Parsing features/diagnostics");
					if (ParseApplicationFeatureNode(featureNode, out enabled)) {
						_configuration.EnableControllerDiagnostics = enabled;
					}
					break;
					case "multiConfig":
					Log.Debug("Parsing features/multiConfig");
					if (ParseApplicationFeatureNode(featureNode, out enabled)) {
						_configuration.EnableMultipleConfigurations = enabled;
					}
					break;
				
					default:
					break;
				}
			}
		}

		/// <summary>
		/// Returns true only when an enabled attribute was present and parsed as a bool. Any other
		/// attribute throws UnknownAttributeException.
		/// </summary>
		private bool ParseApplicationFeatureNode(XmlNode featureNode, out bool enabled)
		{
			enabled = false;
			bool validEnabledNode = false;
			const string ENABLED_ATTRIBUTE = "enabled";
			foreach (XmlAttribute attr in featureNode.Attributes) {
				if (attr.LocalName == ENABLED_ATTRIBUTE) {
					validEnabledNode = bool.TryParse(attr.Value, out enabled);
				} else {
					throw new UnknownAttributeException(featureNode.LocalName, attr.LocalName, GetType().FullName);
				}
			}
			return validEnabledNode;
		}

		/// <summary>
		/// j1939 is the only connection type with settings. wifi and usb are accepted and have no
		/// effect, and any other child, including an XML comment, throws.
		/// </summary>
		private void ParseConnectionsSection(XmlNode connectionsRoot)
		{
			if(connectionsRoot.HasChildNodes) {
				foreach (XmlNode childNode in connectionsRoot.ChildNodes) {
					switch (childNode.LocalName) {
						case "j1939":
							ParseJ1939ConnectionSettings(childNode);
							break;
						case "wifi":

							break;
						case "usb":
						
							break;
						default:
							throw new InvalidConfigurationException(String.Format("Unrecognized connection type: InvalidType", childNode.Name), GetType().Name);            
					}

				}
			}
		}

		/// <summary>
		/// Writes through ParsedConfiguration, which is the same _configuration instance. An
		/// enabled value that does not parse leaves EnableJ1939 unchanged, and other attributes are
		/// ignored.
		/// </summary>
		private void ParseJ1939ConnectionSettings(XmlNode node)
		{
		    if (node.Attributes != null)
				foreach (XmlAttribute attr in node.Attributes)
				{			    
					if (attr.LocalName == "enabled")
					{
						bool enabled;
						if (bool.TryParse(attr.Value, out enabled)) {
							ParsedConfiguration.ConnectionSettings.EnableJ1939 = enabled;
                        }
				    }
				}
		}

		// <dataPages>
		// <page title="Page Title">
		//     <dataPoint parameter="23" />
		// </page>
		// </dataPages>
		private void ParseDataPagesSection(XmlNode child)
		{
			DataPage page = null;
			
			Log.Debug("ParseDataPagesSection");
			foreach (XmlNode sectionChild in child.ChildNodes) {
				switch(sectionChild.LocalName) {
						case DataPageNode:
							page = ParseDataPage(sectionChild);
							if(page != null) {
								Log.Debug("Successfully parsed live data page definition " + page.Title);
								_configuration.DataPages.Add(page);
							}
							break;
						default:
							throw new InvalidConfigurationException(string.Format("Unexpected node of type {0} in data pages section", sectionChild.LocalName), GetType().FullName);
				}
			}
		}

		/// <summary>
		/// Title is the only allowed attribute. Each page, with its data points, is appended to the
		/// configuration by the caller.
		/// </summary>
		private DataPage ParseDataPage(XmlNode pageNode)
		{
			DataPage page = null;

			foreach (XmlAttribute attr in pageNode.Attributes) {
				if (attr.LocalName == DataPageTitleAttribute) {
					page = new DataPage() { 
						Title = attr.Value
					};
					Log.Debug("ParseDataPage - title " + attr.Value);
				} else {
					throw new UnknownAttributeException(DataPageNode, attr.LocalName, GetType().FullName);
				}
			}

			// An untitled page gets a default title numbered from the pages already in the
			// configuration. For example, with two pages stored, it becomes "Data Page 3". Pages
			// kept from an earlier Parse call also count.
			if(page == null)
			{
				page = new DataPage()
				{
					Title = String.Format("Data Page {0}", _configuration.DataPages.Count+1)
				};
			}
			if (pageNode.HasChildNodes) {
				foreach (XmlNode child in pageNode.ChildNodes) {
					if (child.LocalName == DataPointNode) {
						var dataPoint = ParseDataPointNode(child);  
						if(dataPoint != null) {
							page.Parameters.Add(dataPoint);
						}
					} else {
						// Any child other than dataPoint is rejected through
						// UnknownAttributeException, even though it is an element and not an
						// attribute.
						throw new UnknownAttributeException(DataPageNode, child.LocalName, GetType().FullName);
					}
				}
			}
			return page;
		}

		/// <summary>
		/// The parameter attribute holds the parameter id and label holds the display name. Any
		/// other attribute throws.
		/// </summary>
		private DataPoint ParseDataPointNode(XmlNode dataPointNode)
		{
			uint? parameterId = null;
			string parameterName = null;

			foreach (XmlAttribute attr in dataPointNode.Attributes) {
				switch (attr.LocalName) {
					case ParameterNode:
						try {
							// A value that does not parse as uint is treated as missing, which
							// then triggers the missing-identifier error below.
							parameterId = UInt32.Parse(attr.Value);
						} catch (Exception) {
							parameterId = null;
						}
						break;
					case "label":
						parameterName = attr.Value;
						break;
					default:
						throw new InvalidConfigurationException(string.Format("Unexpected attribute of type {0} in dataPoint definition", attr.LocalName), GetType().FullName);
				}
			}
			if (!parameterId.HasValue) {
				throw new InvalidConfigurationException(String.Format("Missing parameter identifier in dataPoint definition"), typeof(XmlConfigurationParser).FullName);
			}

			// The name stays null when no label attribute was given.
			DataPoint dataPoint = new DataPoint() { Name = parameterName, Id = parameterId.Value};
			return dataPoint;
		}
		#region  <dataLogging> section parsing:

		// Example data logging tag:
		// <dataLogging>
		// <logOption option="GPS" latitude="4625" longitude="4627" SOG="7425"/>   
		// </dataLogging>
		private void ParseDataLoggingSection(XmlNode child)
		{
			Log.Debug("ParseDataLoggingSection");
			List<DataLoggingId> dl = new List<DataLoggingId>();
			foreach (XmlNode logOptions in child.ChildNodes)
			{
				// A child with no attribute collection, such as a comment or text node, has null
				// Attributes and is skipped.
				if (logOptions.Attributes == null) continue;
				DataLoggingId dataLog = new DataLoggingId();
			    
				// Missing attributes leave the matching field null instead of failing, and every
				// element child adds one entry to the list.
				dataLog.Option = logOptions.Attributes["option"]?.InnerText;
				dataLog.latitudeId = logOptions.Attributes["latitude"]?.InnerText;
				dataLog.longitudeId = logOptions.Attributes["longitude"]?.InnerText;
				dataLog.speedOverGroundId = logOptions.Attributes["SOG"]?.InnerText;
				dl.Add(dataLog);
			}
			_configuration.DataLogging = dl;
		}
		#endregion
		/// <summary>
		/// The same instance that the parser fills. It is only complete after Parse has returned.
		/// </summary>
		public LegacyApplicationConfiguration ParsedConfiguration { get { return _configuration; } }

		private LegacyApplicationConfiguration _configuration;

		/// <summary>
		/// The document must contain exactly one element with this name.
		/// </summary>
		private const string RootNode = "controllerToolsConfiguration";
		private const string ApplicationNode = "application";
		private const string ParameterRootNode = "parameters";
		private const string CategoryNode = "category";
		private const string ParameterNode = "parameter";
		/// <summary>
		/// The LocalName that XmlDocument reports for XML comment nodes.
		/// </summary>
		private const string CommentNode = "#comment";
		private const string ParameterDescriptionNode = "description";
		private const string StructParameterElementNode = "element";
		private const string ParamIncludeInList = "includeInList";
		private const string ParamTargetDevice = "device";
		private const string ParamReadOnly = "readOnly";
		private const string PARAM_CATEGORY_NAME = "name";
		private const string DevicesRootNode = "devices";
		private const string DataPagesRootNode = "dataPages";
		private const string DataPointNode = "dataPoint";
		private const string DataPageTitleAttribute = "title";
		private const string DataPageNode = "page";
		private const string DataLoggingNode = "dataLogging";
		private const string PARAM_ATTRIBUTE_NAME = "name";
		private const string PARAM_ATTRIBUTE_TYPE = "type";
		private const string PARAM_ATTRIBUTE_ID = "id";
	}
}
