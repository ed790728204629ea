/*
 * Fills a configuration object from an XML settings document by reflection, and separately checks
 * such a document against a settings type. Read and ReadFromText load the XML and pass it to
 * GetXmlDoc, which sends each named Section element to ReadParamFromSection. That method matches
 * name attributes to public properties, recurses into nested elements, builds list items through
 * DeserializeListObjects, and converts text with ConvertTypes or ConvertEnum.
 * CheckAllParametersInXmlBySettings turns the XML into a Param tree and compares it with a type's
 * properties, collecting errors and warnings instead of setting values. Text that converts to null
 * is skipped by the reader and reported as an error by the checker.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using Brarovo.Front.Api.Lightning.Domain.Config.Attributes;
using Brarovo.Front.Api.Lightning.Domain.Entities;

namespace Brarovo.Front.Api.Lightning.Domain.Helpers
{
	/// <summary>
	/// Reader for Xml settings file
	/// </summary>
	public static class SettingsReader
	{
		private const string SectionElement = "Section";

		/// <summary>
		/// Returns new XmlDocument from file
		/// </summary>
		/// <param name="settingsFilePath">Full path to settings file</param>
		/// <param name="pluginConfig">Plugin's object to fill parameters</param>
		/// <returns>Document</returns>
		public static XmlDocument Read<T>(string settingsFilePath, T pluginConfig)
		{
			// A missing file is reported up front as FileNotFoundException carrying the path; XML
			// that does not parse throws from Load before any property is set.
			if (!File.Exists(settingsFilePath)) { throw new FileNotFoundException(settingsFilePath); }
			var xmlDoc = new XmlDocument();
			xmlDoc.Load(settingsFilePath);
			return GetXmlDoc(xmlDoc, pluginConfig);
		}

		/// <summary>
		/// Создает выходной XmlDocument из строки.
		/// </summary>
		/// <returns>Выходной XmlDocument</returns>
		public static XmlDocument ReadFromText<T>(string settingsFile, T pluginConfig)
		{
			var xmlDoc = new XmlDocument();
			// LoadXml parses the given text itself rather than a path; malformed text throws
			// before the config is touched.
			xmlDoc.LoadXml(settingsFile);
			return GetXmlDoc(xmlDoc, pluginConfig);
		}

		private static XmlDocument GetXmlDoc<T>(XmlDocument xmlDoc, T pluginConfig)
		{
			// GetElementsByTagName finds Section elements at any depth. A nested Section with a
			// name is therefore matched against the root config's properties as well as being
			// reached through the recursion in ReadParamFromSection. Sections without a name
			// attribute are skipped.
			var sections = xmlDoc.GetElementsByTagName(SectionElement);
			if (sections.Count == 0) { throw new ArgumentException("[SettingsReader::Read] Section not found."); }
			foreach (XmlNode section in sections)
			{
				if (section.NodeType == XmlNodeType.Comment) continue;
				if (section.Attributes?["name"] != null)
				{
					ReadParamFromSection(section, pluginConfig);
				}
			}
			return xmlDoc;
		}

		/// <summary>
		/// Convert string value to typed value
		/// </summary>
		private static object ConvertTypes(string typeName, object attributeValue)
		{
			// typeName is a CLR Type.Name, so only these seven names are understood; a
			// Nullable<int> property reports "Nullable`1" and throws in the default branch. A null
			// result means the text did not convert, and callers then leave the target untouched:
			// "300" for Byte and "yes" for Boolean both give null.
			object parameterValue = null;
			var attributeValueString = (string)attributeValue;
			switch (typeName)
			{
				case "String":
					// Blank or whitespace text becomes null, so it never overwrites a string
					// property's default.
					parameterValue = string.IsNullOrWhiteSpace(attributeValueString) ? null : attributeValueString;
					break;
				case "UInt16":
					ushort valueUInt16;
					// Integer and Boolean parsing use TryParse defaults: the current culture for
					// numbers, and for bool only "true" or "false" in any letter case.
					if (ushort.TryParse(attributeValueString, out valueUInt16))
					{
						parameterValue = valueUInt16;
					}

					break;
				case "Byte":
					byte valueByte;
					if (byte.TryParse(attributeValueString, out valueByte))
					{
						parameterValue = valueByte;
					}

					break;
				case "Int32":
					int valueInt32;
					if (int.TryParse(attributeValueString, out valueInt32))
					{
						parameterValue = valueInt32;
					}

					break;
				case "Boolean":
					bool valueBoolean;
					if (bool.TryParse(attributeValueString, out valueBoolean))
					{
						parameterValue = valueBoolean;
					}

					break;
				case "Decimal":
					decimal valueDecimal;
					// Decimal and Double use the invariant culture, so "1.5" parses the same on
					// every machine.
					if (decimal.TryParse(attributeValue.ToString(), NumberStyles.Number, CultureInfo.InvariantCulture,
						out valueDecimal))
					{
						parameterValue = valueDecimal;
					}

					break;
				case "Double":
					double valueDouble;
					if (double.TryParse(attributeValue.ToString(), NumberStyles.Float | NumberStyles.AllowThousands,
						CultureInfo.InvariantCulture, out valueDouble))
					{
						parameterValue = valueDouble;
					}

					break;
				default:
					throw new ArgumentException(
						$"When read setting find bad data type='{typeName}', value = '{attributeValue}'");
			}

			return parameterValue;
		}

		/// <summary>
		/// Add value to the list
		/// </summary>
		private static void AddToCurrentList(object pluginConfig, string attributeName, object itemValue)
		{
			// The property is found by its exact public name on the object that owns it, and its
			// current value is used. The list must therefore already exist, for example through an
			// initializer, because a null list makes the reflected Add call throw.
			var settingsList = pluginConfig.GetType().GetProperty(attributeName); // список
			if (settingsList == null)
			{
				throw new ArgumentException(
					$"When read setting find bad data for='{attributeName}', value = '{itemValue}'");
			}

			var list = settingsList.GetValue(pluginConfig, null); // объект списка
			var listType = settingsList.PropertyType; // тип объекта

			var method = listType.GetMethod("Add");
			method?.Invoke(list, new[] { itemValue });
		}

		/// <summary>
		/// Read all parameters from section element
		/// </summary>
		private static void ReadParamFromSection(XmlNode parentNode, object config)
		{
			var parentNodeAttributes = parentNode.Attributes;
			if (parentNodeAttributes == null) return;

			// The name attribute selects a public property of config by exact, case-sensitive
			// name; an unknown name ignores the whole element and its children.
			var sectionName = parentNodeAttributes["name"].Value;
			var property = config.GetType().GetProperty(sectionName);
			if (property == null) return;
			var type = property.PropertyType;

			// Non-sealed types (classes, including List<T>) are built from child elements into a
			// fresh instance. Sealed types, which cover string, numeric types, bool and enums,
			// take their value from the element's own value attribute further down.
			if (!type.IsSealed)
			{
				// The type needs a parameterless constructor. Because this new instance is later
				// assigned, properties not listed in the XML get the constructor's defaults, not
				// the values config held before.
				var childConfig = Activator.CreateInstance(type);
				foreach (XmlNode node in parentNode.ChildNodes)
				{
					if (node.NodeType == XmlNodeType.Comment) continue;
					// A child element whose name is not param (compared case-insensitively) is
					// treated as a nested section of childConfig, and it needs a name attribute
					// there. Text and whitespace nodes stop early in the recursive call because
					// they have no attributes.
					if (node.Name.ToLower() != "param")
					{
						ReadParamFromSection(node, childConfig);
					}
					else
					{
						var nodeAttributes = node.Attributes;
						// When the section itself is a List<T>, each param becomes an item
						// appended to the list already held by config, and childConfig is never
						// used.
						if (type.Name == typeof(List<>).Name)
						{
							DeserializeListObjects(property, nodeAttributes, config);
							continue;
						}

						// Each param must carry a name attribute; that name is looked up on
						// childConfig, and unknown names are skipped.
						var attributeName = nodeAttributes["name"].Value;
						var property2 = childConfig.GetType().GetProperty(attributeName);
						if (property2 == null) continue;
						var type2 = property2.PropertyType;
						if (type2.Name == typeof(List<>).Name)
						{
							// The item is added to the list property on childConfig.
							DeserializeListObjects(property2, nodeAttributes, childConfig);
							continue;
						}

						var attributeValue = nodeAttributes["value"]?.Value;

						if (attributeValue == null) continue;

						// Example: a param named Port with value "8080" on an Int32 property
						// becomes 8080, while value "abc" gives null and Port keeps its default. A
						// param without a value attribute was already skipped above.
						var parameterValue = type2.IsEnum
							? ConvertEnum(property2, attributeValue)
							: ConvertTypes(type2.Name, attributeValue);

						if (parameterValue != null)
						{
							property2.SetValue(childConfig, parameterValue);
						}
					}
				}

				// List sections were filled in place, so only non-list sections replace config's
				// property with the newly built childConfig.
				if (type.Name == typeof(List<>).Name) return;
				property.SetValue(config, childConfig);

				return;
			}

			if (type.Name == typeof(List<>).Name)
			{
				foreach (XmlNode node in parentNode.ChildNodes)
				{
					var nodeAttributes = node.Attributes;
					DeserializeListObjects(property, nodeAttributes, config);
				}
			}

			// A section element that names a simple property sets it from its own value attribute.
			// For example, a Section named Timeout with value "30" on an Int32 property sets 30.
			var value = parentNodeAttributes["value"]?.Value;

			if (value == null) return;

			var parameterValue1 = type.IsEnum ? ConvertEnum(property, value) : ConvertTypes(type.Name, value);

			if (parameterValue1 != null)
			{
				property.SetValue(config, parameterValue1);
			}
		}

		/// <summary>
		/// Parsing ignores case and also accepts numeric text, so "5" yields the value 5 even if no
		/// member has it. Any failure, including empty text, falls back to the first entry of
		/// Enum.GetValues, which orders members by underlying value. The result is therefore never
		/// null for an enum with members.
		/// </summary>
		private static object ConvertEnum(PropertyInfo property, string attributeValue)
		{
			var enumType = property.PropertyType;
			try
			{
				return Enum.Parse(enumType, attributeValue, true);
			}
			catch (Exception)
			{
				return Enum.GetValues(enumType).Cast<object>().FirstOrDefault();
			}
		}

		private static void DeserializeListObjects(PropertyInfo property, XmlAttributeCollection nodeAttributes, object config)
		{
			var genericType = property.PropertyType.GetGenericArguments().First();
			object deserializedListItemValue = null;
			// Exactly two attributes together with a sealed element type means a simple item read
			// from the value attribute; for example, value "A1" adds "A1" to a List<string>. Any
			// other shape is read as an object built from all of the node's attributes. Items that
			// convert to null are not added.
			if (nodeAttributes.Count == 2 && genericType.IsSealed)
			{
				var attributeValue = nodeAttributes["value"]?.Value;
				if (attributeValue != null)
				{
					deserializedListItemValue = ConvertTypes(genericType.Name, attributeValue);
				}
			}
			else
			{
				deserializedListItemValue = DeserializeAttributesToObject(genericType, nodeAttributes);
			}

			if (deserializedListItemValue != null)
			{
				AddToCurrentList(config, property.Name, deserializedListItemValue);
			}

		}

		private static object DeserializeAttributesToObject(Type type, XmlAttributeCollection nodeAttributes)
		{
			// Each public property is filled from the attribute named like the property in
			// lowercase. Attribute lookup is case-sensitive, so a property OrderCode is read only
			// from "ordercode". Properties with no attribute, or whose text converts to null, keep
			// their constructor defaults.
			var listItem = Activator.CreateInstance(type);
			foreach (var propertyInfo in type.GetProperties())
			{
				var attributeName = propertyInfo.Name.ToLower();
				if (nodeAttributes[attributeName] != null)
				{
					var attributeValue = nodeAttributes[attributeName].Value;
					var propertyValue = propertyInfo.PropertyType.IsEnum ? ConvertEnum(propertyInfo, attributeValue) : ConvertTypes(propertyInfo.PropertyType.Name, attributeValue);

					if (propertyValue != null)
					{
						propertyInfo.SetValue(listItem, propertyValue, null);
					}
				}

			}

			return listItem;
		}

		public static SettingsErrorInfo CheckAllParametersInXmlBySettings(Type typeSettings, XmlNode xml, string fileName)
		{
			// Only the direct children of xml become top-level Param entries, each carrying its
			// own subtree. Missing or bad values are collected as errors rather than thrown,
			// though a property type that ConvertTypes does not support still throws.
			var paramsOfXml = new List<Param>();
			foreach (var node in xml.ChildNodes)
			{
				var node1 = node as XmlNode;
				var param = GetAllParamFromXml(node1);
				if (param != null)
				{
					paramsOfXml.Add(param);
				}
			}
			return ExistsParamsOfTypeInXml(typeSettings, paramsOfXml, fileName);
		}

		private static SettingsErrorInfo ExistsParamsOfTypeInXml(Type type, List<Param> paramsOfXml, string filename)
		{
			// Compares one level of the Param tree with one type. Missing properties and
			// unconvertible values are errors, values past IntMaxValue or StringMaxLength limits
			// are only warnings, and nested params recurse into the property's type.
			var errorInfo = new SettingsErrorInfo
			{
				Errors = new List<string>(),
				Warnings = new List<string>()
			};
			var curParams = paramsOfXml.Select(p => p.Name);
			// Names match case-sensitively. Properties marked IgnoreCheck are neither required nor
			// checked, and params with no matching property are ignored.
			var curProperties = type.GetProperties()
				.Where(p => !p.CustomAttributes.Any(x => x.AttributeType == typeof(IgnoreCheckAttribute))).ToList();
			var propertiesNotFoundInXml = curProperties.Select(p => p.Name).ToList()
				.Where(pn => !curParams.Contains(pn)).ToList();
			if (propertiesNotFoundInXml.Any())
			{
				foreach (var p in propertiesNotFoundInXml)
				{
					errorInfo.Errors.Add($"Параметр {p} не найден в файле конфигурации {filename}.");
				}
			}

			foreach (var param in paramsOfXml)
			{
				var property = curProperties.FirstOrDefault(prop => prop.Name == param.Name);
				if (property != null && property.PropertyType.Name != typeof(List<>).Name)
				{
					if (param.IsParam)
					{
						var value = param.Value;
						// Whitespace-only values were stored as empty by GetAllParamFromXml, so
						// they count as missing here.
						if (string.IsNullOrEmpty(value))
						{
							errorInfo.Errors.Add(
								$"Некорректное значение параметра {param.Name} в файле конфигурации {filename}.");
						}
						else
						{
							var propertyType = property.PropertyType;
							// Because ConvertEnum falls back to a default member, an unknown enum
							// name passes this check. The continue below also skips this param's
							// children.
							var parameterValue = propertyType.IsEnum ? ConvertEnum(property, value) : ConvertTypes(propertyType.Name, value);
							if (parameterValue == null)
							{
								errorInfo.Errors.Add(
									$"Некорректное значение параметра {param.Name} в файле конфигурации {filename}.");
								continue;
							}

							if (parameterValue is int intValue)
							{
								var maxValueAttr = Attribute.GetCustomAttribute(property,
									typeof(IntMaxValueAttribute), false) as IntMaxValueAttribute;
								// Example: with an IntMaxValue of 100, value "150" parses and adds
								// only a warning, while "abc" has already been recorded above as
								// an error.
								if (maxValueAttr != null
									&& intValue > maxValueAttr.MaxCount)
								{
									errorInfo.Warnings.Add(
										$"Некорректное значение параметра {param.Name} в файле конфигурации {filename}. Значение не должно превышать {maxValueAttr.MaxCount}");
								}
							}

							if (parameterValue is string strValue)
							{
								var maxStrLengthAttr = Attribute.GetCustomAttribute(property,
									typeof(StringMaxLengthAttribute), false) as StringMaxLengthAttribute;
								if (maxStrLengthAttr != null
									&& strValue.Length > maxStrLengthAttr.MaxLength)
								{
									errorInfo.Warnings.Add(
										$"Некорректное значение параметра {param.Name} в файле конфигурации {filename}. Значение не должно превышать {maxStrLengthAttr.MaxLength}");
								}
							}
						}
					}
					if (param.Childrens.Count > 0)
					{
						var childErrors = ExistsParamsOfTypeInXml(property.PropertyType, param.Childrens, filename);
						errorInfo.Errors.AddRange(childErrors.Errors);
						errorInfo.Warnings.AddRange(childErrors.Warnings);
					}
				}
				else if (property != null && property.PropertyType.Name == typeof(List<>).Name)
				{
					// For list properties only string length is checked: each child param longer
					// than StringMaxLength adds a warning, and without that attribute list
					// contents are not checked.
					var maxStrLengthAttr = Attribute.GetCustomAttribute(property, typeof(StringMaxLengthAttribute), false) as StringMaxLengthAttribute;
					if (maxStrLengthAttr != null)
					{
						foreach (var child in param.Childrens)
						{
							if (child.IsParam && child.Value.Length > maxStrLengthAttr.MaxLength)
							{
								errorInfo.Warnings.Add(
									$"Некорректное значение параметра {param.Name} в файле конфигурации {filename}. Длина текста не должна превышать {maxStrLengthAttr.MaxLength}");
							}
						}
					}
				}
			}


			return errorInfo;
		}

		/// <summary>
		/// Node of the tree used only by the checker. IsParam marks an element carrying a value to
		/// validate, and Childrens holds its named child elements.
		/// </summary>
		private class Param
		{
			public bool IsParam = false;
			public string Name = string.Empty;
			public string Value = string.Empty;
			public List<Param> Childrens = new List<Param>();
		}

		private static Param GetAllParamFromXml(XmlNode xml)
		{
			// Comments and nodes without a non-blank name attribute give null, so they and
			// everything below them are left out of the tree.
			Param param = null;
			if (xml.NodeType == XmlNodeType.Comment) return param;
			var name = xml.Attributes?["name"]?.Value;
			if (string.IsNullOrWhiteSpace(name)) return param;
			param = new Param();
			param.Name = name;
			var value = xml.Attributes?["value"]?.Value;
			// An element counts as a param when it is named param or carries a non-blank value, so
			// a Section with a value is validated like a param.
			if (xml.Name.ToLower() == "param" || !string.IsNullOrWhiteSpace(value))
			{
				param.IsParam = true;
			}

			if (!string.IsNullOrWhiteSpace(value))
			{
				param.Value = value;
			}

			foreach (var item in xml.ChildNodes)
			{
				var item1 = item as XmlNode;
				var childrenParam = GetAllParamFromXml(item1);
				if (childrenParam != null)
				{
					param.Childrens.Add(childrenParam);
				}
			}
			return param;
		}
	}
}
