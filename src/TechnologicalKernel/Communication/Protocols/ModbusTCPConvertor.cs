/*
 * Translates between the MB-prefixed XML messages used on one side and FDT documents in the Modbus
 * communication, address and device-identification schemas on the other, for the Modbus TCP
 * protocol identified by protocolId. Connection, disconnection and abort messages have their own
 * public methods. Register, identification, private and diagnostics transactions go through the
 * transactionConvertors table, keyed by the name of the element the reader is positioned on. Each
 * conversion reads attributes from an XmlReader, renames them, writes a new document into a
 * StringBuilder through a fresh XmlWriter and returns the text. Process channels are fetched from
 * the GetModbusTCPChannels internal service and parsed into two per-channel caches. The parsed
 * flag is shared, so SupportsProcessChannel followed by AppendChannelReference uses a single
 * parse.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Xml;


namespace TechnologicalKernel.Communication.Protocols
{
internal class ModbusTCPConvertor : IProtocolConvertor
{
  #region Delegates
  /// <summary>
  /// Signature shared by every transaction convertor: it takes a reader at or before the message
  /// element and returns the converted XML text.
  /// </summary>
  delegate string TransactionConvertor(XmlReader argument);
  #endregion

  #region Attributes

  /// <summary>
  /// Maps a message element name to its convertor. Request keys are the MB-prefixed input names and
  /// response keys are the FDT names ending in Rsp, so one table serves both directions. A name
  /// missing from the table makes the indexer lookup in the two dispatch methods throw
  /// KeyNotFoundException.
  /// </summary>
  private Dictionary<string, TransactionConvertor> transactionConvertors;
  /// <summary>
  /// Written as is into BusInformation/busCategory and returned by GetManagedProtocolId, but
  /// upper-cased when written into ChannelReference bus categories.
  /// </summary>
  const string protocolId = "59629a41-285f-11db-a98b-0800200c9a66";
  /// <summary>
  /// Prefix/namespace pair for the FDT data types schema, passed to StartBuffer with the root
  /// namespace of every FDT document built here.
  /// </summary>
  private readonly KeyValuePair<string, string> dataTypeSchemaNS = new KeyValuePair<string, string>(_NS_FDT_PREFIX, _NS_FDT_DATATYPES_SCHEMA);
  /// <summary>
  /// Prefix "mb" bound to the Modbus address schema, passed to StartBuffer for communication
  /// documents that contain a ModbusTCP address element.
  /// </summary>
  private readonly KeyValuePair<string, string> addressSchemaNS = new KeyValuePair<string, string>(O_MBADRESS_PREFIX, O_MBADRESS_SCHEMA);

  #endregion

  #region Element Names and constants
  private const string FDT_ROOT_ELT = "FDT";

  private const string _NS_FDT_PREFIX = "fdt";
  private const string _NS_FDT_DATATYPES_SCHEMA = "x-schema:FDTDataTypesSchema.xml";

  private const string O_MBDEVICE_SCHEMA = "x-schema:FDTModbusDeviceTypeIdentSchema.xml";
  private const string O_DEVICE_TYPE_IDENT_NS = "x-schema:DTMDeviceTypeIdentSchema.xml";
  private const string O_MBDEVICE_PREFIX = "mbdevice";

  private const string O_MBIDENT_SCHEMA = "x-schema:FDTModbusIdentSchema.xml";
  private const string O_MBADRESS_SCHEMA = "x-schema:FDTModbusAddressSchema.xml";
  private const string O_MBCOM_SCHEMA = "x-schema:FDTModbusCommunicationSchema.xml";

  private const string O_MBIDENT_PREFIX = "mbident";
  /// <summary>
  /// The same "mb" prefix is declared by hand in AppendConnectionInfo and searched for by its
  /// qualified name in ToPs3ConnectionInfo, so changing it affects both methods.
  /// </summary>
  private const string O_MBADRESS_PREFIX = "mb";

  #endregion

  #region Members
  private readonly CommonTools.IO.FilesManager filesManager;
  /// <summary>
  /// Written as the fdt:systemTag attribute of every ConnectRequest this instance produces.
  /// </summary>
  private readonly string systemTag;

  private ModbusTCPProtocol protocol;

  #endregion
  #region Channel reference attributs
  /// <summary>
  /// Set only by the four-argument constructor. ParseProcessChannel dereferences it, so channel
  /// methods need an instance built that way.
  /// </summary>
  CommunicationManager communicationManager;
  /// <summary>
  /// Channel id mapped to its full FDTChannel document. It stays null until a parse finds channels,
  /// and it becomes null again after a failed parse.
  /// </summary>
  Dictionary<string, string> processChannels;
  /// <summary>
  /// Channel id mapped to its FDTBasicChannel document. ParseChannelInfo recreates it at the start
  /// of every non-empty parse.
  /// </summary>
  private Dictionary<string, string> basicProcessChannels;
  /// <summary>
  /// True between a parse and the next AppendChannelReference call, which resets it. This lets
  /// AppendChannelReference skip the service call when SupportsProcessChannel has just parsed.
  /// </summary>
  private bool parsed = false;
  #endregion

  #region Constructors

  public ModbusTCPConvertor(ModbusTCPProtocol protocol, CommonTools.IO.FilesManager filesManager, string systemTag)
  {
    this.filesManager = filesManager;
    this.systemTag = systemTag;
    this.protocol = protocol;

    // Each key must be unique: Dictionary.Add throws ArgumentException on a duplicate, so adding a
    // second entry with the same element name would break construction.
    transactionConvertors = new Dictionary<string, TransactionConvertor>();
    transactionConvertors.Add("MBReadHoldingRegistersRequest", new TransactionConvertor(ToReadHoldingRegistersReq));
    transactionConvertors.Add("ReadHoldingRegistersRsp", new TransactionConvertor(ToReadHoldingRegistersRes));
    transactionConvertors.Add("MBWriteSingleRegisterRequest", new TransactionConvertor(ToWriteSingleRegisterReq));
    transactionConvertors.Add("WriteSingleRegisterRsp", new TransactionConvertor(ToWriteSingleRegisterRes));
    transactionConvertors.Add("MBWriteMultipleRegistersRequest", new TransactionConvertor(ToWriteMultipleRegistersReq));
    transactionConvertors.Add("WriteMultipleRegistersRsp", new TransactionConvertor(ToWriteMultipleRegistersRes));
    transactionConvertors.Add("MBReadDeviceIdentificationRequest", new TransactionConvertor(ToDeviceIdentificationReq));
    transactionConvertors.Add("ReadDeviceIdentificationRsp", new TransactionConvertor(ToDeviceIdentificationRes));
    transactionConvertors.Add("MBPrivateRequest", new TransactionConvertor(ToPrivateRequestReq));
    transactionConvertors.Add("PrivateModbusRsp", new TransactionConvertor(ToPrivateRequestRes));
    transactionConvertors.Add("MBDiagnosticsRequest", new TransactionConvertor(ToDiagnosticReq));
    transactionConvertors.Add("DiagnosticsRsp", new TransactionConvertor(ToDiagnosticRes));
    transactionConvertors.Add("ModbusExceptionRsp", new TransactionConvertor(ToModbusError));
  }

  /// <summary>
  /// Use this overload when process channel methods will be called, because they reach the internal
  /// service through communicationManager.
  /// </summary>
  public ModbusTCPConvertor(ModbusTCPProtocol protocol, CommonTools.IO.FilesManager filesManager, string systemTag, CommunicationManager communicationManager)
        : this(protocol, filesManager, systemTag)
  {
    this.communicationManager = communicationManager;
  }

  #endregion

  #region Public methods

  /// <summary>
  /// Reads a GetSupportedDevicesByModbusRet document, validated against its XSD, and writes one FDT
  /// DeviceIdentification. The fixed bus protocol and version are followed by manufacturer, product
  /// code and software revision, each either a literal value or a match/nomatch regular expression.
  /// Throws XmlException when the root element or one of the three identity elements cannot be
  /// found.
  /// </summary>
  public string FromPS3DeviceIdentificationToFdt(string ps3DeviceIdentification)
  {
    KeyValuePair<string, string> mbdeviceNS = new KeyValuePair<string, string>(O_MBDEVICE_PREFIX, O_MBDEVICE_SCHEMA);
    KeyValuePair<string, string> mbidentNS = new KeyValuePair<string, string>(O_MBIDENT_PREFIX, O_MBIDENT_SCHEMA);

    StringBuilder buffer = new StringBuilder();
    // The XSD path is combined with the data folder. The three boolean flags are passed straight
    // to CreateXmlReader.
    XmlReader xmlReader = TechnologicalKernel.Shared.CommonTools.CreateXmlReader(filesManager,
      ps3DeviceIdentification, true, true, true,
        Path.Combine(filesManager.DataFolderAbsolutePath, @"./data/Schemas/DtmFmk/Interface_DD_TL/DDTechnoInt/Services/Internal/App/GetSupportedDevicesByModbusRet.xsd"));
    XmlWriter xmlOutput = TechnologicalKernel.Shared.CommonTools.CreateXmlWriter(true, buffer);

    // ReadToFollowing returns false and leaves the reader at the end when the element is absent,
    // which leads to the else branch.
    if (xmlReader.ReadToFollowing("GetSupportedDevicesByModbusRet"))
    {
      TechnologicalKernel.Shared.CommonTools.StartBuffer(xmlOutput, FDT_ROOT_ELT, O_DEVICE_TYPE_IDENT_NS, dataTypeSchemaNS, mbdeviceNS, mbidentNS);
      xmlOutput.WriteStartElement("DeviceIdentifications", O_MBDEVICE_SCHEMA);
      xmlOutput.WriteStartElement("DeviceIdentification", O_MBDEVICE_SCHEMA);
      // The support level is fixed to specificSupport for every device returned.
      xmlOutput.WriteAttributeString("idDTMSupportLevel", O_MBIDENT_SCHEMA, "specificSupport");
      BuildBusProtocolNode(xmlOutput);
      BuildProtocolVersion(xmlOutput);
      // The reader only moves forward, so VendorName, ProductCode and MajorMinorRevision must
      // appear in this order. If one is missing, ReadToFollowing ends at the end of input and the
      // matching Build method throws because its precondition fails.
      xmlReader.ReadToFollowing("VendorName");
      BuildManufacturer(xmlOutput, xmlReader);
      xmlReader.ReadToFollowing("ProductCode");
      BuildProductCode(xmlOutput, xmlReader);
      xmlReader.ReadToFollowing("MajorMinorRevision");
      BuildSoftwareRevision(xmlOutput, xmlReader);
      xmlOutput.WriteEndElement();
      xmlOutput.WriteEndElement();
    }
    else
    {
      throw new XmlException("Cannot find the 'GetSupportedDevicesByModbusRet' element.");
    }
    TechnologicalKernel.Shared.CommonTools.CloseBuffer(xmlOutput);
    return buffer.ToString();
  }

  /// <summary>
  /// Emits &lt;elementName attributeName="attributeValue"/&gt; with separate namespaces for the
  /// element and the attribute. All the fixed identification elements are written this way.
  /// </summary>
  private void WriteOneElementWithOneAttribute(XmlWriter outputWriter, string elementName, string elementNs, string attributeName, string attributNs, string attributeValue)
  {
    outputWriter.WriteStartElement(elementName, elementNs);
    outputWriter.WriteAttributeString(attributeName, attributNs, attributeValue);
    outputWriter.WriteEndElement();
  }

  private void BuildBusProtocolNode(XmlWriter outputWriter)
  {
    // The protocol name and version written by these two helpers are constants and do not depend
    // on the input document.
    WriteOneElementWithOneAttribute(outputWriter, "IdBusProtocol", O_MBDEVICE_SCHEMA, "protocolName", O_MBIDENT_SCHEMA, "protocol_Modbus");
  }

  private void BuildProtocolVersion(XmlWriter outputWriter)
  {
    WriteOneElementWithOneAttribute(outputWriter, "IdBusProtocolVersion", O_MBDEVICE_SCHEMA, "protocolVersion", O_MBIDENT_SCHEMA, "1.1a");
  }

  /// <summary>
  /// Moves from VendorName to its first child node. A Value child becomes a vendorName attribute,
  /// and a RegExpr child is copied inside IdManufacturer. Any other node writes nothing for the
  /// manufacturer.
  /// </summary>
  private void BuildManufacturer(XmlWriter outputWriter, XmlReader inputReader)
  {
    #region precondition
    if (inputReader.LocalName != "VendorName")
    {
      throw new XmlException("The inputReader parameter must be positionned on the 'VendorName' element.");
    }
    #endregion

    // Read steps to the next node, expected to be the Value or RegExpr child.
    // ReadElementContentAsString then consumes the whole Value element.
    inputReader.Read();
    if (inputReader.Name == "Value")
    {
      string vendorName = inputReader.ReadElementContentAsString();
      WriteOneElementWithOneAttribute(outputWriter, "IdManufacturer", O_MBDEVICE_SCHEMA, "vendorName", O_MBIDENT_SCHEMA, vendorName);
    }
    else if (inputReader.Name == "RegExpr")
    {
      outputWriter.WriteStartElement("IdManufacturer", O_MBDEVICE_SCHEMA);
      CopyMBRegExpr(inputReader, outputWriter);
      outputWriter.WriteEndElement();
    }
  }


  /// <summary>
  /// Same Value/RegExpr handling as BuildManufacturer, producing IdTypeID with a productCode
  /// attribute or a nested RegExpr.
  /// </summary>
  private void BuildProductCode(XmlWriter outputWriter, XmlReader inputReader)
  {
    #region precondition
    if (inputReader.LocalName != "ProductCode")
    {
      throw new XmlException("The inputReader parameter must be positionned on the 'ProductCode' element.");
    }
    #endregion

    inputReader.Read();
    if (inputReader.LocalName == "Value")
    {
      string productCode = inputReader.ReadElementContentAsString();
      WriteOneElementWithOneAttribute(outputWriter, "IdTypeID", O_MBDEVICE_SCHEMA, "productCode", O_MBIDENT_SCHEMA, productCode);
    }
    else if (inputReader.LocalName == "RegExpr")
    {
      outputWriter.WriteStartElement("IdTypeID", O_MBDEVICE_SCHEMA);
      CopyMBRegExpr(inputReader, outputWriter);
      outputWriter.WriteEndElement();
    }
  }

  /// <summary>
  /// Same Value/RegExpr handling, producing IdSoftwareRevision with a majorMinorRevision attribute
  /// or a nested RegExpr.
  /// </summary>
  private void BuildSoftwareRevision(XmlWriter outputWriter, XmlReader inputReader)
  {
    #region precondition
    if (inputReader.LocalName != "MajorMinorRevision")
    {
      throw new XmlException("The inputReader parameter must be positionned on the 'MajorMinorRevision' element.");
    }
    #endregion

    inputReader.Read();
    if (inputReader.LocalName == "Value")
    {
      string majorMinorRevision = inputReader.ReadElementContentAsString();
      WriteOneElementWithOneAttribute(outputWriter, "IdSoftwareRevision", O_MBDEVICE_SCHEMA, "majorMinorRevision", O_MBIDENT_SCHEMA, majorMinorRevision);
    }
    else if (inputReader.LocalName == "RegExpr")
    {
      outputWriter.WriteStartElement("IdSoftwareRevision", O_MBDEVICE_SCHEMA);
      CopyMBRegExpr(inputReader, outputWriter);
      outputWriter.WriteEndElement();
    }
  }

  /// <summary>
  /// Rewrites the source RegExpr as an empty RegExpr in the mbident namespace. Only the match and
  /// nomatch attributes are carried over, each only if it is present, and the reader is not
  /// advanced.
  /// </summary>
  private void CopyMBRegExpr(XmlReader source, XmlWriter destination)
  {
    if (source.Name != "RegExpr")
    {
      throw new XmlException("Source must be positionned on the 'RegExpr' element.");
    }

    destination.WriteStartElement("RegExpr", O_MBIDENT_SCHEMA);
    TechnologicalKernel.Shared.CommonTools.CopyAnAttributeIfExists(source, destination, "match", "match");
    TechnologicalKernel.Shared.CommonTools.CopyAnAttributeIfExists(source, destination, "nomatch", "nomatch");
    destination.WriteEndElement();
  }

  public string GetManagedProtocolId()
  {
    return protocolId;
  }


  /// <summary>
  /// Builds an FDT ConnectRequest from an MBConnectRequest by renaming ipaddress, tcpport and
  /// unitid to tcpAddress, tcpPort and slaveAddress under a ModbusTCP element, tagged with
  /// systemTag.
  /// </summary>
  public string ToFdtConnectionRequest(XmlReader ps3ComRequest)
  {
    string schemaToValidateAgainst = Path.Combine(filesManager.DataFolderAbsolutePath, @"./data/Schemas/DtmFmk/Interface_DD_TL/DDTechnoInt/Services/External/Comm/59629a41-285f-11db-a98b-0800200c9a66/MBConnectRequest.xsd");

    // The schema is registered only when the data folder is not zipped and the reader exposes
    // settings. Otherwise no schema is added here.
    if (!filesManager.DataFolderZipped && ps3ComRequest.Settings != null)
      ps3ComRequest.Settings.Schemas.Add(null, schemaToValidateAgainst);
    // Accepts a reader positioned either on the request element or before it.
    if (ps3ComRequest.Name != "MBConnectRequest")
      ps3ComRequest.ReadToFollowing("MBConnectRequest");

    string unitid = ps3ComRequest.GetAttribute("unitid");
    string tcpAddress = ps3ComRequest.GetAttribute("ipaddress");
    string tcpPort = ps3ComRequest.GetAttribute("tcpport");

    StringBuilder outputBuffer = new StringBuilder();
    XmlWriter output = TechnologicalKernel.Shared.CommonTools.CreateXmlWriter(true, outputBuffer);
    TechnologicalKernel.Shared.CommonTools.StartBuffer(output, FDT_ROOT_ELT, O_MBCOM_SCHEMA
      , dataTypeSchemaNS, addressSchemaNS);
    output.WriteStartElement("ConnectRequest");
    // systemTag is written in the data types namespace, and the ModbusTCP child below is written
    // in the address namespace.
    output.WriteAttributeString("systemTag", _NS_FDT_DATATYPES_SCHEMA, systemTag);
    output.WriteStartElement("ModbusTCP", O_MBADRESS_SCHEMA);
    output.WriteAttributeString("tcpAddress", tcpAddress);
    output.WriteAttributeString("tcpPort", tcpPort);
    output.WriteAttributeString("slaveAddress", unitid);
    output.WriteEndElement();
    output.WriteEndElement();
    TechnologicalKernel.Shared.CommonTools.CloseBuffer(output);

    return outputBuffer.ToString();
  }

  /// <summary>
  /// Returns an MBConnectResponse whose connectionId is the communicationReference of the FDT
  /// ConnectResponse, or an empty string when no ConnectResponse follows the reader position.
  /// </summary>
  public string ToPs3ConnectionResponse(XmlReader fdtComResponse)
  {
    string outputExpr;

    if (!fdtComResponse.ReadToFollowing("ConnectResponse"))
    {
      outputExpr = "";
    }
    else
    {
      string connectionId = fdtComResponse.GetAttribute("communicationReference");

      StringBuilder outputBuffer = new StringBuilder();
      XmlWriter output = TechnologicalKernel.Shared.CommonTools.CreateXmlWriter(true, outputBuffer);

      // Unlike the FDT-bound messages, this output has no FDT root: the single element is written
      // directly and the writer is closed to flush it.
      output.WriteStartElement("MBConnectResponse");
      output.WriteAttributeString("connectionId", connectionId);
      output.WriteEndElement();
      output.Flush();
      output.Close();

      outputExpr = outputBuffer.ToString();
    }

    return outputExpr;
  }

  /// <summary>
  /// Skips non-element nodes, such as a declaration or whitespace, until a start element is
  /// reached, then dispatches on its name. If the input ends first, Name is empty and the lookup
  /// throws.
  /// </summary>
  public string ToFdtTransactionRequest(XmlReader ps3ComRequest)
  {
    while (!ps3ComRequest.IsStartElement() && ps3ComRequest.Read());

    return transactionConvertors[ps3ComRequest.Name](ps3ComRequest);
  }

  /// <summary>
  /// ReadStartElement consumes the first element, which must be an outer wrapper such as the FDT
  /// root. The loop then moves to the next start element, whose name selects the response
  /// convertor. A response element with no wrapper would be consumed here and not dispatched.
  /// </summary>
  public string ToPs3TransactionResponse(XmlReader fdtComRequest)
  {
    fdtComRequest.ReadStartElement();
    while (!fdtComRequest.IsStartElement() && fdtComRequest.Read());

    return transactionConvertors[fdtComRequest.Name](fdtComRequest);
  }

  /// <summary>
  /// Appends to a caller-owned writer a BusInformation block that carries protocolId and the
  /// ModbusTCP address, taken from the first MBAddress element after the reader position. The
  /// writer is not flushed or closed here.
  /// </summary>
  public void AppendConnectionInfo(XmlWriter outputWriter, XmlReader ps3Information)
  {
    ps3Information.ReadToFollowing("MBAddress");
    string unitid = ps3Information.GetAttribute("unitid");
    string tcpAddress = ps3Information.GetAttribute("ipaddress");
    string tcpPort = ps3Information.GetAttribute("tcpport");

    outputWriter.WriteStartElement("BusInformation");
    outputWriter.WriteAttributeString("busCategory", _NS_FDT_DATATYPES_SCHEMA, protocolId);
    outputWriter.WriteStartElement("UserDefinedBus");
    // Declares the mb prefix on UserDefinedBus so the nested ModbusTCP element is written with
    // that prefix. ToPs3ConnectionInfo later searches for it as "mb:ModbusTCP".
    outputWriter.WriteAttributeString("xmlns", O_MBADRESS_PREFIX, null, O_MBADRESS_SCHEMA);
    outputWriter.WriteStartElement("ModbusTCP", O_MBADRESS_SCHEMA);
    outputWriter.WriteAttributeString("tcpAddress", tcpAddress);
    outputWriter.WriteAttributeString("tcpPort", tcpPort);
    outputWriter.WriteAttributeString("slaveAddress", unitid);
    outputWriter.WriteEndElement();
    outputWriter.WriteEndElement();
    outputWriter.WriteEndElement();
  }
  #region Modbus Channels

  /// <summary>
  /// Return the process channel information only when the get process channel service is request
  /// </summary>
  /// <returns>if has supported channel return true</returns>
  public bool SupportsProcessChannel()
  {
    // This method always calls the internal service, whatever the state of parsed. An empty
    // service answer leaves processChannels unchanged and can still return true from an earlier
    // parse.
    bool hasProcessChannel = false;

    //Do parsing information
    this.ParseProcessChannel();

    if (processChannels != null)
    {
      hasProcessChannel = processChannels.Count > 0;
    }

    return hasProcessChannel;
  }
  /// <summary>
  /// Writes one ChannelReference per cached channel id, each with the upper-cased protocolId as its
  /// bus category and processValue as its only mode. It parses only when no parse is pending. It
  /// then clears parsed, so the next call fetches channels again.
  /// </summary>
  public void AppendChannelReference(XmlWriter writer)
  {
    if (!parsed)
    {
      this.ParseProcessChannel();
    }

    if (processChannels != null && processChannels.Count > 0)
    {
      foreach (string channelId in processChannels.Keys)
      {
        writer.WriteStartElement("ChannelReference", _NS_FDT_DATATYPES_SCHEMA);
        writer.WriteAttributeString("idref", channelId);
        writer.WriteStartElement("ChannelInformation", _NS_FDT_DATATYPES_SCHEMA);
        writer.WriteStartElement("BusCategories", _NS_FDT_DATATYPES_SCHEMA);
        writer.WriteStartElement("BusCategory", _NS_FDT_DATATYPES_SCHEMA);
        writer.WriteAttributeString("busCategory", protocolId.ToUpper());
        writer.WriteEndElement();//BusCategory
        writer.WriteEndElement();//BusCategories
        writer.WriteStartElement("ChannelModes", _NS_FDT_DATATYPES_SCHEMA);
        writer.WriteStartElement("ChannelMode", _NS_FDT_DATATYPES_SCHEMA);
        writer.WriteAttributeString("channelMode", "processValue");
        writer.WriteEndElement();//ChannelMode
        writer.WriteEndElement();//ChannelModes
        writer.WriteEndElement();//ChannelInformation
        writer.WriteEndElement();//ChannelReference
      }
    }
    //After write channel set false
    parsed = false;
  }

  #endregion
  /// <summary>
  /// Channel Parse
  /// </summary>
  private void ParseProcessChannel()
  {
    // reqResult is always empty here and is passed as the service argument.
    string processInformation = string.Empty;
    string reqResult = string.Empty;

    // The service answer is expected to be the ModbusTCPChannels XML shown in ParseChannelInfo.
    // This line needs communicationManager to be set.
    processInformation =  communicationManager.servicesProvider.ExecuteInternalService(@"GetModbusTCPChannels",reqResult);

    // A null or empty answer skips parsing, and processChannels keeps whatever an earlier parse
    // left in it.
    if (!string.IsNullOrEmpty(processInformation))
    {
      this.processChannels = ParseChannelInfo(processInformation);
    }
    // Set even when nothing was parsed, so AppendChannelReference will not call the service again
    // until it resets the flag.
    parsed = true;
  }


  /// <summary>
  /// Parse the process protocol channels
  /// </summary>
  /// <param name="channelBuffer"></param>
  /// <returns></returns>
  private Dictionary<string, string> ParseChannelInfo(string channelBuffer)
  {
    // Converts every ModbusTCPChannels/Channel element into two documents keyed by its id: a full
    // FDTChannel with Modbus access data, returned to the caller, and a reduced FDTBasicChannel
    // stored in basicProcessChannels. Returns null for empty input and for any failure.
    if (string.IsNullOrEmpty(channelBuffer))
    {
      return null;
    }

    /*This is what we expect
     * <ModbusTCPChannels>
        <Channel id="Channel3" tag="Channel3" quantity="1" address="12" signalType="inputChannel" modbusDataTypes="Bits" dataType="iecWord"
          protectedByChannelAssignment="true" nodeId="Block1.Channel3" />
      </ModbusTCPChannels>
     */

    Dictionary<string, string> channels = null;
    // Recreated before the try block, so after an exception it may hold the channels processed
    // before the failure while the return value is null.
    basicProcessChannels = new Dictionary<string, string>();
    try
    {
      channels = new Dictionary<string, string>();

      XmlDocument xmlDoc = new XmlDocument();
      // Clearing the resolver stops LoadXml from fetching external DTDs or entities referenced by
      // the service answer.
      xmlDoc.XmlResolver = null;
      xmlDoc.LoadXml(channelBuffer);

      // The XPath is relative to the document node, so channels are found only directly under a
      // root named ModbusTCPChannels.
      foreach (XmlNode channel in xmlDoc.SelectNodes("ModbusTCPChannels/Channel"))
      {
        // These eight attributes are required: reading a missing one throws
        // NullReferenceException, which the catch below turns into a null result and a warning.
        string id = channel.Attributes["id"].Value;
        string tag = channel.Attributes["tag"].Value;
        string quantity = channel.Attributes["quantity"].Value;
        string address = channel.Attributes["address"].Value;
        string signalType = channel.Attributes["signalType"].Value;
        string modbusDataTypes = channel.Attributes["modbusDataTypes"].Value;
        string dataType = channel.Attributes["dataType"].Value;
        string protectedByChannelAssignment = channel.Attributes["protectedByChannelAssignment"].Value;
  
        // Optional attributes default to empty strings and are written below only when present and
        // non-empty.
        string bitPosition = string.Empty;
        string bitOffset = string.Empty;
        string iecDataType = string.Empty;
        string descriptor = string.Empty;
        string writeAccess = string.Empty;
        string readAccess = string.Empty;
        string nodeId = string.Empty;

        // Scans every attribute once and keeps only the recognised optional names. Unknown
        // attributes are ignored.
        foreach (XmlAttribute channelAttr in channel.Attributes)
        {
          switch (channelAttr.Name)
          {
            case "nodeId":
              nodeId = channelAttr.Value;
              break;
            case "bitPosition":
              bitPosition = channelAttr.Value;
              break;
            case "bitOffset":
              bitOffset = channelAttr.Value;
              break;
            case "iecDataType":
              iecDataType = channelAttr.Value;
              break;
            case "descriptor":
              descriptor = channelAttr.Value;
              break;
            case "readAccess":
              readAccess = channelAttr.Value;
              break;
            case "writeAccess":
              writeAccess = channelAttr.Value;
              break;
          }
        }

        StringBuilder buffer = new StringBuilder("");
        XmlWriter outputWriter = TechnologicalKernel.Shared.CommonTools.CreateXmlWriter(true, buffer);

        // Each channel gets its own writer and its own FDT root in the channel parameter schema,
        // so every dictionary value is a standalone document.
        TechnologicalKernel.Shared.CommonTools.StartBuffer(outputWriter, FDT_ROOT_ELT, "x-schema:FDTModbusChannelParameterSchema.xml", dataTypeSchemaNS);

        outputWriter.WriteStartElement("FDTChannelType");
        outputWriter.WriteStartElement("VersionInformation", _NS_FDT_DATATYPES_SCHEMA);
        outputWriter.WriteAttributeString("name", tag);
        outputWriter.WriteEndElement();//VersionInformation
        outputWriter.WriteEndElement();//FDTChannelType

        outputWriter.WriteStartElement("FDTChannel");
        outputWriter.WriteAttributeString("nodeId", _NS_FDT_DATATYPES_SCHEMA, nodeId);
        outputWriter.WriteAttributeString("tag", _NS_FDT_DATATYPES_SCHEMA, tag);
        outputWriter.WriteAttributeString("id", _NS_FDT_DATATYPES_SCHEMA, id);
        outputWriter.WriteAttributeString("protectedByChannelAssignment", protectedByChannelAssignment);
        outputWriter.WriteAttributeString("dataType", _NS_FDT_DATATYPES_SCHEMA, dataType);
        outputWriter.WriteAttributeString("signalType", _NS_FDT_DATATYPES_SCHEMA, signalType);
        // iecDataType and descriptor carry no namespace, unlike the fdt-qualified channel
        // attributes above them.
        if (!string.IsNullOrEmpty(iecDataType))
          outputWriter.WriteAttributeString("iecDataType", iecDataType);
        if (!string.IsNullOrEmpty(descriptor))
          outputWriter.WriteAttributeString("descriptor", descriptor);

        outputWriter.WriteStartElement("ModbusAccessData");
        outputWriter.WriteAttributeString("modbusDataTypes", modbusDataTypes);
        outputWriter.WriteAttributeString("address", address);
        outputWriter.WriteAttributeString("quantity", quantity);
        if (!string.IsNullOrEmpty(bitPosition))
          outputWriter.WriteAttributeString("bitPosition", _NS_FDT_DATATYPES_SCHEMA, bitPosition);
        if (!string.IsNullOrEmpty(bitOffset))
          outputWriter.WriteAttributeString("bitOffset", _NS_FDT_DATATYPES_SCHEMA, bitOffset);
        if (!string.IsNullOrEmpty(readAccess))
          outputWriter.WriteAttributeString("readAccess", _NS_FDT_DATATYPES_SCHEMA, readAccess);
        if (!string.IsNullOrEmpty(writeAccess))
          outputWriter.WriteAttributeString("writeAccess", _NS_FDT_DATATYPES_SCHEMA, writeAccess);
        outputWriter.WriteEndElement();//ModbusAccessData
        outputWriter.WriteEndElement();//FDTChannel

        TechnologicalKernel.Shared.CommonTools.CloseBuffer(outputWriter);
        // A second channel with an id already in the dictionary makes Add throw ArgumentException,
        // which discards the whole result through the catch.
        channels.Add(id, buffer.ToString());

        // The basic document repeats only the tag, nodeId and id of the same channel, under the
        // basic channel parameter schema.
        StringBuilder basicBuffer = new StringBuilder("");
        XmlWriter basicOutputWriter = TechnologicalKernel.Shared.CommonTools.CreateXmlWriter(true, basicBuffer);

        TechnologicalKernel.Shared.CommonTools.StartBuffer(basicOutputWriter, FDT_ROOT_ELT, "x-schema:FDTBasicChannelParameterSchema.xml", dataTypeSchemaNS);

        basicOutputWriter.WriteStartElement("FDTChannelType");
        basicOutputWriter.WriteStartElement("VersionInformation", _NS_FDT_DATATYPES_SCHEMA);
        basicOutputWriter.WriteAttributeString("name", tag);
        basicOutputWriter.WriteEndElement();//VersionInformation
        basicOutputWriter.WriteEndElement();//FDTChannelType

        basicOutputWriter.WriteStartElement("FDTBasicChannel");
        basicOutputWriter.WriteAttributeString("nodeId", _NS_FDT_DATATYPES_SCHEMA, nodeId);
        basicOutputWriter.WriteAttributeString("tag", _NS_FDT_DATATYPES_SCHEMA, tag);
        basicOutputWriter.WriteAttributeString("id", _NS_FDT_DATATYPES_SCHEMA, id);
        basicOutputWriter.WriteEndElement();//FDTBasicChannel
        TechnologicalKernel.Shared.CommonTools.CloseBuffer(basicOutputWriter);
        basicProcessChannels.Add(id, basicBuffer.ToString());
      }
    }
    catch (Exception)
    {
      // Any parse or build failure is reported as a warning and produces null rather than a
      // partial dictionary.
      channels = null;
      CoreManager._ThrowError(ErrorLevel.Warning, "Cannot parse the Modbus TCP channels.");
    }

    return channels;
  }

  public string GetBasicChannelParameter(string channelId)
  {
    // Returns an empty string for an unknown id. basicProcessChannels is null until
    // ParseChannelInfo has run on a non-empty answer, so this needs a prior channel parse.
    if (basicProcessChannels.ContainsKey(channelId))
    {
      return basicProcessChannels[channelId];
    }
    else
    {
      return string.Empty;
    }
  }


  /// <summary>
  /// get all channel
  /// </summary>
  /// <returns></returns>
  public Dictionary<string, string> GetChannels()
  {
    // Returns the live dictionary from the last successful parse, or null. Callers share it with
    // this instance rather than receiving a copy.
    return processChannels;
  }


  #endregion

  /// <summary>
  /// Reverses AppendConnectionInfo: busCategory becomes protocolId, and the ModbusTCP tcpAddress,
  /// tcpPort and slaveAddress become ipaddress, tcpport and unitid on an MBAddress element.
  /// </summary>
  public string ToPs3ConnectionInfo(XmlReader fdtConnectionInfo)
  {
    // A single Read moves to the first node, which must be the BusInformation element holding
    // fdt:busCategory. A leading declaration or whitespace would make id null.
    fdtConnectionInfo.Read();
    string id = fdtConnectionInfo.GetAttribute("fdt:busCategory");
    // The search uses the qualified name, so the input must use the mb prefix for the address
    // namespace.
    fdtConnectionInfo.ReadToFollowing("mb:ModbusTCP");
    string outputExpr;
    {
      StringBuilder outputBuffer = new StringBuilder();
      XmlWriter output = TechnologicalKernel.Shared.CommonTools.CreateXmlWriter(true, outputBuffer);
      // The curly block below only scopes the buffer and writer. outputExpr is always assigned
      // inside it.
      TechnologicalKernel.Shared.CommonTools.StartBuffer(output, "MBAddress", null);
      output.WriteAttributeString("protocolId", id);
      TechnologicalKernel.Shared.CommonTools.CopyAnAttribute(fdtConnectionInfo, output, "tcpAddress", "ipaddress");
      TechnologicalKernel.Shared.CommonTools.CopyAnAttribute(fdtConnectionInfo, output, "tcpPort", "tcpport");
      TechnologicalKernel.Shared.CommonTools.CopyAnAttribute(fdtConnectionInfo, output, "slaveAddress", "unitid");
      TechnologicalKernel.Shared.CommonTools.CloseBuffer(output);
      outputExpr = outputBuffer.ToString();
    }

    return outputExpr;
  }

  /// <summary>
  /// disconnection request
  /// </summary>
  /// <param name="ps3DisconnectRequest"></param>
  /// <returns></returns>
  public string ToFdtDisconnectionRequest(XmlReader ps3DisconnectRequest)
  {    
    // Builds an FDT DisconnectRequest whose communicationReference is the connectionId of the
    // MBDisconnectRequest. Schema registration follows the same rule as ToFdtConnectionRequest.
    string schemaToValidateAgainst = Path.Combine(filesManager.DataFolderAbsolutePath, @"./data/Schemas/DtmFmk/Interface_DD_TL/DDTechnoInt/Services/External/Comm/59629a41-285f-11db-a98b-0800200c9a66/MBDisconnectRequest.xsd");

    if (!filesManager.DataFolderZipped && ps3DisconnectRequest.Settings != null)
      ps3DisconnectRequest.Settings.Schemas.Add(null, schemaToValidateAgainst);

    if (ps3DisconnectRequest.Name != "MBDisconnectRequest")
      ps3DisconnectRequest.ReadToFollowing("MBDisconnectRequest");

    // A missing connectionId gives null here, and that null is passed on to the FDT attribute.
    string connectionId = ps3DisconnectRequest.GetAttribute("connectionId");

    StringBuilder outputBuffer = new StringBuilder();
    XmlWriter output = TechnologicalKernel.Shared.CommonTools.CreateXmlWriter(true, outputBuffer);
    TechnologicalKernel.Shared.CommonTools.StartBuffer(output, FDT_ROOT_ELT, O_MBCOM_SCHEMA
      , dataTypeSchemaNS, addressSchemaNS);
    output.WriteStartElement("DisconnectRequest");
    output.WriteAttributeString("communicationReference", connectionId);
    output.WriteEndElement();
    TechnologicalKernel.Shared.CommonTools.CloseBuffer(output);

    return outputBuffer.ToString();
  }

  /// <summary>
  /// Unlike ToPs3ConnectionResponse, there is no empty-string result: the reader is searched for
  /// DisconnectResponse and the attribute is read wherever the reader ends up.
  /// </summary>
  public string ToPs3DisconnectionResponse(XmlReader fdtComResponse)
  {
    if (fdtComResponse.Name != "DisconnectResponse")
      fdtComResponse.ReadToFollowing("DisconnectResponse");

    string connectionId = fdtComResponse.GetAttribute("communicationReference");

    StringBuilder outputBuffer = new StringBuilder();
    XmlWriter output = TechnologicalKernel.Shared.CommonTools.CreateXmlWriter(true, outputBuffer);

    output.WriteStartElement("MBDisconnectResponse");
    output.WriteAttributeString("connectionId", connectionId);
    output.WriteEndElement();
    output.Flush();
    output.Close();

    return outputBuffer.ToString();
  }

  /// <summary>
  /// Produces an Abort element in the communication namespace that carries the connectionId as
  /// communicationReference. The writer is closed directly instead of through CloseBuffer.
  /// </summary>
  public string ToAbortRequest(XmlReader ps3Request)
  {
    if (ps3Request.Name != "MBAbortRequest")
      ps3Request.ReadToFollowing("MBAbortRequest");

    StringBuilder outputBuffer = new StringBuilder();
    XmlWriter output = TechnologicalKernel.Shared.CommonTools.CreateXmlWriter(true, outputBuffer);
    TechnologicalKernel.Shared.CommonTools.StartBuffer(output, "Abort", O_MBCOM_SCHEMA);
    TechnologicalKernel.Shared.CommonTools.CopyAnAttribute(ps3Request, output, "connectionId", "communicationReference");
    output.Flush();
    output.Close();

    return outputBuffer.ToString();
  }

  #region private Requests and responses convertors

  /// <summary>
  /// Maps MBReadHoldingRegistersRequest attributes one to one: connectionId becomes
  /// communicationReference, and startAddress and quantity keep their names.
  /// </summary>
  private string ToReadHoldingRegistersReq(XmlReader ps3Request)
  {
    if (ps3Request.Name != "MBReadHoldingRegistersRequest")
      ps3Request.ReadToFollowing("MBReadHoldingRegistersRequest");

    StringBuilder outputBuffer = new StringBuilder();
    XmlWriter output = TechnologicalKernel.Shared.CommonTools.CreateXmlWriter(true, outputBuffer);
    // The attributes are read into locals before writing, so a missing one becomes a null value
    // rather than a skipped attribute.
    string startAddress = ps3Request.GetAttribute("startAddress");
    string quantity = ps3Request.GetAttribute("quantity");
    string connectionId = ps3Request.GetAttribute("connectionId");

    TechnologicalKernel.Shared.CommonTools.StartBuffer(output, FDT_ROOT_ELT, O_MBCOM_SCHEMA
      , dataTypeSchemaNS, addressSchemaNS);

    output.WriteStartElement("ReadHoldingRegistersReq");
    output.WriteAttributeString("communicationReference", connectionId);
    output.WriteAttributeString("startAddress", startAddress);
    output.WriteAttributeString("quantity", quantity);
    output.WriteEndElement();

    TechnologicalKernel.Shared.CommonTools.CloseBuffer(output);

    
    return outputBuffer.ToString();
  }

  /// <summary>
  /// Turns ReadHoldingRegistersRsp into MBReadHoldingRegistersResponse, renaming
  /// communicationReference to connectionId and registerValues to value.
  /// </summary>
  private string ToReadHoldingRegistersRes(XmlReader fdtResponse)
  {
    if(fdtResponse.Name != "ReadHoldingRegistersRsp")
      fdtResponse.ReadToFollowing("ReadHoldingRegistersRsp");

    StringBuilder outputBuffer = new StringBuilder();
    XmlWriter output = TechnologicalKernel.Shared.CommonTools.CreateXmlWriter(true, outputBuffer);
    output.WriteStartElement("MBReadHoldingRegistersResponse");
    // CopyAnAttribute takes the source name first and the target name second. The same order holds
    // for every call in this class.
    TechnologicalKernel.Shared.CommonTools.CopyAnAttribute(fdtResponse, output, "communicationReference", "connectionId");
    TechnologicalKernel.Shared.CommonTools.CopyAnAttribute(fdtResponse, output, "registerValues", "value");
    output.WriteEndElement();
    output.Flush();
    output.Close();

    return outputBuffer.ToString();
  }

  /// <summary>
  /// For a single register write, the input address and value go to outputAddress and
  /// singleRegister. The connection reference comes from communicationId, not connectionId.
  /// </summary>
  private string ToWriteSingleRegisterReq(XmlReader ps3request)
  {
    if (ps3request.Name != "MBWriteSingleRegisterRequest")
      ps3request.ReadToFollowing("MBWriteSingleRegisterRequest");

    StringBuilder outputBuffer = new StringBuilder();
    XmlWriter output = TechnologicalKernel.Shared.CommonTools.CreateXmlWriter(true, outputBuffer);

    TechnologicalKernel.Shared.CommonTools.StartBuffer(output, FDT_ROOT_ELT, O_MBCOM_SCHEMA
      , dataTypeSchemaNS, addressSchemaNS);

    output.WriteStartElement("WriteSingleRegisterReq");
    // This request and the multiple-register and diagnostics requests read communicationId. The
    // connect, identification and private requests read connectionId.
    TechnologicalKernel.Shared.CommonTools.CopyAnAttribute(ps3request, output, "communicationId", "communicationReference");
    TechnologicalKernel.Shared.CommonTools.CopyAnAttribute(ps3request, output, "address", "outputAddress");
    TechnologicalKernel.Shared.CommonTools.CopyAnAttribute(ps3request, output, "value", "singleRegister");
    output.WriteEndElement();

    TechnologicalKernel.Shared.CommonTools.CloseBuffer(output);

    
    return outputBuffer.ToString();
  }

  /// <summary>
  /// The write responses return only the connection reference, under communicationId, matching the
  /// attribute name the write requests read.
  /// </summary>
  private string ToWriteSingleRegisterRes(XmlReader fdtResult)
  {
    if (fdtResult.Name != "WriteSingleRegisterRsp")
      fdtResult.ReadToFollowing("WriteSingleRegisterRsp");

    StringBuilder outputBuffer = new StringBuilder();
    XmlWriter output = TechnologicalKernel.Shared.CommonTools.CreateXmlWriter(true, outputBuffer);
    output.WriteStartElement("MBWriteSingleRegisterResponse");
    TechnologicalKernel.Shared.CommonTools.CopyAnAttribute(fdtResult, output, "communicationReference", "communicationId");
    output.WriteEndElement();
    output.Flush();
    output.Close();

    return outputBuffer.ToString();
  }

  /// <summary>
  /// For a multiple register write, startAddress and value go to outputAddress and registerValues.
  /// The FDT side uses outputAddress for both the single and multiple write.
  /// </summary>
  private string ToWriteMultipleRegistersReq(XmlReader ps3request)
  {
    if (ps3request.Name != "MBWriteMultipleRegistersRequest")
      ps3request.ReadToFollowing("MBWriteMultipleRegistersRequest");
    
    StringBuilder outputBuffer = new StringBuilder();
    XmlWriter output = TechnologicalKernel.Shared.CommonTools.CreateXmlWriter(true, outputBuffer);
    
    TechnologicalKernel.Shared.CommonTools.StartBuffer(output, FDT_ROOT_ELT, O_MBCOM_SCHEMA
      , dataTypeSchemaNS, addressSchemaNS);

    output.WriteStartElement("WriteMultipleRegistersReq");
    // The same three copies as the single-register write; only the target names for the address
    // and value differ.
    TechnologicalKernel.Shared.CommonTools.CopyAnAttribute(ps3request, output, "communicationId", "communicationReference");
    TechnologicalKernel.Shared.CommonTools.CopyAnAttribute(ps3request, output, "startAddress", "outputAddress");
    TechnologicalKernel.Shared.CommonTools.CopyAnAttribute(ps3request, output, "value", "registerValues");
    output.WriteEndElement();

    TechnologicalKernel.Shared.CommonTools.CloseBuffer(output);

    
    return outputBuffer.ToString();
  }

  private string ToWriteMultipleRegistersRes(XmlReader fdtResult)
  {
    if (fdtResult.Name != "WriteMultipleRegistersRsp")
      fdtResult.ReadToFollowing("WriteMultipleRegistersRsp");
    
    StringBuilder outputBuffer = new StringBuilder();
    XmlWriter output = TechnologicalKernel.Shared.CommonTools.CreateXmlWriter(true, outputBuffer);
    output.WriteStartElement("MBWriteMultipleRegistersResponse");
    TechnologicalKernel.Shared.CommonTools.CopyAnAttribute(fdtResult, output, "communicationReference", "communicationId");
    output.WriteEndElement();
    output.Flush();
    output.Close();

    return outputBuffer.ToString();
  }

  /// <summary>
  /// Builds ReadDeviceIdentificationReq, renaming readDeviceCode to readDeviceIdCode. objectId is
  /// copied under the same name.
  /// </summary>
  private string ToDeviceIdentificationReq(XmlReader ps3Request)
  {
    if (ps3Request.Name != "MBReadDeviceIdentificationRequest")
      ps3Request.ReadToFollowing("MBReadDeviceIdentificationRequest");

    StringBuilder outputBuffer = new StringBuilder();
    XmlWriter output = TechnologicalKernel.Shared.CommonTools.CreateXmlWriter(true, outputBuffer);
    TechnologicalKernel.Shared.CommonTools.StartBuffer(output, FDT_ROOT_ELT, O_MBCOM_SCHEMA
      , dataTypeSchemaNS, addressSchemaNS);
    output.WriteStartElement("ReadDeviceIdentificationReq");
    TechnologicalKernel.Shared.CommonTools.CopyAnAttribute(ps3Request, output, "connectionId", "communicationReference");
    // The input name readDeviceCode differs from the readDeviceIdCode name used by the response
    // conversion.
    TechnologicalKernel.Shared.CommonTools.CopyAnAttribute(ps3Request, output, "readDeviceCode", "readDeviceIdCode");
    TechnologicalKernel.Shared.CommonTools.CopyAnAttribute(ps3Request, output, "objectId", "objectId");
    output.WriteEndElement();

    TechnologicalKernel.Shared.CommonTools.CloseBuffer(output);

    
    return outputBuffer.ToString();
  }

  /// <summary>
  /// Copies the response header attributes, then adds one IdentificationObject child for each such
  /// start element found after the Rsp element.
  /// </summary>
  private string ToDeviceIdentificationRes(XmlReader fdtResponse)
  {
    if (fdtResponse.Name != "ReadDeviceIdentificationRsp")
      fdtResponse.ReadToFollowing("ReadDeviceIdentificationRsp");

    StringBuilder outputBuffer = new StringBuilder();
    XmlWriter output = TechnologicalKernel.Shared.CommonTools.CreateXmlWriter(true, outputBuffer);

    output.WriteStartElement("MBReadDeviceIdentificationResponse");
    // The header attributes are copied while the reader is still on ReadDeviceIdentificationRsp,
    // before the loop below moves it.
    TechnologicalKernel.Shared.CommonTools.CopyAnAttribute(fdtResponse, output, "communicationReference", "connectionId");
    TechnologicalKernel.Shared.CommonTools.CopyAnAttribute(fdtResponse, output, "readDeviceIdCode", "readDeviceIdCode");
    TechnologicalKernel.Shared.CommonTools.CopyAnAttribute(fdtResponse, output, "conformityLevel", "conformityLevel");
    TechnologicalKernel.Shared.CommonTools.CopyAnAttribute(fdtResponse, output, "moreFollows", "moreFollows");
    TechnologicalKernel.Shared.CommonTools.CopyAnAttribute(fdtResponse, output, "nextObjectId", "nextObjectId");
    TechnologicalKernel.Shared.CommonTools.CopyAnAttribute(fdtResponse, output, "numberOfObjects", "numberOfObjects");

    // The loop reads to the end of the input, so it collects IdentificationObject elements
    // anywhere after the response start, not only direct children. It leaves the reader exhausted.
    while (fdtResponse.Read())
    {
      if (fdtResponse.Name == "IdentificationObject" && fdtResponse.IsStartElement())
      {
        output.WriteStartElement("IdentificationObject");
        TechnologicalKernel.Shared.CommonTools.CopyAnAttribute(fdtResponse, output, "objectId", "objectId");
        TechnologicalKernel.Shared.CommonTools.CopyAnAttribute(fdtResponse, output, "objectValue", "objectValue");
        output.WriteEndElement();
      }
    }

    output.WriteEndElement();
    output.Flush();
    output.Close();

    return outputBuffer.ToString();
  }

  /// <summary>
  /// Wraps the opaque privateRequest payload in PrivateModbusReq and renames connectionId to
  /// communicationReference.
  /// </summary>
  private string ToPrivateRequestReq(XmlReader ps3Request)
  {
    if (ps3Request.Name != "MBPrivateRequest")
      ps3Request.ReadToFollowing("MBPrivateRequest");

    StringBuilder outputBuffer = new StringBuilder();
    XmlWriter output = TechnologicalKernel.Shared.CommonTools.CreateXmlWriter(true, outputBuffer);

    TechnologicalKernel.Shared.CommonTools.StartBuffer(output, FDT_ROOT_ELT, O_MBCOM_SCHEMA
      , dataTypeSchemaNS, addressSchemaNS);

    output.WriteStartElement("PrivateModbusReq");
    TechnologicalKernel.Shared.CommonTools.CopyAnAttribute(ps3Request, output, "connectionId", "communicationReference");
    TechnologicalKernel.Shared.CommonTools.CopyAnAttribute(ps3Request, output, "privateRequest", "privateRequest");
    output.WriteEndElement();

    TechnologicalKernel.Shared.CommonTools.CloseBuffer(output);

    
    return outputBuffer.ToString();
  }

  /// <summary>
  /// Returns the privateResponse payload unchanged with the connection reference renamed to
  /// connectionId.
  /// </summary>
  private string ToPrivateRequestRes(XmlReader fdtResponse)
  {
    if (fdtResponse.Name != "PrivateModbusRsp")
      fdtResponse.ReadToFollowing("PrivateModbusRsp");

    StringBuilder outputBuffer = new StringBuilder();
    XmlWriter output = TechnologicalKernel.Shared.CommonTools.CreateXmlWriter(true, outputBuffer);

    output.WriteStartElement("MBPrivateResponse");
    TechnologicalKernel.Shared.CommonTools.CopyAnAttribute(fdtResponse, output, "communicationReference", "connectionId");
    TechnologicalKernel.Shared.CommonTools.CopyAnAttribute(fdtResponse, output, "privateResponse", "privateResponse");
    output.WriteEndElement();
    output.Flush();
    output.Close();

    return outputBuffer.ToString();
  }

  /// <summary>
  /// Maps subFunction and data to diagnosticsSubFct and diagnosticsData. The connection reference
  /// comes from communicationId.
  /// </summary>
  private string ToDiagnosticReq(XmlReader ps3Request)
  {
    if (ps3Request.Name != "MBDiagnosticsRequest")
      ps3Request.ReadToFollowing("MBDiagnosticsRequest");

    StringBuilder outputBuffer = new StringBuilder();
    XmlWriter output = TechnologicalKernel.Shared.CommonTools.CreateXmlWriter(true, outputBuffer);

    TechnologicalKernel.Shared.CommonTools.StartBuffer(output, FDT_ROOT_ELT, O_MBCOM_SCHEMA
      , dataTypeSchemaNS, addressSchemaNS);

    output.WriteStartElement("DiagnosticsReq");
    TechnologicalKernel.Shared.CommonTools.CopyAnAttribute(ps3Request, output, "communicationId", "communicationReference");
    TechnologicalKernel.Shared.CommonTools.CopyAnAttribute(ps3Request, output, "subFunction", "diagnosticsSubFct");
    TechnologicalKernel.Shared.CommonTools.CopyAnAttribute(ps3Request, output, "data", "diagnosticsData");
    output.WriteEndElement();

    TechnologicalKernel.Shared.CommonTools.CloseBuffer(output);

    
    return outputBuffer.ToString();
  }

  /// <summary>
  /// Reverses the diagnostics names: diagnosticsSubFct becomes subFunction, and diagnosticsData
  /// becomes data.
  /// </summary>
  private string ToDiagnosticRes(XmlReader fdtResponse)
  {
    if (fdtResponse.Name != "DiagnosticsRsp")
      fdtResponse.ReadToFollowing("DiagnosticsRsp");

    StringBuilder outputBuffer = new StringBuilder();
    XmlWriter output = TechnologicalKernel.Shared.CommonTools.CreateXmlWriter(true, outputBuffer);
    output.WriteStartElement("MBDiagnosticsResponse");
    TechnologicalKernel.Shared.CommonTools.CopyAnAttribute(fdtResponse, output, "communicationReference", "communicationId");
    TechnologicalKernel.Shared.CommonTools.CopyAnAttribute(fdtResponse, output, "diagnosticsSubFct", "subFunction");
    // diagnosticsData is optional in the response, so it is copied only when present. The other
    // two copies do not check.
    TechnologicalKernel.Shared.CommonTools.CopyAnAttributeIfExists(fdtResponse, output, "diagnosticsData", "data");
    output.WriteEndElement();
    output.Flush();
    output.Close();

    return outputBuffer.ToString();
  }

  /// <summary>
  /// Reached through the table for ModbusExceptionRsp. The resulting MBErrorResponse carries only
  /// the exception code and no connection reference.
  /// </summary>
  private string ToModbusError(XmlReader fdtResponse)
  {
    if (fdtResponse.Name != "ModbusExceptionRsp")
      fdtResponse.ReadToFollowing("ModbusExceptionRsp");

    StringBuilder outputBuffer = new StringBuilder();
    XmlWriter output = TechnologicalKernel.Shared.CommonTools.CreateXmlWriter(true, outputBuffer);

    output.WriteStartElement("MBErrorResponse");
    TechnologicalKernel.Shared.CommonTools.CopyAnAttribute(fdtResponse, output, "modbusExceptionCode", "modbusExceptionCode");
    output.WriteEndElement();
    output.Flush();
    output.Close();

    return outputBuffer.ToString();
  }

  #endregion
}
}
