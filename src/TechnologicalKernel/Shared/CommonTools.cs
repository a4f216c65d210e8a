using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Schema;
using CommonTools.IO;

namespace TechnologicalKernel.Shared
{
	/// <summary>
	/// Shared tools usefull for multiple fmk, dtm and plugin.
	/// </summary>
    public static class CommonTools
    {
        /// <summary>
        /// Allow to get an instance of an implementation by giving it's name and interface.
        /// </summary>
        /// <param name="assemblyPath">The assembly path.</param>
        /// <param name="typeToLoad">Type of the interface that the implementation should match.</param>
        /// <returns></returns>
        public static object InstanciateByReflection(String assemblyPath, Type typeToLoad)
        {
            // Reuses an already loaded assembly whose Location equals the path exactly, with case
            // and form both counting. Assemblies whose Location throws, such as dynamic ones, are
            // skipped.
            Assembly daAssembly = null;
            Assembly[] daAssemblies = AppDomain.CurrentDomain.GetAssemblies();
            if (File.Exists(assemblyPath) == false)
            {
                throw new FileNotFoundException("Unable to find the assembly to load.");
            }
            object result;
            foreach (Assembly assembly in daAssemblies)
            {
                try
                {
                    if (assembly.Location.Equals(assemblyPath))
                    {
                        daAssembly = assembly;
                        break;
                    }
                }
                catch
                {
                    continue;
                }
            }

            if (daAssembly == null)
            {
                daAssembly = Assembly.LoadFrom(assemblyPath);
            }

            // GetTypes throws ReflectionTypeLoadException if any type in the assembly cannot be
            // loaded.
            Type[] daTypes = daAssembly.GetTypes();

            result = null;
            foreach (Type typeFound in daTypes)
            {
                // Takes the first concrete type that implements the interface, matched by full
                // name. The interface itself is abstract and so excluded. CreateInstance needs a
                // public parameterless constructor. If no type matches, null is returned.
                if (typeFound.GetInterface(typeToLoad.FullName) != null
                    && (typeFound.IsAbstract == false))
                {
                    result = daAssembly.CreateInstance(typeFound.FullName);
                    break;
                }
            }
            return result;
        }

        public static XmlReader CreateXmlReader(String xmlBuffer, bool ignoreComments
            , bool ignoreWhiteSpace, bool ignoreProcessingInstruction, params string[] absolutSchemaPath)
        {
            XmlReaderSettings daSettings = new XmlReaderSettings();
            daSettings.IgnoreComments = ignoreComments;
            daSettings.IgnoreWhitespace = ignoreWhiteSpace;
            daSettings.IgnoreProcessingInstructions = ignoreProcessingInstruction;
            return XmlReader.Create(new StringReader(xmlBuffer), daSettings);
        }

        public static XmlReader CreateXmlReader(FilesManager filesManager, String xmlBuffer, bool ignoreComments
            , bool ignoreWhiteSpace, bool ignoreProcessingInstruction, params string[] absolutSchemaPath)
        {
            XmlReaderSettings daSettings = new XmlReaderSettings();
            daSettings.IgnoreComments = ignoreComments;
            daSettings.IgnoreWhitespace = ignoreWhiteSpace;
            daSettings.IgnoreProcessingInstructions = ignoreProcessingInstruction;
            // Schema files are loaded here, so a missing one throws while the reader is being
            // built. With a zipped data folder no validation is done at all.
            if (absolutSchemaPath != null && filesManager != null && !filesManager.DataFolderZipped)
            {
                foreach (string s in absolutSchemaPath)
                {
                    daSettings.Schemas.Add(null, s);
                }
                daSettings.ValidationEventHandler += OnSchemaValidationFailled;
                daSettings.ValidationType = ValidationType.Schema;
            }
            return XmlReader.Create(new StringReader(xmlBuffer), daSettings);
        }

		/// <summary>
		/// Creates the XML reader.
		/// </summary>
		/// <param name="fdtSchema">if set to <c>true</c> [FDT schema].</param>
		/// <param name="xmlBuffer">The XML buffer.</param>
		/// <param name="ignoreComments">if set to <c>true</c> [ignore comments].</param>
		/// <param name="ignoreWhiteSpace">if set to <c>true</c> [ignore white space].</param>
		/// <param name="ignoreProcessingInstruction">if set to <c>true</c> [ignore processing instruction].</param>
		/// <param name="absolutSchemaPath">The absolut schema path.</param>
		/// <returns></returns>
        public static XmlReader CreateXmlReader(bool fdtSchema, String xmlBuffer, bool ignoreComments
            , bool ignoreWhiteSpace, bool ignoreProcessingInstruction, params string[] absolutSchemaPath)
        {
            XmlReaderSettings daSettings = new XmlReaderSettings();
            daSettings.IgnoreComments = ignoreComments;
            daSettings.IgnoreWhitespace = ignoreWhiteSpace;
            daSettings.IgnoreProcessingInstructions = ignoreProcessingInstruction;

            // A params argument with no values is an empty array, not null, so then no schema is
            // added but validation is still switched on.
            if ((absolutSchemaPath != null) & fdtSchema)
            {
                    foreach (string s in absolutSchemaPath)
                    {
                        daSettings.Schemas.Add(null, s);
                    }

					// For future kernel error management
                    daSettings.ValidationEventHandler += OnSchemaValidationFailled;

                    daSettings.ValidationType = ValidationType.Schema;
            }
            return XmlReader.Create(new StringReader(xmlBuffer), daSettings);
        }

        /// <summary>
        /// Because a handler is attached, validation errors and warnings are delivered here instead
        /// of being thrown, and reading continues.
        /// </summary>
        private static void OnSchemaValidationFailled(object sender, ValidationEventArgs e)
        {
        }

        public static XmlReader CreateXmlReader(FilesManager filesManager, String xmlBuffer, bool ignoreComments
            , bool ignoreWhiteSpace, ValidationEventHandler validationHandler, params string[] absolutSchemaPath)
        {
            XmlReaderSettings daSettings = new XmlReaderSettings();
            daSettings.IgnoreComments = ignoreComments;
            daSettings.IgnoreWhitespace = ignoreWhiteSpace;
            // Processing instructions are always skipped in this overload, and validation events
            // go to the caller's handler.
            daSettings.IgnoreProcessingInstructions = true;
			if ((absolutSchemaPath != null) && (filesManager != null) && (filesManager.DataFolderZipped == false))
			{
				foreach (string s in absolutSchemaPath)
				{
					daSettings.Schemas.Add(null, s);
				}

				// For future kernel error management
				daSettings.ValidationEventHandler += validationHandler;

				daSettings.ValidationType = ValidationType.Schema;
			}
            return XmlReader.Create(new StringReader(xmlBuffer), daSettings);
        }

        /// <summary>
        /// Builds an XML writer from the requested settings.
        /// </summary>
        /// <param name="indent">If indentation should be used.</param>
        /// <param name="output">The output the XmlWriter should write on.</param>
        /// <returns></returns>
        public static XmlWriter CreateXmlWriter(bool indent, StringBuilder output)
        {
            // XmlWriter over a StringBuilder always produces UTF-16 text, so the encoding setting
            // has no effect. With the declaration omitted, WriteStartDocument writes nothing.
            XmlWriterSettings daSettings = new XmlWriterSettings();
            daSettings.Encoding = Encoding.UTF8;
            daSettings.Indent = indent;
            daSettings.OmitXmlDeclaration = true;
            return XmlWriter.Create(output, daSettings);
        }

        /// <summary>
        /// Copies an attribute from a reader to a writer giving the two attributes names, only if the attribute exists.
        /// </summary>
        /// <param name="inputReader">The input reader.</param>
        /// <param name="outputWriter">The output writer.</param>
        /// <param name="inputAttName">Name of the input attribute.</param>
        /// <param name="outputAttName">Name of the output attribute.</param>
        public static void CopyAnAttributeIfExists(XmlReader inputReader, XmlWriter outputWriter
            , string inputAttName, string outputAttName)
        {
            bool result = inputReader.MoveToAttribute(inputAttName);
            if (result)
            {
                string value = inputReader.Value;

                // Example: "True" becomes "1" and "FALSE" becomes "0", while "0" and "1" are kept.
                // A schema-typed boolean reports typeof(bool), and its value still goes through
                // the same check.
                if (inputReader.ValueType == typeof(bool) || String.Equals(value, "true", StringComparison.InvariantCultureIgnoreCase) || String.Equals(value, "false", StringComparison.InvariantCultureIgnoreCase))
                {
                    if (value != "0" && value != "1")
                    {
                        if (bool.Parse(value))
                        {
                            value = "1";
                        }
                        else
                        {
                            value = "0";
                        }
                    }
                }

                outputWriter.WriteAttributeString(outputAttName, value);
                // Returning to the element lets a following ReadToFollowing continue from that
                // element rather than from an attribute.
                inputReader.MoveToElement();
            }
        }

        /// <summary>
        /// Copies an attribute from a reader to a writer giving the two attributes names.
        /// </summary>
        /// <param name="inputReader">The input reader.</param>
        /// <param name="outputWriter">The output writer.</param>
        /// <param name="inputAttName">Name of the input attribute.</param>
        /// <param name="outputAttName">Name of the output attribute.</param>
        /// <exception cref="T:System.Xml.XmlException">If the attribute can't be found.</exception>
        public static void CopyAnAttribute(XmlReader inputReader, XmlWriter outputWriter, string inputAttName, string outputAttName)
        {
            if (inputReader.MoveToAttribute(inputAttName))
            {
                string value = inputReader.Value;

                if (inputReader.ValueType == typeof(bool) || String.Equals(value, "true", StringComparison.InvariantCultureIgnoreCase) || String.Equals(value, "false", StringComparison.InvariantCultureIgnoreCase))
                {
                    if (value != "0" && value != "1")
                    {
                        if (bool.Parse(value))
                        {
                            value = "1";
                        }
                        else
                        {
                            value = "0";
                        }
                    }
                }

                outputWriter.WriteAttributeString(outputAttName, value);
                inputReader.MoveToElement();
            }
            else
            {
                throw new XmlException("Cannot reach the attribute '" + inputAttName + "'.");
            }
        }

        /// <summary>
        /// Copies an attribute from a reader to a writer giving the two attributes names.
        /// However, the new attribute will be in Hexa-binary format
        /// </summary>
        /// <param name="inputReader">The input reader.</param>
        /// <param name="outputWriter">The output writer.</param>
        /// <param name="inputAttName">Name of the input attribute.</param>
        /// <param name="outputAttName">Name of the output attribute.</param>
        /// <exception cref="T:System.Xml.XmlException">If the attribute can't be found.</exception>
        public static void CopyAnHexBinAttribute(XmlReader inputReader, XmlWriter outputWriter, string inputAttName, string outputAttName)
        {
            string attValue = inputReader.GetAttribute(inputAttName);
            if (attValue != null)
            {
                // The attribute must be a decimal number from 0 to 255. "10" is written as "0A". A
                // larger value throws OverflowException, and non-digits throw FormatException.
                byte tmpByte = Convert.ToByte(attValue);
                outputWriter.WriteStartAttribute(outputAttName);
                outputWriter.WriteBinHex(new byte[] { tmpByte }, 0, 1);
                outputWriter.WriteEndAttribute();
            }
            else
            {
                throw new XmlException("Cannot reach the attribute '" + inputAttName + "'.");
            }
        }

        /// <summary>
        /// Starts the XML output with the document and its root node.
        /// </summary>
        /// <param name="writer">The writer of the buffer.</param>
        /// <param name="rootName">Name of the root node.</param>
        /// <param name="documentNameSpace">The xml namespace of the specified name</param>
        public static void StartBuffer(XmlWriter writer, string rootName, string documentNameSpace, params KeyValuePair<string, string>[] namespaces)
        {
            // Each pair is written as a namespace declaration: key "xsi" gives xmlns:xsi="value".
            // A null documentNameSpace leaves the root outside any namespace.
            writer.WriteStartDocument();
            writer.WriteStartElement(rootName, documentNameSpace);
            if (namespaces != null)
            {
                foreach (KeyValuePair<string, string> tmp in namespaces)
                {
                    writer.WriteAttributeString("xmlns", tmp.Key, null, tmp.Value);
                }
            }
        }

        public static void StartBuffer(XmlWriter writer, string rootName, string documentNameSpace, Dictionary<string, string> namespaces)
        {
            writer.WriteStartDocument();
            writer.WriteStartElement(rootName, documentNameSpace);

            if (namespaces != null)
            {
                foreach (KeyValuePair<string, string> tmp in namespaces)
                {
                    writer.WriteAttributeString("xmlns", tmp.Key, null, tmp.Value);
                }
            }
        }

        public static void CloseBuffer(XmlWriter writer)
        {
            // Closes the root element and then the document; the writer cannot be used afterwards.
            writer.WriteEndElement();
            writer.WriteEndDocument();
            writer.Flush();
            writer.Close();
        }

        public static String GetAttributeValueOfFollowing(FilesManager filesManager, String xmlBuffer, String schemaPath, String elementName, String attributeName)
        {
            if ((String.IsNullOrEmpty(xmlBuffer) == true) || (String.IsNullOrEmpty(elementName) == true)
                || (String.IsNullOrEmpty(attributeName) == true))
            {
                throw new XmlException("TK.CommonTools.GetAttributeValueOfFollowing : string argument empty or null");
            }
            XmlReader reader = CreateXmlReader(filesManager, xmlBuffer, true, true, true, schemaPath);

            // Uses the first matching element only. It returns null when that element lacks the
            // attribute and throws when no such element exists.
            if (reader.ReadToFollowing(elementName))
            {
                return reader.GetAttribute(attributeName);
            }
            throw new XmlException("Cannot get the '" + attributeName + "' attribute.");
        }

        public static void ReadToMandatoryElement(XmlReader reader, String elementName)
        {
            if (!reader.ReadToFollowing(elementName))
            {
                throw new XmlException("Cannot reach the element '" + elementName + "'.");
            }
        }

        /// <summary>
        /// Copies an attribute from a string source to a given writer, only if the source is not null.
        /// </summary>
        /// <param name="source">The source.</param>
        /// <param name="attName">Name of the att.</param>
        /// <param name="writer">The writer.</param>
        public static void WriteAttributeIfSourceNotNull(String source, String attName, XmlWriter writer)
        {
            if (source != null)
            {
                writer.WriteAttributeString(attName, source);
            }
        }

		/// <summary>
		/// Writes the mandatory attribute.
		/// </summary>
		/// <param name="source">The source.</param>
		/// <param name="attName">Name of the att.</param>
		/// <param name="writer">The writer.</param>
        public static void WriteMandatoryAttribute(String source, String attName, XmlWriter writer)
        {
            writer.WriteAttributeString(attName, source);
        }

        public static void WriteAsBooleanAttribute(XmlWriter outputWriter, string attributeValue, string attributeName)
        {
            outputWriter.WriteStartAttribute(attributeName);
            WriteAsBoolean(outputWriter, attributeValue);
            outputWriter.WriteEndAttribute();
        }

        public static void WriteAsBoolean(XmlWriter outputWriter, string attributeValue)
        {
            // bool.Parse accepts only "true"/"false", ignoring case and surrounding white space.
            // Any other text throws FormatException, and null throws ArgumentNullException.
            if (attributeValue != "0" && attributeValue != "1")
            {
                if (bool.Parse(attributeValue))
                {
                    attributeValue = "1";
                }
                else
                {
                    attributeValue = "0";
                }
            }
            outputWriter.WriteValue(attributeValue);
        }

        /// <summary>
        /// The innermost exception comes first, each part being a new line, its message, a new line
        /// and its stack trace. A null exception gives an empty string.
        /// </summary>
        public static string GetExceptionMessage(Exception exception)
        {
            string result = String.Empty;
            if (exception != null)
            {
                if (exception.InnerException != null)
                {
                    result += GetExceptionMessage(exception.InnerException);
                }
                result += Environment.NewLine
                                 + exception.Message + Environment.NewLine
                                 + exception.StackTrace;
            }
            return result;
        }
    }
}
