/*
 * Converts XML buffers between the kernel's own formats and FDT DTM XML documents. The constructor
 * registers converter methods, keyed by CoreFormatId, in two lookup tables from the base class;
 * every converter takes a list of input strings and returns an XML string. The ToPs3 converters
 * copy attributes from an FDT VersionInformation or FDTUserInformation element into
 * SetDeviceInfoArgs or SetUserInfoArgs buffers. The ToFdt converters build user messages, DtmInfo
 * documents and documentation documents: several kernel reply buffers are parsed into one
 * DtmDeviceType object, which _GenerateDtmDeviceType then writes in a fixed child order. Each
 * input reader is created by Shared.CommonTools from a schema path under
 * filesManager.DataFolderAbsolutePath, and each reader only moves forward, so the parse steps must
 * follow document order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Xml;

using KernelInterfaces;
using CommonTools.IO;


namespace TechnologicalKernel
{
	partial class CoreDtmDataConvertor : FdtDtmDataConvertor
	{
		/// <summary>
		/// Registers the converters. The ps3 table receives the methods that emit FDT XML, and the
		/// fdt table receives the methods that emit SetDeviceInfoArgs and SetUserInfoArgs buffers.
		/// StdError and ZallanexError are both registered but share one conversion.
		/// </summary>
		public CoreDtmDataConvertor(FilesManager filesManager, string systemTag)
			: base(filesManager, systemTag)
		{
            ps3FormatsToDelegates.Add(CoreFormatId.StdError, ToFdtStdError);
			ps3FormatsToDelegates.Add(CoreFormatId.ZallanexError, _ToFdtZallanexError);
            ps3FormatsToDelegates.Add(CoreFormatId.DtmInfo, ToFdtDtmInfo);
            ps3FormatsToDelegates.Add(CoreFormatId.DtmDocumentation, ToFdtDtmDocumentation);

            fdtFormatsToDelegates.Add(CoreFormatId.DeviceInfo, ToPs3DeviceInfo);
			fdtFormatsToDelegates.Add(CoreFormatId.UserInfo, ToPs3UserInfo);
		}

		#region FDT Conversions

		#region Utility functions used to write clean mecanisms

		/// <summary>
		/// Flushes and closes the writer before reading the builder, so all buffered output is in
		/// outputData when the string is taken. The writer cannot be used afterwards, so this must
		/// be the last call made on it.
		/// </summary>
		private static string _GetClosedXmlBuffer(XmlWriter writer, StringBuilder outputData)
		{
			writer.Flush();
			writer.Close();

			return outputData.ToString();
		}
		#endregion
		/// <summary>
		/// Only inputData[0] is read, against DtmInitSchema. If no fdt:VersionInformation element
		/// is found, an empty string is returned instead of an exception, unlike ToPs3UserInfo.
		/// Example: an input holding fdt:VersionInformation with name="A" and vendor="B" yields a
		/// SetDeviceInfoArgs buffer with name="A" and vendor="B", and date, descriptor and version
		/// are left out.
		/// </summary>
		private string ToPs3DeviceInfo(IList<String> inputData)
		{
            StringBuilder outputData = new StringBuilder();

            XmlReader inputReader = Shared.CommonTools.CreateXmlReader(
                true, inputData[0], true, true, true,
                Path.Combine(filesManager.DataFolderAbsolutePath, "./Schemas/Interface_FDT_DTM/FdtDtmSpecification/DtmInitSchema.xsd"));
            XmlWriter outputWriter= Shared.CommonTools.CreateXmlWriter(true, outputData);

			// Each row is a pair of attribute names, and both entries of every row are equal here.
			// The single mandatory row goes through _CopyAttributes, and the optional rows go
			// through _CopyAttributesIfExist.
			string[,] mandMappings = 
                { 
                    {"name","name"}
                };

			string[,] optMappings = 
                {
					{"vendor", "vendor"},
					{"date", "date"},
					{"descriptor", "descriptor" },
					{"version", "version" }
				};

			string outputXmlBuffer;

            // ReadToDescendant compares the qualified name, so the element must carry the literal
            // fdt prefix to be found.
            if (inputReader.ReadToDescendant("fdt:VersionInformation"))
			{
                Shared.CommonTools.StartBuffer(outputWriter, "SetDeviceInfoArgs", null);
                _CopyAttributes(inputReader, outputWriter, mandMappings);
                _CopyAttributesIfExist(inputReader, outputWriter, optMappings);
                Shared.CommonTools.CloseBuffer(outputWriter);

				outputXmlBuffer = _GetClosedXmlBuffer(outputWriter, outputData);
			}
			else
				outputXmlBuffer = string.Empty;

			return outputXmlBuffer;
		}

		/// <summary>
		/// Follows the same pattern as ToPs3DeviceInfo, with three mandatory and four optional
		/// attributes. A missing FDTUserInformation element throws here rather than giving an empty
		/// result.
		/// </summary>
		private string ToPs3UserInfo(IList<String> inputData)
		{
			StringBuilder outputData = new StringBuilder();

			XmlReader inputReader = Shared.CommonTools.CreateXmlReader(true, inputData[0], true, true, true,
                Path.Combine(filesManager.DataFolderAbsolutePath, "./Schemas/Interface_FDT_DTM/FdtDtmSpecification/FDTUserInformationSchema.xsd"));
			XmlWriter writer = Shared.CommonTools.CreateXmlWriter(true, outputData);

			string[,] mandatoryMappings = {{"projectName","projectName"}, {"userName","userName"}, {"userLevel", "userLevel"}};
			string[,] optionalMappings = {{"oemService","oemService"}, {"loginTime","loginTime"}, {"administrator","administrator"}, {"loginLocation", "loginLocation"}};

			// The element is matched without a prefix, unlike the device info case.
			if (inputReader.ReadToDescendant("FDTUserInformation"))
			{
				Shared.CommonTools.StartBuffer(writer, "SetUserInfoArgs", null);
				_CopyAttributes(inputReader, writer, mandatoryMappings);
				_CopyAttributesIfExist(inputReader, writer, optionalMappings);
				Shared.CommonTools.CloseBuffer(writer);

				return _GetClosedXmlBuffer(writer, outputData);
			}
			else
				throw new Exception("Buffer is not consistent with the schema './Schemas/Interface_FDT_DTM/FdtDtmSpecification/FDTUserInformationSchema.xsd'");
		}

		/// <summary>
		/// Turns an ErrorOccuredArgs buffer into an FDT FDTUserMessage with one TextLine that holds
		/// the message text. Only inputData[0] is read, and a missing ErrorOccuredArgs element
		/// throws an XmlException.
		/// </summary>
		private string ToFdtStdError(IList<string> inputData)
		{
			StringBuilder outputData = new StringBuilder();
			XmlReader inputReader = Shared.CommonTools.CreateXmlReader(filesManager, inputData[0], true, true, true,
                Path.Combine(filesManager.DataFolderAbsolutePath, "./data/Schemas/CommonFmk/Interface_CF_TL/ErrorOccuredArgs.xsd"));
			XmlWriter writer = Shared.CommonTools.CreateXmlWriter(true, outputData);

			if (inputReader.ReadToDescendant("ErrorOccuredArgs"))
			{
				string strErrorLevel = inputReader.GetAttribute("level");
				string strErrorMessage = inputReader.GetAttribute("message");

				// Int32.Parse throws if the level attribute is missing or not an integer, so a
				// buffer without a numeric level never produces a message.
				int nErrorLevel = System.Int32.Parse(strErrorLevel);

				KeyValuePair<string, string> fdtDataTypesXmlns = new KeyValuePair<string, string>(_NS_FDT_PREFIX, _NS_FDT_DATATYPES_SCHEMA);

				Shared.CommonTools.StartBuffer(writer, "FDT", "x-schema:UserMessageSchema.xml", fdtDataTypesXmlns);

				writer.WriteStartElement("FDTUserMessage");

				// Only the Warning level gives messageExclamation. Every other value, including
				// numbers that ErrorLevel does not define, gives messageStop.
				if (nErrorLevel == (int)ErrorLevel.Warning)
					writer.WriteAttributeString("messageType", "messageExclamation");
				else
					writer.WriteAttributeString("messageType", "messageStop");

				// The buttons, the default button and the title are fixed, so a warning is also
				// titled "Error".
				writer.WriteAttributeString("messageButtons", "buttonsOk");
				writer.WriteAttributeString("messageDefault", "buttonsOk");
				writer.WriteAttributeString("title", "Error");

				writer.WriteStartElement("TextLine");
				// With a null namespace the writer resolves the prefix from the declarations in
				// scope, so the fdt prefix must already be declared on an enclosing element.
				writer.WriteAttributeString(_NS_FDT_PREFIX, "string", null, strErrorMessage);
				writer.WriteEndElement();

				Shared.CommonTools.CloseBuffer(writer);

				return outputData.ToString();
			}
			else
				throw new XmlException("Buffer is not consistent with the schema './data/Schemas/CommonFmk/Interface_CF_TL/ErrorOccuredArgs.xsd'");
		}

		// The maker's errors come in the kernel's own ErrorOccuredArgs form.
		private string _ToFdtZallanexError(IList<string> inputData)
		{
			// Output is identical to ToFdtStdError for the same buffer.
			return ToFdtStdError(inputData);
		}

		// FDTDocumentInfo schema
		//

		public string AppendFdtDtmParameters(XmlWriter outputWriter,
											string deviceInfo, 
											string supportedLanguages, 
											string supportedProtocols,
											string helpInfo,
											string systemTag,
											string edsFilePath)
		{
			// Writes one DtmDeviceType element into a writer that the caller owns and keeps open,
			// and returns the device name read from the GetDeviceInfoRet Version element.
			return WriteDtmDeviceParameters(outputWriter, deviceInfo, supportedLanguages, supportedProtocols, helpInfo, edsFilePath);
		}

		/// <summary>
		/// Expects exactly eight inputs in this order: version information, device info, help info,
		/// supported data versions, supported languages, supported protocols, FDT version and EDS
		/// path. Seven or nine inputs both throw ArgumentException. The output nests FDTVersion,
		/// VersionInformation, DtmSchemaPaths and a DtmDeviceTypes element holding a single
		/// DtmDeviceType inside DtmInfo.
		/// </summary>
		private string ToFdtDtmInfo(IList<string> inputData)
		{
			if (inputData.Count != 8)
				throw new ArgumentException(
					"Not enougth parameter to convert to the DtmInformation schema.");

			KeyValuePair<string, string> fdtDataTypesXmlns =
				new KeyValuePair<string, string>(FdtDtmDataConvertor._NS_FDT_PREFIX, FdtDtmDataConvertor._NS_FDT_DATATYPES_SCHEMA);

			string strVersionInformation = inputData[0];
			string strDtmDeviceInfoGetDeviceInfoRetBuffer = inputData[1];
			string strDtmDeviceInfoGetHelpInfoRetBuffer = inputData[2];
			string strDtmDeviceInfoGetSupDataVerRetBuffer = inputData[3];
			string strDtmDeviceInfoGetSupLangRetBuffer = inputData[4];
			string strDtmDeviceInfoGetSupProtRetBuffer = inputData[5];
			string fdtVersion = inputData[6];
			string edsFilePath = inputData[7];

			StringBuilder resultBuffer = new StringBuilder("");
			XmlWriter xmlWriter = Shared.CommonTools.CreateXmlWriter(true, resultBuffer);
			Shared.CommonTools.StartBuffer(xmlWriter, "FDT", "x-schema:DTMInformationSchema.xml", fdtDataTypesXmlns);

			xmlWriter.WriteStartElement("DtmInfo");

			// Write the schema version
			//
			_WriteFdtVersion(xmlWriter, fdtVersion);
            
            // Write the version Information
			_WriteVersionInformation(xmlWriter, strVersionInformation);

            // Get available Fdt schema
            _WriteSchemaPath(xmlWriter);

			xmlWriter.WriteStartElement("DtmDeviceTypes");

			WriteDtmDeviceType(xmlWriter,
								strDtmDeviceInfoGetDeviceInfoRetBuffer,
								strDtmDeviceInfoGetHelpInfoRetBuffer,
								strDtmDeviceInfoGetSupDataVerRetBuffer,
								strDtmDeviceInfoGetSupLangRetBuffer,
								strDtmDeviceInfoGetSupProtRetBuffer,
                                edsFilePath);

			// Closes DtmDeviceTypes. DtmInfo is still open when CloseBuffer is called.
			xmlWriter.WriteEndElement();

			Shared.CommonTools.CloseBuffer(xmlWriter);

			// Flush pushes buffered output into resultBuffer before ToString. The writer is not
			// closed here.
			xmlWriter.Flush();
			string result = resultBuffer.ToString();

			return result;
		}

		/// <summary>
		/// Copies every ParameterTable and TopologyTable element found under each DataToPrint
		/// element into the writer unchanged. All other children are skipped. An empty or null
		/// buffer writes nothing.
		/// </summary>
		private void _WriteDtmSpecificData(XmlWriter xmlWriter, string dtmDataToPrint)
		{
			if (!string.IsNullOrEmpty(dtmDataToPrint))
			{
				using (XmlReader inputBufferReader =
					Shared.CommonTools.CreateXmlReader(filesManager, dtmDataToPrint,
					                               false, false, true,
                                                   Path.Combine(filesManager.DataFolderAbsolutePath, "./data/Schemas/DtmFmk/Interface_DD_TL/DDTechnoInt/Services/Internal/App/GetDataToPrintRet.xsd")))
				{
					while (inputBufferReader.ReadToFollowing("DataToPrint"))
					{
						// A subtree reader starts before its root, so the first Read lands on
						// DataToPrint itself and the loop then walks its content.
						XmlReader dataToPrintBufferReader = inputBufferReader.ReadSubtree();
						dataToPrintBufferReader.Read();

						while (dataToPrintBufferReader.Read())
						{
							if (dataToPrintBufferReader.Name == "ParameterTable")
								xmlWriter.WriteNode(dataToPrintBufferReader, false);
							else if (dataToPrintBufferReader.Name == "TopologyTable")
								xmlWriter.WriteNode(dataToPrintBufferReader, false);
							else
								dataToPrintBufferReader.Skip();
						}
					}
				}
			}
		}

		/// <summary>
		/// A tree of tables. Name holds a table label, DocumentVariables holds one dictionary per
		/// Parameter mapping column ids to values, and ChildDocumentVariablesTable holds the nested
		/// tables. _ReadParameterTable fills the tree and _WriteParameterTable emits it.
		/// </summary>
		internal class FdtDocumentVariables
		{
			public string Name { get; set; }
			public List<Dictionary<string, string>> DocumentVariables { get; private set; }
			public List<FdtDocumentVariables> ChildDocumentVariablesTable { get; private set; }

			public FdtDocumentVariables()
			{
				Name = string.Empty;
				DocumentVariables = new List<Dictionary<string, string>>();
				ChildDocumentVariablesTable = new List<FdtDocumentVariables>();
			}

			public FdtDocumentVariables(string name)
				: this()
			{
				Name = name;
			}
		}

		/// <summary>
		/// Expects the reader on a start element. On Parameter it consumes the run of consecutive
		/// Parameter siblings. On NestedTable it adds a child table and recurses into it. Any other
		/// element is skipped. Every branch moves the reader forward, so the caller's EOF loop
		/// always progresses. Example: a Parameter whose Attribute children are colId="a" value="1"
		/// and colId="a" value="2" gives the dictionary {a: "1"}.
		/// </summary>
		private static void _ReadParameterTable(XmlReader treeReader, FdtDocumentVariables documentVariables)
		{
			if (treeReader.Name == "Parameter")
			{
				while (treeReader.IsStartElement() && (treeReader.Name == "Parameter"))
				{
					Dictionary<string, string> documentVariableAttributes = new Dictionary<string, string>();

					// Moves from the Parameter start tag onto its first child, where the Attribute
					// elements are expected.
					treeReader.Read();
					
					// After MoveToAttribute the reader sits on an attribute node, and Read from
					// there moves past the owning element. Each Attribute must therefore be an
					// empty element for the next one to be reached.
					while (treeReader.IsStartElement() && treeReader.Name == "Attribute")
					{
						string id = string.Empty;
						string value = string.Empty;

						if (treeReader.MoveToAttribute("colId"))
							id = treeReader.Value;

						if (treeReader.MoveToAttribute("value"))
							value = treeReader.Value;

						// An Attribute without colId is dropped. A missing value attribute leaves
						// the value as an empty string.
						if (!string.IsNullOrEmpty(id))
						{
							// Make sure that this is the first time we have this id.
							if (!documentVariableAttributes.ContainsKey(id))
								documentVariableAttributes.Add(id, value);
						}

						treeReader.Read();
					}

					// A Parameter with no usable Attribute adds no entry to the table.
					if (documentVariableAttributes.Count > 0)
						documentVariables.DocumentVariables.Add(documentVariableAttributes);

					//skip the NestedTable elements
					treeReader.Skip();
				}
			}
			else
			{
				// The label attribute, if present, names the child table. A nested table without a
				// label keeps an empty name and is later written without a name attribute.
				if (treeReader.Name == "NestedTable")
				{
					FdtDocumentVariables childDocumentVariableTable = new FdtDocumentVariables();
					documentVariables.ChildDocumentVariablesTable.Add(childDocumentVariableTable);

					bool isMoreAttributes = treeReader.MoveToFirstAttribute();
					while (isMoreAttributes)
					{
						if (treeReader.Name == "label")
							childDocumentVariableTable.Name = treeReader.Value;

						isMoreAttributes = treeReader.MoveToNextAttribute();
					}


					// ReadSubtree needs the reader on the element node, not on one of its
					// attributes, so it is moved back first.
					treeReader.MoveToElement();

					// The two Reads below step onto NestedTable and then onto its first child, so
					// the loop starts inside the table.
					XmlReader subtreeReader = treeReader.ReadSubtree();
					//go to the node root
					subtreeReader.Read();
					subtreeReader.Read();

					while (!subtreeReader.EOF)
					{
						// Start elements are handed to the recursive reader, which advances past
						// them. End tags are consumed here so the loop reaches EOF of the subtree.
						if (subtreeReader.IsStartElement())
							_ReadParameterTable(subtreeReader, childDocumentVariableTable);
						else
							subtreeReader.ReadEndElement();
					}

					//skip the Parameter elements
					treeReader.Skip();
				}
				else
					treeReader.Skip();
			}
		}

		/// <summary>
		/// For each variable whose row holds the column mapped to "name", writes a
		/// DocumentVariable; then writes each child table as a nested DocumentVariables element.
		/// Mapping keys are FDT names and values are column ids, compared case-sensitively, so
		/// Unit, LowerRange and UpperRange need capitals. Example: mapping {name: "c1", Unit: "c3"}
		/// with row {c1: "Speed", c3: "rpm"} gives fdt:name="Speed", empty descriptor, display and
		/// statusFlag, a Unit entry named "rpm", and empty range strings.
		/// </summary>
		private static void _WriteParameterTable(XmlWriter xmlWriter, Dictionary<string, string> documentVariablesMapping, FdtDocumentVariables documentVariables)
		{
			foreach (Dictionary<string, string> documentVariable in documentVariables.DocumentVariables)
			{
				// Rows without the mapped name column are dropped entirely. If the mapping has no
				// "name" key, no rows are written at any depth.
				if (documentVariablesMapping.ContainsKey("name") && documentVariable.ContainsKey(documentVariablesMapping["name"]))
				{
					string commParameterTag = string.Empty;
					string commParameterDescriptor = string.Empty;
					string commParameterDisplay = string.Empty;
					string commParameterStatus = string.Empty;
					string commParameterUnit = string.Empty;
					string commParameterUpperRange = string.Empty;
					string commParameterLowerRange = string.Empty;

					commParameterTag = documentVariable[documentVariablesMapping["name"]];

					if (documentVariablesMapping.ContainsKey("descriptor") && documentVariable.ContainsKey(documentVariablesMapping["descriptor"]))
						commParameterDescriptor = documentVariable[documentVariablesMapping["descriptor"]];
					if (documentVariablesMapping.ContainsKey("display") && documentVariable.ContainsKey(documentVariablesMapping["display"]))
						commParameterDisplay = documentVariable[documentVariablesMapping["display"]];
					if (documentVariablesMapping.ContainsKey("Unit") && documentVariable.ContainsKey(documentVariablesMapping["Unit"]))
						commParameterUnit = documentVariable[documentVariablesMapping["Unit"]];
					if (documentVariablesMapping.ContainsKey("LowerRange") && documentVariable.ContainsKey(documentVariablesMapping["LowerRange"]))
						commParameterLowerRange = documentVariable[documentVariablesMapping["LowerRange"]];
					if (documentVariablesMapping.ContainsKey("UpperRange") && documentVariable.ContainsKey(documentVariablesMapping["UpperRange"]))
						commParameterUpperRange = documentVariable[documentVariablesMapping["UpperRange"]];

					if (documentVariablesMapping.ContainsKey("statusFlag") && documentVariable.ContainsKey(documentVariablesMapping["statusFlag"]))
						commParameterStatus = documentVariable[documentVariablesMapping["statusFlag"]];

					// Every field is written, as an empty string when its column is absent.
					xmlWriter.WriteStartElement("DocumentVariable");
					//name
					xmlWriter.WriteAttributeString(_NS_FDT_PREFIX, "name", null, commParameterTag);
					//desc
					xmlWriter.WriteAttributeString(_NS_FDT_PREFIX, "descriptor", null, commParameterDescriptor);
					//display
					xmlWriter.WriteAttributeString(_NS_FDT_PREFIX, "display", null, commParameterDisplay);
					//statusFlag
					xmlWriter.WriteAttributeString(_NS_FDT_PREFIX, "statusFlag", null, commParameterStatus);

					// The unit is wrapped as a single enumerator entry with index 1 and an empty
					// descriptor.
					xmlWriter.WriteStartElement(_NS_FDT_PREFIX, "Unit", null);
						xmlWriter.WriteStartElement(_NS_FDT_PREFIX, "EnumeratorVariable", null);
							xmlWriter.WriteStartElement(_NS_FDT_PREFIX, "Variable", null);
								xmlWriter.WriteStartElement(_NS_FDT_PREFIX, "EnumeratorEntry", null);
									xmlWriter.WriteAttributeString("index", "1");
									xmlWriter.WriteAttributeString("name", commParameterUnit);
									xmlWriter.WriteAttributeString("descriptor", string.Empty);
								xmlWriter.WriteEndElement();
							xmlWriter.WriteEndElement();
						xmlWriter.WriteEndElement();
					xmlWriter.WriteEndElement();

					// Range values are copied as strings with no numeric check.
					xmlWriter.WriteStartElement(_NS_FDT_PREFIX, "Ranges", null);
						xmlWriter.WriteStartElement(_NS_FDT_PREFIX, "Range", null);

							xmlWriter.WriteStartElement(_NS_FDT_PREFIX, "LowerRange", null);
								xmlWriter.WriteStartElement(_NS_FDT_PREFIX, "StringData", null);
									xmlWriter.WriteAttributeString("string", commParameterLowerRange);
								xmlWriter.WriteEndElement();
							xmlWriter.WriteEndElement();

							xmlWriter.WriteStartElement(_NS_FDT_PREFIX, "UpperRange", null);
								xmlWriter.WriteStartElement(_NS_FDT_PREFIX, "StringData", null);
									xmlWriter.WriteAttributeString("string", commParameterUpperRange);
								xmlWriter.WriteEndElement();
							xmlWriter.WriteEndElement();
						xmlWriter.WriteEndElement();
					xmlWriter.WriteEndElement();
					// Closes DocumentVariable. The two end calls above close Range and Ranges.
					xmlWriter.WriteEndElement();
				}
			}

			// Child tables follow all of this table's own variables, whatever their order in the
			// input was.
			foreach (FdtDocumentVariables childDocumentVariable in documentVariables.ChildDocumentVariablesTable)
			{
				xmlWriter.WriteStartElement("DocumentVariables");

				if (!string.IsNullOrEmpty(childDocumentVariable.Name))
					xmlWriter.WriteAttributeString(_NS_FDT_PREFIX, "name", null, childDocumentVariable.Name);

				_WriteParameterTable(xmlWriter, documentVariablesMapping, childDocumentVariable);

				xmlWriter.WriteEndElement();
			}
		}

		/// <summary>
		/// Reads every DataToPrint element of the buffer. A ParameterTable gives a label,
		/// FdtMapping pairs (fdtId to id) and parameter rows, and a TopologyTable gives the drive
		/// image path. All DataToPrint elements add to the same table and mapping, and a later
		/// label or image path replaces an earlier one. The graphic reference is written first, and
		/// the variables are written only when at least one mapping exists.
		/// </summary>
		private void WriteDocumentVariables(XmlWriter xmlWriter, string dtmDataToPrint)
		{
			if (!string.IsNullOrEmpty(dtmDataToPrint))
			{
				FdtDocumentVariables documentVariablesTable = new FdtDocumentVariables();
				Dictionary<string, string> documentVariablesMapping = new Dictionary<string, string>();
                // Stays null unless some TopologyTable carries driveImagePath, in which case no
                // GraphicReference is written.
                string strDriveBitmapPath = null;

				using (XmlReader inputBufferReader =
					Shared.CommonTools.CreateXmlReader(filesManager, dtmDataToPrint, false, false, true,
                                                Path.Combine(filesManager.DataFolderAbsolutePath, "./data/Schemas/DtmFmk/Interface_DD_TL/DDTechnoInt/Services/Internal/App/GetDataToPrintRet.xsd")))
				{
					while (inputBufferReader.ReadToFollowing("DataToPrint"))
					{

						XmlReader dataToPrintBufferReader = inputBufferReader.ReadSubtree();
						dataToPrintBufferReader.Read();

						while (dataToPrintBufferReader.Read())
						{
							//parameter table
							if (dataToPrintBufferReader.Name == "ParameterTable")
							{
								bool isMoreAttributes = dataToPrintBufferReader.MoveToFirstAttribute();
								while (isMoreAttributes)
								{
									if (dataToPrintBufferReader.Name == "label")
										documentVariablesTable.Name = dataToPrintBufferReader.Value;

									isMoreAttributes = dataToPrintBufferReader.MoveToNextAttribute();
								}

								// The reader goes back from the attribute scan to the element,
								// because ReadSubtree needs an element node.
								dataToPrintBufferReader.MoveToElement();


								// The subtree reader starts before ParameterTable. The two Reads
								// step onto it and then onto its first child.
								XmlReader parameterTableReader = dataToPrintBufferReader.ReadSubtree();
								//go to the node root
								parameterTableReader.Read();
								parameterTableReader.Read();

								// An FdtDocumentVariables element is consumed here to build the
								// mapping. Every other node goes to _ReadParameterTable, which
								// advances the reader.
								while (!parameterTableReader.EOF)
								{
									//write the Fdt document variables
									if (parameterTableReader.Name == "FdtDocumentVariables")
									{
										// Steps onto the first FdtMapping child. Each mapping must
										// be an empty element, because Read from its last
										// attribute moves past it.
										parameterTableReader.Read();

										while (parameterTableReader.Name == "FdtMapping")
										{
											string cpId = null;
											string fdtId = null;
											bool isMoreAttributes1 = parameterTableReader.MoveToFirstAttribute();
											while (isMoreAttributes1)
											{
												if (parameterTableReader.Name == "fdtId")
													fdtId = parameterTableReader.Value;
												else if (parameterTableReader.Name == "id")
													cpId = parameterTableReader.Value;

												isMoreAttributes1 = parameterTableReader.MoveToNextAttribute();
											}

											// A mapping counts only with both attributes. For a
											// repeated fdtId the first id is kept.
											if (cpId != null && fdtId != null && !documentVariablesMapping.ContainsKey(fdtId))
												documentVariablesMapping.Add(fdtId, cpId);

											parameterTableReader.Read();
										}

										// Moves past the FdtDocumentVariables end tag.
										parameterTableReader.Read();
									}
									else
										_ReadParameterTable(parameterTableReader, documentVariablesTable);
								}
							}

								//topology table
							else if (dataToPrintBufferReader.Name == "TopologyTable")
							{
								// Only driveImagePath is taken from a TopologyTable. Its children
								// are skipped.
								bool isMoreAttributes = dataToPrintBufferReader.MoveToFirstAttribute();
								while (isMoreAttributes)
								{
									if (dataToPrintBufferReader.Name == "driveImagePath")
										strDriveBitmapPath = dataToPrintBufferReader.Value;

									isMoreAttributes = dataToPrintBufferReader.MoveToNextAttribute();
								}

								dataToPrintBufferReader.MoveToElement();

								//skip the DriveObject elements
								dataToPrintBufferReader.Skip();
							}
							else
								dataToPrintBufferReader.Skip();
						}
					}

					// The graphic reference is written even when no mapping was found.
					_WriteGraphicReference(xmlWriter, strDriveBitmapPath);

					//write document variables
					if (documentVariablesMapping.Count > 0)
						_WriteParameterTable(xmlWriter, documentVariablesMapping, documentVariablesTable);
				}
			}
		}

		/// <summary>
		/// Writes nothing when the path is null or empty. The title and descriptor are fixed texts,
		/// and the descriptor attribute goes into the FDT datatypes namespace.
		/// </summary>
		private void _WriteGraphicReference(XmlWriter xmlWriter, string strDriveBitmapPath)
		{
			if (!string.IsNullOrEmpty(strDriveBitmapPath))
			{
				xmlWriter.WriteStartElement("GraphicReference");
				xmlWriter.WriteAttributeString("title", "DTM Picture");
				xmlWriter.WriteAttributeString("descriptor", _NS_FDT_DATATYPES_SCHEMA, "DTM Picture Descriptor");
				xmlWriter.WriteAttributeString("path", strDriveBitmapPath);
				xmlWriter.WriteEndElement();
			}
		}

		/// <summary>
		/// Copies the first xsl:stylesheet element found under any DataToPrint into a
		/// DTMStyleForCompleteDocument wrapper. Matching uses the qualified name, so the prefix
		/// must be xsl. If no stylesheet is found, nothing is written.
		/// </summary>
		private void _WriteDtmStyleForCompleteDocument(XmlWriter xmlWriter, string dtmDataToPrint)
		{
			if (!string.IsNullOrEmpty(dtmDataToPrint))
			{
				XmlReader inputBufferReader =
					Shared.CommonTools.CreateXmlReader(filesManager, dtmDataToPrint,
					                               false, false, true,
                                                   Path.Combine(filesManager.DataFolderAbsolutePath, "./data/Schemas/DtmFmk/Interface_DD_TL/DDTechnoInt/Services/Internal/App/GetDataToPrintRet.xsd"));

				while (inputBufferReader.ReadToFollowing("DataToPrint"))
				{
					XmlReader dataToPrintBufferReader = inputBufferReader.ReadSubtree();
					dataToPrintBufferReader.Read();

					bool isFoundStylesheet = false;

					while (dataToPrintBufferReader.Read())
					{
						if (dataToPrintBufferReader.Name == "xsl:stylesheet")
						{
							xmlWriter.WriteStartElement("DTMStyleForCompleteDocument");
							xmlWriter.WriteNode(dataToPrintBufferReader, false);
							xmlWriter.WriteEndElement();

							isFoundStylesheet = true;
							// Two breaks stop the inner and outer loops, so at most one stylesheet
							// is copied.
							break;
						}
					}

					if (isFoundStylesheet)
						break;
				}
			}
		}

		/// <summary>
		/// Expects exactly three inputs: title, version information and data to print. The output
		/// holds the title attribute, VersionInformation, DocumentVariables named after the version
		/// name, the stylesheet wrapper and DTMSpecificXMLData, in that order. The data-to-print
		/// buffer is parsed three times, each time by a new reader.
		/// </summary>
		private string ToFdtDtmDocumentation(IList<string> inputData)
		{
			if (inputData.Count != 3)
				throw new ArgumentException("Not enougth parameter to convert to the DtmDocumentation schema.");

			KeyValuePair<string, string> fdtXmlns =
				new KeyValuePair<string, string>(FdtDtmDataConvertor._NS_FDT_PREFIX, FdtDtmDataConvertor._NS_FDT_DATATYPES_SCHEMA);

			KeyValuePair<string, string> dtmDocuXmlns =
				new KeyValuePair<string, string>("dtmInfo", "x-schema:DTMInformationSchema.xml");

			string strTitle = inputData[0];
			string strVersionInformation = inputData[1];
			string dtmDataToPrint = inputData[2];

			StringBuilder resultBuffer = new StringBuilder();
			XmlWriter xmlWriter = Shared.CommonTools.CreateXmlWriter(true, resultBuffer);
			Shared.CommonTools.StartBuffer(xmlWriter, "FDT", "x-schema:DTMDocumentationSchema.xml", fdtXmlns, dtmDocuXmlns);

			// The title attribute must be written before any child element, because an XmlWriter
			// accepts attributes only directly after a start tag.
			Shared.CommonTools.WriteMandatoryAttribute(strTitle, "title", xmlWriter);

			// The name read from VersionInformation becomes the name of the DocumentVariables
			// element below.
			string documentInstanceName = _WriteVersionInformation(xmlWriter, strVersionInformation);

			xmlWriter.WriteStartElement("DocumentVariables");
			xmlWriter.WriteAttributeString("name", _NS_FDT_DATATYPES_SCHEMA, documentInstanceName);
			WriteDocumentVariables(xmlWriter, dtmDataToPrint);
			xmlWriter.WriteEndElement();

            _WriteDtmStyleForCompleteDocument(xmlWriter, dtmDataToPrint);

			xmlWriter.WriteStartElement("DTMSpecificXMLData");
			_WriteDtmSpecificData(xmlWriter, dtmDataToPrint);
			xmlWriter.WriteEndElement();

			Shared.CommonTools.CloseBuffer(xmlWriter);
			return resultBuffer.ToString();
		}
		#endregion

		#region Sub FDT functions

        private static void _WriteFdtVersion(XmlWriter outputWriter, string fdtVersion)
        {
            string[] versionPart = fdtVersion.Split('.');

            if (versionPart.Length !=  4)
                throw new XmlException("The fdtVersion must be in the \"1.2.3.4\" format.");

            outputWriter.WriteStartElement("FDTVersion");

            outputWriter.WriteAttributeString("major",versionPart[0]);
            outputWriter.WriteAttributeString("minor",versionPart[1]);
            outputWriter.WriteAttributeString("release",versionPart[2]);
            outputWriter.WriteAttributeString("build",versionPart[3]);

            outputWriter.WriteEndElement();
        }

        /// <summary>
        /// Each subfolder of the Comm schema folder becomes a DtmSchemaPath whose busCategory is
        /// the folder name and whose path is the full folder path plus a trailing backslash.
        /// Nothing is written when the folder is missing or has no subfolders. GetDirectories does
        /// not guarantee any order.
        /// </summary>
        private void _WriteSchemaPath(XmlWriter outputWriter)
        {
            string availableDtmSchemasRootPath = Path.Combine(filesManager.DataFolderAbsolutePath, "./Schemas/Interface_FDT_DTM/FdtDtmSpecification_xdr/Comm/");

            if (Directory.Exists(availableDtmSchemasRootPath))
            {
                string[] availableDtmSchemasPath = Directory.GetDirectories(availableDtmSchemasRootPath);
                if (availableDtmSchemasPath != null && availableDtmSchemasPath.Length > 0)
                {
                    outputWriter.WriteStartElement("DtmSchemaPaths");

                    foreach (string schemaPath in availableDtmSchemasPath)
                    {
                        outputWriter.WriteStartElement("DtmSchemaPath");

                        DirectoryInfo dirInfo = new DirectoryInfo(schemaPath);

                        outputWriter.WriteAttributeString("busCategory", _NS_FDT_DATATYPES_SCHEMA, dirInfo.Name);
                        outputWriter.WriteAttributeString("path", _NS_FDT_DATATYPES_SCHEMA, dirInfo.FullName + "\\");

                        outputWriter.WriteEndElement();
                    }

                    outputWriter.WriteEndElement();
                }
            }
        }

		/// <summary>
		/// Reads the first VersionInformation element anywhere in the buffer and copies name plus
		/// whichever optional attributes exist. It throws if the element is missing. The name is
		/// captured before copying so callers can reuse it.
		/// </summary>
		private static string _WriteVersionInformation(XmlWriter outputWriter, string ps3SoftwareInfo)
		{
			string nameValue = string.Empty;

			using (XmlReader inputReader = Shared.CommonTools.CreateXmlReader(ps3SoftwareInfo, true, true, true))
			{
				if (inputReader.ReadToFollowing("VersionInformation"))
				{
					outputWriter.WriteStartElement(_NS_FDT_PREFIX, "VersionInformation",_NS_FDT_DATATYPES_SCHEMA);

					nameValue = inputReader.GetAttribute("name");
					Shared.CommonTools.CopyAnAttribute(inputReader, outputWriter, "name", "name");
					Shared.CommonTools.CopyAnAttributeIfExists(inputReader, outputWriter, "vendor", "vendor");
					Shared.CommonTools.CopyAnAttributeIfExists(inputReader, outputWriter, "version", "version");
					Shared.CommonTools.CopyAnAttributeIfExists(inputReader, outputWriter, "date", "date");
					Shared.CommonTools.CopyAnAttributeIfExists(inputReader, outputWriter, "descriptor", "descriptor");

					outputWriter.WriteEndElement();
				}
				else
					throw new XmlException("Cannot find the 'VersionInformation' element.");
			}

			return nameValue;
		}

		/// <summary>
		/// Parses five reply buffers into one DtmDeviceType and writes it. Each Populate call sets
		/// its own fields, so their order has no effect on the output; the write order is fixed by
		/// _GenerateDtmDeviceType.
		/// </summary>
		private void WriteDtmDeviceType(XmlWriter outputWriter, 
										string deviceInfo, 
										string helpInfo, 
										string supportedDataVersion,
										string supportedLanguages, 
										string supportedProtocols,
										string edsFilePath)
		{
			DtmDeviceType deviceType = new DtmDeviceType();
			PopulateDtmDeviceTypeWithDeviceInfo(deviceType, deviceInfo);
			PopulateDtmDeviceTypeWithHelpInfo(deviceType, helpInfo);
			PopulateDtmDeviceTypeWithDataVersion(deviceType, supportedDataVersion);
			PopulateDtmDeviceTypeWithLanguages(deviceType, supportedLanguages);
			PopulateDtmDeviceTypeWithProtocols(deviceType, supportedProtocols);

			_GenerateDtmDeviceType(deviceType, outputWriter);
		}

		/// <summary>
		/// Without a data-version buffer, currentDataSet stays null, so
		/// _WriteDtmDeviceTypeDataSetFormat writes no DataSetFormats element.
		/// </summary>
		private string WriteDtmDeviceParameters(XmlWriter outputWriter, 
											string deviceInfo,
											string supportedLanguages, 
											string supportedProtocols,
											string helpInfo,
											string edsFilePath)
		{
			DtmDeviceType deviceType = new DtmDeviceType();
			PopulateDtmDeviceTypeWithDeviceInfo(deviceType, deviceInfo);
			PopulateDtmDeviceTypeWithHelpInfo(deviceType, helpInfo);
			PopulateDtmDeviceTypeWithLanguages(deviceType, supportedLanguages);
			PopulateDtmDeviceTypeWithProtocols(deviceType, supportedProtocols);

			_GenerateDtmDeviceType(deviceType, outputWriter);
			return deviceType.versionInformation.name;
		}

		/// <summary>
		/// Writes a DtmDevice tagged with the device name, with read and write access set to "1",
		/// and one BusInformation per supported protocol. Each BusInformation holds a fixed
		/// ModbusSerial entry with slave address 0.
		/// </summary>
		private void WriteDtmDeviceNode(XmlWriter outputWriter, DtmDeviceType currentDeviceType)
		{
			outputWriter.WriteStartElement("DtmDevice");
			outputWriter.WriteAttributeString("tag", _NS_FDT_DATATYPES_SCHEMA, currentDeviceType.versionInformation.name);
			outputWriter.WriteAttributeString("readAccess", _NS_FDT_DATATYPES_SCHEMA, "1");
			outputWriter.WriteAttributeString("writeAccess", _NS_FDT_DATATYPES_SCHEMA, "1");

			foreach (string busType in currentDeviceType.supportedProtocols)
			{
				outputWriter.WriteStartElement("BusInformation");
				outputWriter.WriteAttributeString("busCategory", _NS_FDT_DATATYPES_SCHEMA, busType);
				outputWriter.WriteStartElement("UserDefinedBus");
				// Declares the mb prefix on UserDefinedBus, so the next element, written in that
				// namespace, takes the mb prefix.
				outputWriter.WriteAttributeString("xmlns", "mb", null, "x-schema:FDTModbusAddressSchema.xml");
				outputWriter.WriteStartElement("ModbusSerial", "x-schema:FDTModbusAddressSchema.xml");
				outputWriter.WriteAttributeString("slaveAddress", "0");
				outputWriter.WriteEndElement();
				outputWriter.WriteEndElement();
				outputWriter.WriteEndElement();
			}

			outputWriter.WriteEndElement();
		}

		/// <summary>
		/// The reader only moves forward, so GetDeviceInfoRet, Version, Bitmaps and Icons must
		/// appear in this order. Classification is optional and is searched for after Icons.
		/// </summary>
		private void PopulateDtmDeviceTypeWithDeviceInfo(DtmDeviceType deviceType, string deviceInfo)
		{
            XmlReader inputReader = Shared.CommonTools.CreateXmlReader(filesManager, deviceInfo, true, true, true,
                Path.Combine(filesManager.DataFolderAbsolutePath, "./data/Schemas/DtmFmk/Interface_DD_TL/DDTechnoInt/Services/Internal/App/GetDeviceInfoRet.xsd")); 

			Shared.CommonTools.ReadToMandatoryElement(inputReader, "GetDeviceInfoRet");
			Shared.CommonTools.ReadToMandatoryElement(inputReader, "Version");

			deviceType.versionInformation = new DtmDeviceType.VersionInformation();

			// Copy Version informatons attributes and values
			_ReadDtmInfoVersion(inputReader.ReadSubtree(), deviceType.versionInformation);

			// Copy Bitmaps informations attributes and values.
			Shared.CommonTools.ReadToMandatoryElement(inputReader, "Bitmaps");
			deviceType.bitmaps = new List<DtmDeviceType.AppIcon>();
			_ReadDtmInfoAppIcon(inputReader.ReadSubtree(), deviceType.bitmaps, "Bitmap");

			// Copy Icons informations attributes and values.
			Shared.CommonTools.ReadToMandatoryElement(inputReader, "Icons");
			deviceType.icons = new List<DtmDeviceType.AppIcon>();
			_ReadDtmInfoAppIcon(inputReader.ReadSubtree(), deviceType.icons, "Icon");

			// Defaults are set before the optional Classification, so _GenerateDtmDeviceType can
			// check classifications.Count when the element is absent.
			deviceType.domainId = string.Empty;
			deviceType.classifications = new List<string>();

			if (inputReader.ReadToFollowing("Classification"))
				_ReadClassification(inputReader.ReadSubtree(), ref deviceType.domainId, deviceType.classifications);
		}

        /// <summary>
        /// Advances the subtree reader from its initial state to the first element, which is
        /// Version, and takes six attributes from it. A missing attribute is stored as null.
        /// </summary>
        private static void _ReadDtmInfoVersion(XmlReader inputReader, DtmDeviceType.VersionInformation versionInfo)
        {
            while (inputReader.NodeType != XmlNodeType.Element )
            {
                inputReader.Read();
            }

            versionInfo.name = inputReader.GetAttribute("name");
            versionInfo.vendor = inputReader.GetAttribute("vendor");
            versionInfo.descriptor = inputReader.GetAttribute("descriptor");
            versionInfo.date = inputReader.GetAttribute("date");
            versionInfo.version = inputReader.GetAttribute("version");
            versionInfo.dtmDevTypeID = inputReader.GetAttribute("dtmDevTypeID");
        }

		/// <summary>
		/// A fresh subtree reader has node type None, so one Read puts it on the container. Every
		/// element with the given name inside is then collected. Example: Bitmaps with two Bitmap
		/// children gives two AppIcon entries, each with a path and state that may be null.
		/// </summary>
		private static void _ReadDtmInfoAppIcon(XmlReader reader, List<DtmDeviceType.AppIcon> appIcons, string iconEltName)
		{
			if (reader.NodeType == XmlNodeType.None)
				reader.Read();


			while (reader.ReadToFollowing(iconEltName))
			{
				DtmDeviceType.AppIcon currentIcon = new DtmDeviceType.AppIcon();

				currentIcon.path = reader.GetAttribute("path");
				currentIcon.state = reader.GetAttribute("state");
			
				appIcons.Add(currentIcon);
			}
		}

		/// <summary>
		/// Takes domainId from the Classification element and the text of consecutive
		/// ClassificationId elements. ReadElementString moves past each end tag onto the next node,
		/// so the loop stops at the first node of another name. Example: two ClassificationId
		/// elements holding "a" and "b" give ["a", "b"].
		/// </summary>
		private static void _ReadClassification(XmlReader reader, ref string domainId, List<string> classificationIds)
		{
			while (reader.NodeType != XmlNodeType.Element)
				reader.Read();

			domainId = reader.GetAttribute("domainId");

			reader.ReadToFollowing("ClassificationId");

			while (reader.Name == "ClassificationId")
			{
				classificationIds.Add(reader.ReadElementString());
			}
		}

		/// <summary>
		/// Each HelpDocument becomes a HelpFile with its label and languageId. The last Link or
		/// File inside it sets the path and isUrl; if neither is present, path stays null and isUrl
		/// stays false.
		/// </summary>
		private void PopulateDtmDeviceTypeWithHelpInfo(DtmDeviceType deviceType, string helpInfo)
		{
			deviceType.helpFiles = new List<DtmDeviceType.HelpFile>();

			XmlReader inputReader = Shared.CommonTools.CreateXmlReader(filesManager, helpInfo, true, true, true,
																Path.Combine(filesManager.DataFolderAbsolutePath, "./data/Schemas/DtmFmk/Interface_DD_TL/DDTechnoInt/Services/Internal/App/GetHelpInfoRet.xsd"));
			Shared.CommonTools.ReadToMandatoryElement(inputReader, "GetHelpInfoRet");

            while (inputReader.ReadToFollowing("HelpDocument"))
            {
                DtmDeviceType.HelpFile curHelpFile = new DtmDeviceType.HelpFile();

                deviceType.helpFiles.Add(curHelpFile);

                curHelpFile.label = inputReader.GetAttribute("label");
                curHelpFile.languageId = inputReader.GetAttribute("languageId");

                XmlReader helpDocumentReader = inputReader.ReadSubtree();

                while (helpDocumentReader.Read())
                {
                    if (helpDocumentReader.IsStartElement())
                    {
                        if (helpDocumentReader.Name == "Link")
                        {
                            curHelpFile.isUrl = true;
                            curHelpFile.path = helpDocumentReader.GetAttribute("url");
                        }
                        else if (helpDocumentReader.Name == "File")
                        {
                            curHelpFile.isUrl = false;
                            curHelpFile.path = helpDocumentReader.GetAttribute("path");
                        }
                    }
                }

                // Closing the subtree reader leaves the outer reader on the end of the
                // HelpDocument, so the next ReadToFollowing continues after it.
                helpDocumentReader.Close();
            }

            inputReader.Close();
		}

		/// <summary>
		/// Current is required and becomes currentDataSet. Every later Supported element is added
		/// to supportedDataset. The final loop drains the reader so the whole buffer is read, not
		/// only up to the last Supported element.
		/// </summary>
		private void PopulateDtmDeviceTypeWithDataVersion(DtmDeviceType deviceType, string supportedDataVersion)
		{
			deviceType.supportedDataset = new List<DtmDeviceType.SupportedDataSet>();
			deviceType.currentDataSet = new DtmDeviceType.SupportedDataSet();

			XmlReader inputReader = Shared.CommonTools.CreateXmlReader(filesManager, supportedDataVersion, true, true, true,
									Path.Combine(filesManager.DataFolderAbsolutePath, "./data/Schemas/DtmFmk/Interface_DD_TL/DDTechnoInt/Services/Internal/App/GetSupportedDataVersionRet.xsd"));
			Shared.CommonTools.ReadToMandatoryElement(inputReader, "GetSupportedDataVersionRet");
			Shared.CommonTools.ReadToMandatoryElement(inputReader, "Current");

			deviceType.currentDataSet.dataSetId = inputReader.GetAttribute("dataSetId");
			deviceType.currentDataSet.description = inputReader.GetAttribute("description");

			while (inputReader.ReadToFollowing("Supported"))
			{
				DtmDeviceType.SupportedDataSet sds =
					new DtmDeviceType.SupportedDataSet();

				sds.dataSetId = inputReader.GetAttribute("dataSetId");
				sds.description = inputReader.GetAttribute("description");
				sds.levelOfSupport = inputReader.GetAttribute("levelOfSupport");

				deviceType.supportedDataset.Add(sds);
			}

			while (inputReader.Read()) ;
		}

		/// <summary>
		/// Collects the id attribute of every LanguageId element. If none is found the list stays
		/// empty, and _WriteDtmDeviceTypeSupportedLanguages then throws.
		/// </summary>
		private void PopulateDtmDeviceTypeWithLanguages(DtmDeviceType deviceType, string supportedLanguages)
		{
			deviceType.supportedLanguages = new List<string>();

			XmlReader inputReader = Shared.CommonTools.CreateXmlReader(
                filesManager, supportedLanguages, true, true, true,
                Path.Combine(filesManager.DataFolderAbsolutePath, "./data/Schemas/DtmFmk/Interface_DD_TL/DDTechnoInt/Services/Internal/App/GetSupportedLanguagesRet.xsd"));

			Shared.CommonTools.ReadToMandatoryElement(inputReader, "GetSupportedLanguagesRet");

			while (inputReader.ReadToFollowing("LanguageId"))
			{
				string currentLanguageId = inputReader.GetAttribute("id");
				deviceType.supportedLanguages.Add(currentLanguageId);
			}
		}

		/// <summary>
		/// Collects the id of every SupportedProtocol in document order. The list drives the
		/// BusCategories output.
		/// </summary>
		private void PopulateDtmDeviceTypeWithProtocols(DtmDeviceType deviceType, string supportedProtocols)
		{
			deviceType.supportedProtocols = new List<string>();

			XmlReader inputReader = Shared.CommonTools.CreateXmlReader(filesManager, supportedProtocols, true, true, true,
																Path.Combine(filesManager.DataFolderAbsolutePath, "./data/Schemas/DtmFmk/Interface_DD_TL/DDTechnoInt/Services/Internal/App/GetSupportedProtocolsRet.xsd"));

			Shared.CommonTools.ReadToMandatoryElement(inputReader, "GetSupportedProtocolsRet");

			bool isMoreElement = inputReader.ReadToFollowing("SupportedProtocol");

			while (isMoreElement)
			{
				string protocolId = inputReader.GetAttribute("id");
				deviceType.supportedProtocols.Add(protocolId);

				isMoreElement = inputReader.ReadToFollowing("SupportedProtocol");
			}
		}
	
		/// <summary>
		/// Takes EDSFilePath from the first EDSProviderServiceConfig element. If that element is
		/// absent, EDSFilePath is left unchanged.
		/// </summary>
		private void PopulateDtmDeviceTypeWithEDSPath(DtmDeviceType deviceType, string edsFile)
		{
			XmlReader inputReader = Shared.CommonTools.CreateXmlReader(edsFile, true, true, true);

			if (inputReader.ReadToFollowing("EDSProviderServiceConfig"))
			{
				string edsFilePath = inputReader.GetAttribute("EDSFilePath");
				deviceType.EDSFilePath = edsFilePath;
			}
		}

		/// <summary>
		/// Writes fdt:DtmDeviceType with a fixed deviceTypeInformation text, the first
		/// classification id when it is non-empty, and dtmDevTypeID when set. It needs
		/// versionInformation, classifications, supportedLanguages and supportedProtocols to be
		/// non-null, which the Populate methods ensure.
		/// </summary>
		private static void _GenerateDtmDeviceType(DtmDeviceType deviceType, XmlWriter writer)
		{
			writer.WriteStartElement(_NS_FDT_PREFIX, "DtmDeviceType", _NS_FDT_DATATYPES_SCHEMA);

			// All attributes must be written here, before the first child element below.
			writer.WriteAttributeString("deviceTypeInformation", "#STIE\n Topology_Support\t= true");

			if (deviceType.classifications.Count > 0 && !string.IsNullOrEmpty(deviceType.classifications[0]))
			{
				writer.WriteAttributeString("classificationId", deviceType.classifications[0]);
			}

			if (!string.IsNullOrEmpty(deviceType.versionInformation.dtmDevTypeID))
			{
				writer.WriteAttributeString("dtmDevTypeID", deviceType.versionInformation.dtmDevTypeID);
			}

			// Important to respect this order, especially for DataSetFormast which designated the used dataset.
			_WriteDtmDeviceTypeVersion(deviceType, writer);
			_WriteDtmDeviceTypeSupportedLanguages(deviceType, writer);
			_WriteDtmDeviceTypeBusCategories(deviceType, writer);
			_WriteDtmDeviceTypeIcon(deviceType, writer);
			_WriteDtmDeviceTypeDocuments(deviceType, writer);
			_WriteDtmDeviceTypeDeviceBitmap(deviceType, writer);
			_WriteDtmDeviceTypeDeviceClassificationId(deviceType, writer);
			_WriteDtmDeviceTypeDataSetFormat(deviceType, writer);
			
			writer.WriteEndElement();
		}

		private static void _WriteDtmDeviceTypeVersion(DtmDeviceType deviceType, XmlWriter writer)
		{
			writer.WriteStartElement(_NS_FDT_PREFIX,"VersionInformation",_NS_FDT_DATATYPES_SCHEMA);
			Shared.CommonTools.WriteMandatoryAttribute(deviceType.versionInformation.name, "name", writer);
			Shared.CommonTools.WriteAttributeIfSourceNotNull(deviceType.versionInformation.vendor, "vendor", writer);
			Shared.CommonTools.WriteAttributeIfSourceNotNull(deviceType.versionInformation.version, "version", writer);
			Shared.CommonTools.WriteAttributeIfSourceNotNull(deviceType.versionInformation.date, "date", writer);
			Shared.CommonTools.WriteAttributeIfSourceNotNull(deviceType.versionInformation.descriptor, "descriptor", writer);
			writer.WriteEndElement();
		}

		private static void _WriteDtmDeviceTypeSupportedLanguages(DtmDeviceType deviceType, XmlWriter writer)
		{
			if (deviceType.supportedLanguages == null || deviceType.supportedLanguages.Count == 0)
			{
				throw new ArgumentNullException("The device type must at least contain one supported language.");
			}

			if (writer == null)
			{
				throw new ArgumentNullException("The 'writer' attribute cannot be null.");
			}

			// One LanguageId child is written per language, in list order.
			writer.WriteStartElement(_NS_FDT_PREFIX, "SupportedLanguages", _NS_FDT_DATATYPES_SCHEMA);

			foreach (string language in deviceType.supportedLanguages)
			{
				writer.WriteStartElement(_NS_FDT_PREFIX,"LanguageId",_NS_FDT_DATATYPES_SCHEMA);
				writer.WriteAttributeString("languageId", language);
				writer.WriteEndElement();
			}

			writer.WriteEndElement();
		}

		/// <summary>
		/// Writes nothing when there are no protocols. Each protocol becomes a BusCategory with a
		/// single CommunicationTypeEntry marked "required".
		/// </summary>
		private static void _WriteDtmDeviceTypeBusCategories(DtmDeviceType deviceType, XmlWriter writer)
		{
			if (deviceType.supportedProtocols.Count > 0)
			{
				writer.WriteStartElement(_NS_FDT_PREFIX,"BusCategories",_NS_FDT_DATATYPES_SCHEMA);

				const string currentReqValue = "required";

				foreach (string type in deviceType.supportedProtocols)
				{
					writer.WriteStartElement(_NS_FDT_PREFIX,"BusCategory",_NS_FDT_DATATYPES_SCHEMA);
					writer.WriteAttributeString("busCategory", type);
					writer.WriteStartElement(_NS_FDT_PREFIX,"CommunicationTypeEntry",_NS_FDT_DATATYPES_SCHEMA);
					writer.WriteAttributeString("communicationType",currentReqValue);
					writer.WriteEndElement();
					writer.WriteEndElement();
				}

				writer.WriteEndElement();
			}
		}

		/// <summary>
		/// One DeviceIcon per icon. The state is optional and the path is written as mandatory.
		/// </summary>
		private static void _WriteDtmDeviceTypeIcon(DtmDeviceType deviceType, XmlWriter writer)
		{
			List<DtmDeviceType.AppIcon> rawIcons = deviceType.icons;

			if (rawIcons != null)
			{
				foreach (DtmDeviceType.AppIcon rawIcon in rawIcons)
				{
					writer.WriteStartElement(_NS_FDT_PREFIX,"DeviceIcon",_NS_FDT_DATATYPES_SCHEMA);
					Shared.CommonTools.WriteAttributeIfSourceNotNull(rawIcon.state, "deviceGraphicState", writer);
					Shared.CommonTools.WriteMandatoryAttribute(rawIcon.path, "path", writer);
					writer.WriteEndElement();
				}
			}
		}

		/// <summary>
		/// Every document is classified as "help". isUrl decides between a DocumentUrl element and
		/// a DocumentFile element.
		/// </summary>
		private static void _WriteDtmDeviceTypeDocuments(DtmDeviceType deviceType, XmlWriter writer)
		{
			List<DtmDeviceType.HelpFile> helpFiles = deviceType.helpFiles;

			if (helpFiles != null && helpFiles.Count > 0)
			{
				writer.WriteStartElement(_NS_FDT_PREFIX, "DtmDocuments", _NS_FDT_DATATYPES_SCHEMA);

				foreach (DtmDeviceType.HelpFile helpFile in helpFiles)
				{
					writer.WriteStartElement(_NS_FDT_PREFIX, "DtmDocument", _NS_FDT_DATATYPES_SCHEMA);
					writer.WriteAttributeString("documentClassification", "help");
					writer.WriteAttributeString("label", helpFile.label);
					writer.WriteAttributeString("documentLanguageId", helpFile.languageId);

					if (helpFile.isUrl)
					{
						writer.WriteStartElement(_NS_FDT_PREFIX, "DocumentUrl", _NS_FDT_DATATYPES_SCHEMA);
						writer.WriteAttributeString("url", helpFile.path);
						writer.WriteEndElement();
					}
					else
					{
						writer.WriteStartElement(_NS_FDT_PREFIX, "DocumentFile", _NS_FDT_DATATYPES_SCHEMA);
						writer.WriteAttributeString("file", helpFile.path);
						writer.WriteEndElement();
					}

					writer.WriteEndElement();
				}

				writer.WriteEndElement();
			}
		}

		/// <summary>
		/// Unlike icons, a bitmap's state is written as mandatory.
		/// </summary>
		private static void _WriteDtmDeviceTypeDeviceBitmap(DtmDeviceType deviceType, XmlWriter writer)
		{
			List<DtmDeviceType.AppIcon> rawBitmaps = deviceType.bitmaps;

			if (rawBitmaps != null)
			{
				foreach (DtmDeviceType.AppIcon rawBitmap in rawBitmaps)
				{
					writer.WriteStartElement(_NS_FDT_PREFIX, "DeviceBitmap", _NS_FDT_DATATYPES_SCHEMA);
				    Shared.CommonTools.WriteMandatoryAttribute(rawBitmap.state, "deviceGraphicState", writer);
					Shared.CommonTools.WriteMandatoryAttribute(rawBitmap.path, "path", writer);
					writer.WriteEndElement();
				}
			}
		}

		private static void _WriteDtmDeviceTypeDeviceClassificationId(DtmDeviceType deviceType, XmlWriter writer)
		{
		}

		/// <summary>
		/// Skipped entirely when currentDataSet is null. The output attribute is dataSetID, taken
		/// from the dataSetId field. Descriptions are written only when non-empty, while
		/// levelOfSupport is always written for Supported entries.
		/// </summary>
		private static void _WriteDtmDeviceTypeDataSetFormat(DtmDeviceType deviceType,
															 XmlWriter writer)
		{
			DtmDeviceType.SupportedDataSet curSuppDataSet = deviceType.currentDataSet;
			List<DtmDeviceType.SupportedDataSet> suppDataSets = deviceType.supportedDataset;

			if (curSuppDataSet != null)
			{
				writer.WriteStartElement(_NS_FDT_PREFIX, "DataSetFormats", _NS_FDT_DATATYPES_SCHEMA);

				writer.WriteStartElement(_NS_FDT_PREFIX, "Current", _NS_FDT_DATATYPES_SCHEMA);
				writer.WriteAttributeString("dataSetID", curSuppDataSet.dataSetId);
				if (curSuppDataSet.description != null && curSuppDataSet.description.Length > 0)
				{
					writer.WriteAttributeString("description", curSuppDataSet.description);
				}
				writer.WriteEndElement();

				if (suppDataSets != null)
				{
					foreach (DtmDeviceType.SupportedDataSet suppDataSet in suppDataSets)
					{
						writer.WriteStartElement(_NS_FDT_PREFIX, "Supported", _NS_FDT_DATATYPES_SCHEMA);
						writer.WriteAttributeString("dataSetID", suppDataSet.dataSetId);

						if (suppDataSet.description != null && suppDataSet.description.Length > 0)
						{
							writer.WriteAttributeString("description", suppDataSet.description);
						}

						writer.WriteAttributeString("levelOfSupport", suppDataSet.levelOfSupport);
						writer.WriteEndElement();
					}
				}

				writer.WriteEndElement();
			}
		}

		/// <summary>
		/// A holder filled by the Populate methods and read by the _Write methods. Its fields stay
		/// null until the matching Populate call runs.
		/// </summary>
		private class DtmDeviceType
		{
			/// <summary>
			/// Attributes of the Version element; each one is null when absent from the input.
			/// </summary>
			public class VersionInformation
			{
				public string name;
				public string vendor;
				public string version;
				public string date;
				public string descriptor;
				public string dtmDevTypeID;
			}

			/// <summary>
			/// Used both for icons and for bitmaps.
			/// </summary>
			public class AppIcon
			{
				public string path;
				public string state;
			}

			public class HelpFile
			{
				public string label;
				public string path;
				public bool isUrl;
				public string languageId;
			}

			/// <summary>
			/// Serves for the current data set, whose levelOfSupport is never set, and for each
			/// supported entry.
			/// </summary>
			public class SupportedDataSet
			{
				public string dataSetId;
				public string description;
				public string levelOfSupport;
			}

			public VersionInformation versionInformation;
			public List<string> supportedLanguages;
			public List<string> supportedProtocols;
			public List<AppIcon> icons;
			public List<HelpFile> helpFiles;
			public List<AppIcon> bitmaps;
			public string domainId;
			public List<string> classifications;
			public SupportedDataSet currentDataSet;
			public List<SupportedDataSet> supportedDataset;
			public string EDSFilePath { get; set; }
		}
		#endregion
	}
}
