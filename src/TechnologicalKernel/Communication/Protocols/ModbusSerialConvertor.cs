/*
 * Converts Modbus serial messages between an internal PS3 XML format and FDT XML, in both
 * directions. PS3 requests become FDT documents opened with CommonTools.StartBuffer and closed
 * with CloseBuffer, under an FDT root that declares the datatype and address namespaces. FDT
 * responses become flat PS3 elements with no root or namespace declarations. Connect, disconnect
 * and abort have their own public methods. Every other transaction goes through
 * ToFdtTransactionRequest or ToPs3TransactionResponse, which read the name of the current element
 * and dispatch through the transactionConvertors table filled by the constructor. Each converter
 * reads attributes from a forward-only XmlReader and returns a new string built by its own writer.
 */
namespace TechnologicalKernel.Communication.Protocols
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using System.IO;
    using System.Xml;
    using TechnologicalKernel.Shared;
    using CommonTools.IO;

    /// <summary>
    /// Implements IProtocolConvertor for one protocol, identified by protocolId. Instances keep no
    /// per-message state, so each call builds its output from scratch with its own StringBuilder
    /// and XmlWriter.
    /// </summary>
    internal class ModbusSerialConvertor : IProtocolConvertor
    {
        /// <summary>
        /// Signature shared by every per-transaction converter. Each takes a reader positioned on,
        /// or before, the element it converts, and returns the converted XML text.
        /// </summary>
        private delegate string TransactionConvertor(XmlReader argument);
        /// <summary>
        /// Supplies DataFolderAbsolutePath, which locates the XSD files. It also supplies
        /// DataFolderZipped, which decides whether those schemas are attached to incoming readers.
        /// </summary>
        private readonly FilesManager filesManager;
        /// <summary>
        /// Written as the systemTag attribute of every FDT ConnectRequest built by
        /// ToFdtConnectionRequest.
        /// </summary>
        private readonly string systemTag;
        private ModbusSerialProtocol protocol;
        /// <summary>
        /// Keyed by the qualified element name (XmlReader.Name, which includes any prefix). Both
        /// PS3 request names and FDT response names are keys, so one table serves both directions.
        /// A prefixed element such as mb:ReadHoldingRegistersRsp would not match its key.
        /// </summary>
        private Dictionary<String, TransactionConvertor> transactionConvertors;
        /*Data types for attribute contents */
        private const string protocolId = "59629a40-285f-11db-a98b-0800200c9a66";
        /// <summary>
        /// Root element name passed to StartBuffer for every FDT request document built here and
        /// for the device identification result.
        /// </summary>
        private const string FDT_ROOT_ELT = "FDT";
        /* Namespace for FDT datatypes */
        private const string _NS_FDT_PREFIX = "fdt";
        /// <summary>
        /// The systemTag and busCategory attributes are written in this namespace URI. The writer
        /// uses whatever prefix is bound to it in scope, or generates one if none is.
        /// </summary>
        private const string _NS_FDT_DATATYPES_SCHEMA = "x-schema:FDTDataTypesSchema.xml";
        /* Namespace for Modbus Device Type Ident */
        private const string O_MBDEVICE_SCHEMA = "x-schema:FDTModbusDeviceTypeIdentSchema.xml";
        /// <summary>
        /// Passed to StartBuffer in the position where the communication methods pass
        /// O_MBCOM_SCHEMA, so device identification output gets a different namespace on its root.
        /// </summary>
        private const string O_DEVICE_TYPE_IDENT_NS = "x-schema:DTMDeviceTypeIdentSchema.xml";
        /// <summary>
        /// Prefix paired with O_MBDEVICE_SCHEMA for the DeviceIdentifications and
        /// DeviceIdentification elements in FromPS3DeviceIdentificationToFdt.
        /// </summary>
        private const string O_MBDEVICE_PREFIX = "mbdevice";
        /* Namespace for Modbus Ident */
        private const string O_MBIDENT_SCHEMA = "x-schema:FDTModbusIdentSchema.xml";
        /* Namespace for Modbus Address */
        private const string O_MBADRESS_SCHEMA = "x-schema:FDTModbusAddressSchema.xml";
        /* Namespace for Modbus Communication */
        private const string O_MBCOM_SCHEMA = "x-schema:FDTModbusCommunicationSchema.xml";
        /// <summary>
        /// Prefix paired with O_MBIDENT_SCHEMA. The identification attributes and RegExpr elements
        /// are written in that namespace.
        /// </summary>
        private const string O_MBIDENT_PREFIX = "mbident";
        /// <summary>
        /// The literal prefix "mb" also appears in the "mb:ModbusSerial" search in
        /// ToPs3ConnectionInfo and in the xmlns declaration in AppendConnectionInfo. Changing it
        /// here alone would break those matches.
        /// </summary>
        private const string O_MBADRESS_PREFIX = "mb";
        /// <summary>
        /// Prefix and namespace pair passed to StartBuffer by every FDT request builder, so the
        /// datatype namespace is declared on the FDT root.
        /// </summary>
        private readonly KeyValuePair<string, string> dataTypeSchemaNS = new KeyValuePair<string, string>(_NS_FDT_PREFIX, _NS_FDT_DATATYPES_SCHEMA);
        /// <summary>
        /// Address namespace pair, declared on the FDT root alongside dataTypeSchemaNS so that
        /// ModbusSerial and other address elements can use the mb prefix.
        /// </summary>
        private readonly KeyValuePair<string, string> addressSchemaNS = new KeyValuePair<string, string>(O_MBADRESS_PREFIX, O_MBADRESS_SCHEMA);

        /// <summary>
        /// Stores the collaborators and fills the dispatch table. Dictionary.Add throws on a
        /// duplicate key, so each element name can be registered only once.
        /// </summary>
        public ModbusSerialConvertor(ModbusSerialProtocol protocol, FilesManager filesManager, string systemTag) {
            this.filesManager = filesManager;
            this.systemTag = systemTag;
            this.protocol = protocol;
            // Link between ps3 preambles and methods to perform conversion
            transactionConvertors = new Dictionary<string, ModbusSerialConvertor.TransactionConvertor>();
            // Entries come in request/response pairs. Keys starting with MB are PS3 requests going
            // to FDT, and keys ending in Rsp are FDT responses going back to PS3.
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
            // Dispatch follows the element actually received, not the request that was sent. An
            // FDT exception reply to any request is therefore turned into an MBErrorResponse
            // instead of the expected response.
            transactionConvertors.Add("ModbusExceptionRsp", new TransactionConvertor(ToModbusError));
        }

        /// <summary>
        /// Generates FDT IdentificationObject from a Modbus read device identification response.
        /// </summary>
        /// <param name="ps3DeviceIdentification">PS3 device identification data as a string</param>
        /// <returns>FDT IdObject result as a string</returns>
        public string FromPS3DeviceIdentificationToFdt(string ps3DeviceIdentification)
        {
            // Namespace pairs used only for device identification output. They are declared on the
            // FDT root next to dataTypeSchemaNS.
            KeyValuePair<string, string> devTypeIdentMetaData = new KeyValuePair<string, string>(O_MBDEVICE_PREFIX, O_MBDEVICE_SCHEMA);
            KeyValuePair<string, string> devIdentMetaData = new KeyValuePair<string, string>(O_MBIDENT_PREFIX, O_MBIDENT_SCHEMA);
            StringBuilder output = new StringBuilder();
            // The reader is created over the input string, with the GetSupportedDevicesByModbusRet
            // schema found under the data folder.
            XmlReader inputReader = CommonTools.CreateXmlReader(filesManager, ps3DeviceIdentification, true, true, true, Path.Combine(filesManager.DataFolderAbsolutePath, "./data/Schemas/DtmFmk/Interface_DD_TL/DDTechnoInt/Services/Internal/App/GetSupportedDevicesByModbusRet.xsd"));
            XmlWriter outputWriter = CommonTools.CreateXmlWriter(true, output);

            // If the root element is absent, nothing is written and the XmlException in the else
            // branch is thrown.
            if (inputReader.ReadToFollowing("GetSupportedDevicesByModbusRet"))
            {
                // Writes beginning of FDT result and identifies necessary namespaces
                CommonTools.StartBuffer(outputWriter, FDT_ROOT_ELT, O_DEVICE_TYPE_IDENT_NS, dataTypeSchemaNS, devTypeIdentMetaData, devIdentMetaData);
                // Produces the nesting DeviceIdentifications > DeviceIdentification. Both elements
                // are in O_MBDEVICE_SCHEMA, and the support level attribute is fixed to
                // specificSupport.
                outputWriter.WriteStartElement("DeviceIdentifications", O_MBDEVICE_SCHEMA);
                outputWriter.WriteStartElement("DeviceIdentification", O_MBDEVICE_SCHEMA);
                outputWriter.WriteAttributeString("idDTMSupportLevel", O_MBIDENT_SCHEMA, "specificSupport");
                // Writes device data in different output 
                BuildBusProtocolNode(outputWriter);
                BuildProtocolVersion(outputWriter);
                // The reader only moves forward, so VendorName, ProductCode and MajorMinorRevision
                // must appear in that order. If one is missing or out of order, ReadToFollowing
                // runs to end of input, LocalName stops matching, and the next Build method throws
                // XmlException.
                inputReader.ReadToFollowing("VendorName");
                BuildManufacturer(outputWriter, inputReader);
                inputReader.ReadToFollowing("ProductCode");
                BuildProductCode(outputWriter, inputReader);
                inputReader.ReadToFollowing("MajorMinorRevision");
                BuildSoftwareRevision(outputWriter, inputReader);

                // Writes end of FDT result
                outputWriter.WriteEndElement();
                // Closes DeviceIdentification and then DeviceIdentifications, in the reverse of
                // the order they were opened.
                outputWriter.WriteEndElement();
            } else
            {
                throw new XmlException("Cannot find the 'GetSupportedDevicesByModbusRet' element.");
            }
            // Paired with the StartBuffer call above. The returned string is only complete after
            // this call.
            CommonTools.CloseBuffer(outputWriter);
            return output.ToString();
        }

        /// <summary>
        /// Writes an empty element carrying a single namespaced attribute. For example,
        /// BuildBusProtocolNode produces IdBusProtocol with protocolName="protocol_Modbus" in the
        /// mbident namespace.
        /// </summary>
        private void WriteOneElementWithOneAttribute(XmlWriter outputWriter, string elementName, string elementNs, string attributeName, string attributNs, string attributeValue)
        {
            outputWriter.WriteStartElement(elementName, elementNs);
            outputWriter.WriteAttributeString(attributeName, attributNs, attributeValue);
            outputWriter.WriteEndElement();
        }

        /// <summary>
        /// Emits the fixed IdBusProtocol entry. It needs no reader.
        /// </summary>
        private void BuildBusProtocolNode(XmlWriter outputWriter)
        {
            WriteOneElementWithOneAttribute(outputWriter, "IdBusProtocol", O_MBDEVICE_SCHEMA, "protocolName", O_MBIDENT_SCHEMA, "protocol_Modbus");
        }

        private void BuildProtocolVersion(XmlWriter outputWriter)
        {
            // The version value 1.1a is a literal, so every identification result carries the same
            // protocol version.
            WriteOneElementWithOneAttribute(outputWriter, "IdBusProtocolVersion", O_MBDEVICE_SCHEMA, "protocolVersion", O_MBIDENT_SCHEMA, "1.1a");
        }

        /// <summary>
        /// Precondition: the reader is on VendorName. It then reads one node ahead, which must be a
        /// Value or a RegExpr child. If it is neither, nothing is written for the manufacturer and
        /// no error is raised.
        /// </summary>
        private void BuildManufacturer(XmlWriter outputWriter, XmlReader inputReader)
        {
            if (inputReader.LocalName != "VendorName")
            {
                throw new XmlException("The inputReader parameter must be positionned on the 'VendorName' element.");
            }
            inputReader.Read();
            // Compares the qualified Name here, while BuildProductCode and BuildSoftwareRevision
            // compare LocalName. A prefixed Value child therefore takes neither branch here.
            if (inputReader.Name == "Value")
            {
                // ReadElementContentAsString returns the text and moves the reader past the Value
                // end tag, ready for the next ReadToFollowing.
                string vendorName = inputReader.ReadElementContentAsString();
                WriteOneElementWithOneAttribute(outputWriter, "IdManufacturer", O_MBDEVICE_SCHEMA, "vendorName", O_MBIDENT_SCHEMA, vendorName);
            }
            else if (inputReader.Name == "RegExpr")
            {
                // For a pattern instead of a literal value, the RegExpr element is copied inside
                // IdManufacturer instead of writing a vendorName attribute.
                outputWriter.WriteStartElement("IdManufacturer", O_MBDEVICE_SCHEMA);
                CopyMBRegExpr(inputReader, outputWriter);
                outputWriter.WriteEndElement();
            }
        }

        /// <summary>
        /// Same scheme as BuildManufacturer for the product code. It writes IdTypeID with a
        /// productCode attribute, or wraps a copied RegExpr.
        /// </summary>
        private void BuildProductCode(XmlWriter outputWriter, XmlReader inputReader)
        {
            if (inputReader.LocalName != "ProductCode")
            {
                throw new XmlException("The inputReader parameter must be positionned on the 'ProductCode' element.");
            }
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
        /// Same scheme for the revision. It writes IdSoftwareRevision with majorMinorRevision, or
        /// wraps a copied RegExpr.
        /// </summary>
        private void BuildSoftwareRevision(XmlWriter outputWriter, XmlReader inputReader)
        {
            if (inputReader.LocalName != "MajorMinorRevision")
            {
                throw new XmlException("The inputReader parameter must be positionned on the 'MajorMinorRevision' element.");
            }
            inputReader.Read();
            if (inputReader.LocalName == "Value")
            {
                string softwareRevision = inputReader.ReadElementContentAsString();
                WriteOneElementWithOneAttribute(outputWriter, "IdSoftwareRevision", O_MBDEVICE_SCHEMA, "majorMinorRevision", O_MBIDENT_SCHEMA, softwareRevision);
            }
            else if (inputReader.LocalName == "RegExpr")
            {
                outputWriter.WriteStartElement("IdSoftwareRevision", O_MBDEVICE_SCHEMA);
                CopyMBRegExpr(inputReader, outputWriter);
                outputWriter.WriteEndElement();
            }
        }

        /// <summary>
        /// Rewrites the source RegExpr into the mbident namespace, carrying over its match and
        /// nomatch attributes. The check uses the qualified Name, so a prefixed RegExpr is
        /// rejected.
        /// </summary>
        private void CopyMBRegExpr(XmlReader source, XmlWriter destination)
        {
            if (source.Name != "RegExpr")
            {
                throw new XmlException("Source must be positionned on the 'RegExpr' element.");
            }
            destination.WriteStartElement("RegExpr", O_MBIDENT_SCHEMA);
            CommonTools.CopyAnAttributeIfExists(source, destination, "match", "match");
            CommonTools.CopyAnAttributeIfExists(source, destination, "nomatch", "nomatch");
            destination.WriteEndElement();
        }

        /// <summary>
        /// Gives the identifier of the protocol managed by this convertor.
        /// </summary>
        /// <returns>Protocol identifier</returns>
        public string GetManagedProtocolId()
        {
            // The same constant is written as busCategory by AppendConnectionInfo.
            return protocolId;
        }

        /// <summary>
        /// Generates FDT MBConnectRequest from a PS3 MBConnectRequest.
        /// </summary>
        /// <param name="ps3ComRequest">PS3 ComRequest from which the FDT MBConnectRequest will be generated</param>
        /// <returns></returns>
        public string ToFdtConnectionRequest(XmlReader ps3ComRequest) {
            // The schema directory is named by the same identifier as protocolId.
            string xsdFile = Path.Combine(this.filesManager.DataFolderAbsolutePath, "./data/Schemas/DtmFmk/Interface_DD_TL/DDTechnoInt/Services/External/Comm/59629a40-285f-11db-a98b-0800200c9a66/MBConnectRequest.xsd");
            //xsd validation when XmlDocument is not zipped
            if (!filesManager.DataFolderZipped) {
                //xsd validation
                if (ps3ComRequest.Settings != null) {
                    ps3ComRequest.Settings.Schemas.Add(null, xsdFile);
                }
            }

            // Points on the root element and recovers data 
            if (ps3ComRequest.Name != "MBConnectRequest") {
                ps3ComRequest.ReadToFollowing("MBConnectRequest");
            }            
            // If the element was never found, GetAttribute returns null and the slaveAddress
            // attribute is written empty.
            string address = ps3ComRequest.GetAttribute("address");
            StringBuilder outputBuilder = new StringBuilder();
            XmlWriter outputWriter = CommonTools.CreateXmlWriter(true, outputBuilder);
            // Generated content
            CommonTools.StartBuffer(outputWriter, FDT_ROOT_ELT, O_MBCOM_SCHEMA, dataTypeSchemaNS, addressSchemaNS );
            outputWriter.WriteStartElement("ConnectRequest");
            // ConnectRequest itself is written without a namespace argument. Only its systemTag
            // attribute is placed in the datatypes namespace.
            outputWriter.WriteAttributeString("systemTag", _NS_FDT_DATATYPES_SCHEMA, systemTag);
            outputWriter.WriteStartElement("ModbusSerial", O_MBADRESS_SCHEMA);
            // The PS3 address attribute becomes slaveAddress on ModbusSerial. For example,
            // address="12" is written as slaveAddress="12".
            outputWriter.WriteAttributeString("slaveAddress", address);
            outputWriter.WriteEndElement();
            outputWriter.WriteEndElement();
            CommonTools.CloseBuffer(outputWriter);
            return outputBuilder.ToString();
        }

        /// <summary>
        /// Generates an MBConnectResponse from an FDT ConnectResponse.
        /// </summary>
        /// <param name="fdtComResponse">FDT ConnectResponse from whcih the MBConnectResponse will be builded</param>
        /// <returns>PS3 ConnectResponse formated as a string</returns>
        public string ToPs3ConnectionResponse(XmlReader fdtComResponse)
                    {
            // Unlike the other converters, this one always searches forward, so the reader must be
            // positioned before ConnectResponse. If no ConnectResponse is found, it returns an
            // empty string instead of building a response.
            Boolean found = fdtComResponse.ReadToFollowing("ConnectResponse");
            if (!found)
            {
                return "";
            }
            // The FDT communicationReference becomes the PS3 connectionId that later PS3 requests
            // send back.
            string handle = fdtComResponse.GetAttribute("communicationReference");
            StringBuilder outputBuilder = new StringBuilder();
            XmlWriter outputWriter = CommonTools.CreateXmlWriter(true, outputBuilder);
            outputWriter.WriteStartElement("MBConnectResponse");
            outputWriter.WriteAttributeString("connectionId", handle);
            outputWriter.WriteEndElement();
            // PS3 responses have no StartBuffer root. The bare element is finished by Flush and
            // Close, which push it into the StringBuilder.
            outputWriter.Flush();
            outputWriter.Close();
            return outputBuilder.ToString();
        }

        /// <summary>
        /// Generates an FDT transaction request from a PS3 transaction request.
        /// </summary>
        /// <param name="ps3ComRequest">PS3 ComRequest from which the FDT request will be generated</param>
        /// <returns>FDT transaction request</returns>
        public string ToFdtTransactionRequest(XmlReader ps3ComRequest)
        {
            string toFind = null;
            bool canRead = true;
            // IsStartElement first moves over whitespace, comments and the declaration. The loop
            // reads further while the content node is not a start tag, stopping at the first
            // element or at end of input.
            while (!ps3ComRequest.IsStartElement() & canRead) { canRead = ps3ComRequest.Read(); }
            toFind = ps3ComRequest.Name;
            // The indexer throws KeyNotFoundException if the element name is not a registered key.
            // This includes end of input, where Name is empty.
            return transactionConvertors[toFind](ps3ComRequest);
        }

        /// <summary>
        /// Generates a PS3 transaction response from an FDT transaction response.
        /// </summary>
        /// <param name="fdtComRequest">FDT transaction responde</param>
        /// <returns>PS3 transaction response formated as a string</returns>
        public string ToPs3TransactionResponse(XmlReader fdtComRequest)
        {
            string toFind = null;
            bool canRead = true;
            // ReadStartElement consumes the wrapping root element and throws XmlException if the
            // reader is not on an element. For example, for a ReadHoldingRegistersRsp child inside
            // an FDT root, the dispatch key becomes ReadHoldingRegistersRsp.
            fdtComRequest.ReadStartElement();
            while (!fdtComRequest.IsStartElement() & canRead) { canRead = fdtComRequest.Read(); }
            toFind = fdtComRequest.Name;
            return transactionConvertors[toFind](fdtComRequest);
        }

        /// <summary>
        /// Appends information to a generated FdtConfConnection such as another protocol would have done (as Fieldbus).
        /// </summary>
        /// <param name="outputWriter">Writer used to build the FdtConfConnection</param>
        /// <param name="ps3Information">Information recover from the PS3 internal structure using the projectHandle</param>
        public void AppendConnectionInfo(XmlWriter outputWriter, System.Xml.XmlReader ps3Information)
        {
            // Takes the first MBAddress after the current position. If there is none,
            // modbusAddress is null and both slaveAddress attributes are written empty.
            ps3Information.ReadToFollowing("MBAddress");
            string modbusAddress = ps3Information.GetAttribute("address");

            // Writes bus addresses
            outputWriter.WriteStartElement("BusInformation");
            // The busCategory value is protocolId. ToPs3ConnectionInfo later reads it back into
            // the PS3 protocolId attribute.
            outputWriter.WriteAttributeString("busCategory", _NS_FDT_DATATYPES_SCHEMA, protocolId);
            outputWriter.WriteStartElement("SlaveAddress");
            // The same address is written twice: once in the generic SlaveAddress element and once
            // in the ModbusSerial element below.
            outputWriter.WriteAttributeString("slaveAddress", modbusAddress);
            outputWriter.WriteEndElement();
            outputWriter.WriteStartElement("UserDefinedBus");
            // Declares the mb prefix on UserDefinedBus, so ModbusSerial is written as
            // mb:ModbusSerial. That literal name is what ToPs3ConnectionInfo searches for.
            outputWriter.WriteAttributeString("xmlns", O_MBADRESS_PREFIX, null, O_MBADRESS_SCHEMA);
            outputWriter.WriteStartElement("ModbusSerial", O_MBADRESS_SCHEMA);
            outputWriter.WriteAttributeString("slaveAddress", modbusAddress);
            outputWriter.WriteEndElement();
            outputWriter.WriteEndElement();
            // Closes UserDefinedBus and then BusInformation. The caller's outer elements stay open
            // in outputWriter.
            outputWriter.WriteEndElement();
        }

        /// <summary>
        /// Indicates if communication with FDT process channels should be done.
        /// </summary>
        /// <returns>true if communication with FDT should be done, false otherwise</returns>
        public Boolean SupportsProcessChannel()
        {
            // Returning false signals that this protocol has no process channels. The channel
            // members below return empty results accordingly.
            return false;
        }

        public void AppendChannelReference(XmlWriter writer){}
        /// <summary>
        /// A new empty dictionary is returned on each call, so callers may modify it without
        /// affecting later calls.
        /// </summary>
        public Dictionary<string, string> GetChannels(){
            return new Dictionary<string,string>();
        }
        public string GetBasicChannelParameter(string channelId)
        { 
            return String.Empty;
        }

        /// <summary>
        /// Geberates a PS3 ConnectionInfo from an FDT one.
        /// </summary>
        /// <param name="fdtConnectionInfo">FDT ConnectionInfo from which the PS3 ConnectionInfo will be generated</param>
        /// <returns>PS3 ConnectionInfo as a string</returns>
        public string ToPs3ConnectionInfo(XmlReader fdtConnectionInfo)
        {

            // Reads one node, expecting to land on the element carrying busCategory. The attribute
            // is looked up by its qualified name, so the input must use the fdt prefix.
            fdtConnectionInfo.Read();
            // This local hides the protocolId constant. The value written out comes from the
            // input, not from the constant.
            String protocolId = fdtConnectionInfo.GetAttribute("fdt:busCategory");
            // Matches by literal qualified name. This works with input shaped like
            // AppendConnectionInfo's output, which binds the mb prefix.
            fdtConnectionInfo.ReadToFollowing("mb:ModbusSerial");
            StringBuilder output = new StringBuilder();
            XmlWriter outputWriter = CommonTools.CreateXmlWriter(true, output);
            // The attributes written next land on MBAddress, so StartBuffer leaves that element's
            // start tag open.
            CommonTools.StartBuffer(outputWriter, "MBAddress", null);
            outputWriter.WriteAttributeString("protocolId", protocolId);
            // Renames slaveAddress to address, mirroring the address-to-slaveAddress mapping in
            // AppendConnectionInfo.
            Shared.CommonTools.CopyAnAttribute(fdtConnectionInfo, outputWriter, "slaveAddress", "address");
            CommonTools.CloseBuffer(outputWriter);
            return output.ToString();
        }

        /// <summary>
        /// Generates FDT MBDisconnectRequest from a PS3 MBDisconnectRequest.
        /// </summary>
        /// <param name="ps3DisconnectRequest">PS3 ComRequest from which the FDT MBDisconnectRequest will be generated</param>
        /// <returns>FDT MBDisconnectRequest</returns>
        public string ToFdtDisconnectionRequest(XmlReader ps3DisconnectRequest)
        {
            // Uses the same folder and the same zipped-folder condition as ToFdtConnectionRequest,
            // with the disconnect schema.
            string xsdFile = Path.Combine(this.filesManager.DataFolderAbsolutePath, "./data/Schemas/DtmFmk/Interface_DD_TL/DDTechnoInt/Services/External/Comm/59629a40-285f-11db-a98b-0800200c9a66/MBDisconnectRequest.xsd");
            // xsd validation when XmlDocument is not zipped
            if (!filesManager.DataFolderZipped) {
                //get xsd
                if (ps3DisconnectRequest.Settings != null) {
                    ps3DisconnectRequest.Settings.Schemas.Add(null, xsdFile);
                }
                
            }

            // Points on the root element and recovers data 
            if (ps3DisconnectRequest.Name != "MBDisconnectRequest") {
                ps3DisconnectRequest.ReadToFollowing("MBDisconnectRequest");
            }



            // The PS3 connectionId becomes the FDT communicationReference identifying which
            // connection to close.
            String handle = ps3DisconnectRequest.GetAttribute("connectionId");
            StringBuilder outputBuilder = new StringBuilder();
            XmlWriter outputWriter = CommonTools.CreateXmlWriter(true, outputBuilder);

            // Generated content
            CommonTools.StartBuffer(outputWriter, FDT_ROOT_ELT, O_MBCOM_SCHEMA, dataTypeSchemaNS, addressSchemaNS);
            outputWriter.WriteStartElement("DisconnectRequest");
            outputWriter.WriteAttributeString("communicationReference", handle);
            outputWriter.WriteEndElement();
            CommonTools.CloseBuffer(outputWriter);
            return outputBuilder.ToString();
        }

        /// <summary>
        /// Generates an MBDisconnectResponse from an FDT DisconnectResponse.
        /// </summary>
        /// <param name="fdtComResponse">FDT ConnectResponse from whcih the MBDisconnectResponse will be builded</param>
        /// <returns>PS3 MBDisconnectResponse formated as a string</returns>
        public string ToPs3DisconnectionResponse(XmlReader fdtComResponse)
                    {
            // Unlike ToPs3ConnectionResponse, this accepts a reader already on the response
            // element. It also does not stop when the element is missing; the handle is then null
            // and connectionId is written empty.
            if (fdtComResponse.Name != "DisconnectResponse")
            {
                fdtComResponse.ReadToFollowing("DisconnectResponse");
            }
            string handle = fdtComResponse.GetAttribute("communicationReference");

            StringBuilder outputBuilder = new StringBuilder();
            XmlWriter outputWriter = CommonTools.CreateXmlWriter(true, outputBuilder);
            outputWriter.WriteStartElement("MBDisconnectResponse");
            outputWriter.WriteAttributeString("connectionId", handle);
            outputWriter.WriteEndElement();
            outputWriter.Flush();
            outputWriter.Close();
            return outputBuilder.ToString();
        }

        /// <summary>
        /// Generates FDT abort request from a PS3 MBAbortRequest.
        /// </summary>
        /// <param name="ps3Request"></param>
        /// <returns></returns>
        public string ToAbortRequest(XmlReader ps3Request)
        {
            // The PS3 abort is turned into an FDT Abort element, opened by StartBuffer, with
            // connectionId renamed to communicationReference.
            if (ps3Request.Name != "MBAbortRequest")
            {
                ps3Request.ReadToFollowing("MBAbortRequest");
            }

            StringBuilder outputBuilder = new StringBuilder();
            XmlWriter outputWriter = CommonTools.CreateXmlWriter(true, outputBuilder);

            CommonTools.StartBuffer(outputWriter, "Abort", O_MBCOM_SCHEMA);
            CommonTools.CopyAnAttribute(ps3Request, outputWriter, "connectionId", "communicationReference");
            // Output is finished by Flush and Close instead of CloseBuffer.
            outputWriter.Flush();
            outputWriter.Close();
            return outputBuilder.ToString();
        }

        /// <summary>
        /// Generates FDT MBReadHoldingRegistersRequest from a PS3 MBReadHoldingRegistersRequest.
        /// </summary>
        /// <param name="ps3Request">PS3 Request</param>
        /// <returns>FDT ReadHoldingRegistersReq</returns>
        private string ToReadHoldingRegistersReq(XmlReader ps3Request)
        {
            // Each transaction converter first ensures the reader is on its own element. Dispatch
            // usually leaves it there already, so ReadToFollowing runs only when the converter is
            // entered from further back.
            if (ps3Request.Name != "MBReadHoldingRegistersRequest")
            {
                ps3Request.ReadToFollowing("MBReadHoldingRegistersRequest");
            }
            StringBuilder outputBuilder = new StringBuilder();
            XmlWriter outputWriter = CommonTools.CreateXmlWriter(true, outputBuilder);
            // The attributes are read before any writing. A missing attribute yields null and
            // becomes an empty attribute in the request.
            String startAddress = ps3Request.GetAttribute("startAddress");
            String quantity = ps3Request.GetAttribute("quantity");
            String handle = ps3Request.GetAttribute("connectionId");

            CommonTools.StartBuffer(outputWriter, FDT_ROOT_ELT, O_MBCOM_SCHEMA, dataTypeSchemaNS, addressSchemaNS);
            outputWriter.WriteStartElement("ReadHoldingRegistersReq");
            outputWriter.WriteAttributeString("communicationReference", handle);
            outputWriter.WriteAttributeString("startAddress", startAddress);
            // The attributes keep their PS3 names except the handle, so startAddress="0"
            // quantity="4" pass through unchanged.
            outputWriter.WriteAttributeString("quantity", quantity);
            outputWriter.WriteEndElement();
            CommonTools.CloseBuffer(outputWriter);
            return outputBuilder.ToString();
        }

        /// <summary>
        /// Generates an MBReadHoldingRegistersResponse from a FDT ReadHoldingRegistersRsp.
        /// </summary>
        /// <param name="fdtResponse">FDT transaction response</param>
        /// <returns>MBReadHoldingRegistersResponse formated as a string</returns>
        private string ToReadHoldingRegistersRes(XmlReader fdtResponse)
        {
            if (fdtResponse.Name != "ReadHoldingRegistersRsp")
            {
                fdtResponse.ReadToFollowing("ReadHoldingRegistersRsp");
            }
            StringBuilder outputBuilder = new StringBuilder();
            XmlWriter outputWriter = CommonTools.CreateXmlWriter(true, outputBuilder);
            outputWriter.WriteStartElement("MBReadHoldingRegistersResponse");
            // Renames communicationReference to connectionId and registerValues to value, which is
            // where the PS3 side expects the read registers.
            CommonTools.CopyAnAttribute(fdtResponse, outputWriter, "communicationReference", "connectionId");
            CommonTools.CopyAnAttribute(fdtResponse, outputWriter, "registerValues", "value");            
            outputWriter.WriteEndElement();
            outputWriter.Flush();
            outputWriter.Close();
            return outputBuilder.ToString();
        }

        /// <summary>
        /// Generates FDT MBWriteSingleRegisterRequest from a PS3 MBWriteSingleRegisterRequest.
        /// </summary>
        /// <param name="ps3request">PS3 Request</param>
        /// <returns>FDT WriteSingleRegisterReq</returns>
        private string ToWriteSingleRegisterReq(XmlReader ps3request)
        {
            if (ps3request.Name != "MBWriteSingleRegisterRequest")
            {
                ps3request.ReadToFollowing("MBWriteSingleRegisterRequest");
            }           
            StringBuilder outputBuilder = new StringBuilder();
            XmlWriter outputWriter = CommonTools.CreateXmlWriter(true, outputBuilder);
            
            CommonTools.StartBuffer(outputWriter, FDT_ROOT_ELT, O_MBCOM_SCHEMA, dataTypeSchemaNS, addressSchemaNS);
            outputWriter.WriteStartElement("WriteSingleRegisterReq");
            // This request takes its handle from communicationId rather than connectionId, and the
            // matching response returns it as communicationId.
            CommonTools.CopyAnAttribute(ps3request, outputWriter, "communicationId", "communicationReference");
            // Renames address to outputAddress and value to singleRegister.
            CommonTools.CopyAnAttribute(ps3request, outputWriter, "address", "outputAddress");
            CommonTools.CopyAnAttribute(ps3request, outputWriter, "value", "singleRegister");
            outputWriter.WriteEndElement();
            CommonTools.CloseBuffer(outputWriter);
            return outputBuilder.ToString();
        }

        /// <summary>
        /// Generates an MBWriteSingleRegisterResponse from an FDT WriteSingleRegisterRsp.
        /// </summary>
        /// <param name="fdtResult">FDT transaction result</param>
        /// <returns>MBWriteSingleRegisterResponse formated as a string</returns>
        private string ToWriteSingleRegisterRes(XmlReader fdtResult)
        {
            if (fdtResult.Name != "WriteSingleRegisterRsp")
            {
                fdtResult.ReadToFollowing("WriteSingleRegisterRsp");
            }
            StringBuilder outputBuilder = new StringBuilder();
            XmlWriter outputWriter = CommonTools.CreateXmlWriter(true, outputBuilder);
            outputWriter.WriteStartElement("MBWriteSingleRegisterResponse");
            // Only the handle is carried back. The written value is not echoed into the PS3
            // response.
            CommonTools.CopyAnAttribute(fdtResult, outputWriter, "communicationReference","communicationId");
            outputWriter.WriteEndElement();
            outputWriter.Flush();
            outputWriter.Close();
            return outputBuilder.ToString();
        }

        /// <summary>
        /// Generates FDT MBWriteMultipleRegistersRequest from a PS3 MBWriteMultipleRegistersRequest.
        /// </summary>
        /// <param name="ps3request">PS3 Request</param>
        /// <returns>FDT WriteMultipleRegistersReq</returns>
        private string ToWriteMultipleRegistersReq(XmlReader ps3request)
        {
            if (ps3request.Name != "MBWriteMultipleRegistersRequest")
            {
                ps3request.ReadToFollowing("MBWriteMultipleRegistersRequest");
            }
            StringBuilder outputBuilder = new StringBuilder();
            XmlWriter outputWriter = CommonTools.CreateXmlWriter(true, outputBuilder);
            CommonTools.StartBuffer(outputWriter, FDT_ROOT_ELT, O_MBCOM_SCHEMA, dataTypeSchemaNS, addressSchemaNS);
            outputWriter.WriteStartElement("WriteMultipleRegistersReq");
            CommonTools.CopyAnAttribute(ps3request, outputWriter, "communicationId", "communicationReference");
            // Renames startAddress to outputAddress and value to registerValues, the same
            // attribute name that read-holding-registers responses use.
            CommonTools.CopyAnAttribute(ps3request, outputWriter, "startAddress", "outputAddress");
            CommonTools.CopyAnAttribute(ps3request, outputWriter, "value", "registerValues");
            outputWriter.WriteEndElement();
            CommonTools.CloseBuffer(outputWriter);
            return outputBuilder.ToString();
        }

        /// <summary>
        /// Generates an MBWriteMultipleRegistersResponse from an FDT WriteMultipleRegistersRsp.
        /// </summary>
        /// <param name="fdtResult">FDT transaction result</param>
        /// <returns>MBWriteMultipleRegistersResponse formated as a string</returns>
        private string ToWriteMultipleRegistersRes(XmlReader fdtResult)
        {
            if (fdtResult.Name != "WriteMultipleRegistersRsp")
            {
                fdtResult.ReadToFollowing("WriteMultipleRegistersRsp");
            }
            StringBuilder outputBuilder = new StringBuilder();
            XmlWriter outputWriter = CommonTools.CreateXmlWriter(true, outputBuilder);
            outputWriter.WriteStartElement("MBWriteMultipleRegistersResponse");
            // As with the single-register write, only communicationId is returned to PS3.
            CommonTools.CopyAnAttribute(fdtResult, outputWriter, "communicationReference", "communicationId");
            outputWriter.WriteEndElement();
            outputWriter.Flush();
            outputWriter.Close();
            return outputBuilder.ToString();
        }


        /// <summary>
        /// Generates FDT MBReadDeviceIdentificationRequest from a PS3 MBReadDeviceIdentificationRequest.
        /// </summary>
        /// <param name="ps3Request">PS3 Request</param>
        /// <returns>FDT ReadDeviceIdentificationReq</returns>
        private string ToDeviceIdentificationReq(XmlReader ps3Request)
        {
            if (ps3Request.Name != "MBReadDeviceIdentificationRequest")
            {
                ps3Request.ReadToFollowing("MBReadDeviceIdentificationRequest");
            }
            StringBuilder outputBuilder = new StringBuilder();
            XmlWriter outputWriter = CommonTools.CreateXmlWriter(true, outputBuilder);
            CommonTools.StartBuffer(outputWriter, FDT_ROOT_ELT, O_MBCOM_SCHEMA, dataTypeSchemaNS, addressSchemaNS);
            outputWriter.WriteStartElement("ReadDeviceIdentificationReq");
            CommonTools.CopyAnAttribute(ps3Request, outputWriter, "connectionId", "communicationReference");
            // Renames readDeviceCode to readDeviceIdCode. objectId keeps its name.
            CommonTools.CopyAnAttribute(ps3Request, outputWriter, "readDeviceCode", "readDeviceIdCode");
            CommonTools.CopyAnAttribute(ps3Request, outputWriter, "objectId", "objectId");
            outputWriter.WriteEndElement();
            CommonTools.CloseBuffer(outputWriter);
            return outputBuilder.ToString();
        }

        /// <summary>
        /// Generates an MBReadDeviceIdentificationResponse from an FDT ReadDeviceIdentificationRsp.
        /// </summary>
        /// <param name="fdtResponse">FDT transaction response</param>
        /// <returns>MBReadDeviceIdentificationResponse formated as a string</returns>
        private string ToDeviceIdentificationRes(XmlReader fdtResponse)
        {
            if (fdtResponse.Name != "ReadDeviceIdentificationRsp")
            {
                fdtResponse.ReadToFollowing("ReadDeviceIdentificationRsp");
            }
            StringBuilder outputBuilder = new StringBuilder();
            XmlWriter outputWriter = CommonTools.CreateXmlWriter(true, outputBuilder);
            outputWriter.WriteStartElement("MBReadDeviceIdentificationResponse");
            CommonTools.CopyAnAttribute(fdtResponse, outputWriter, "communicationReference", "connectionId");
            CommonTools.CopyAnAttribute(fdtResponse, outputWriter, "readDeviceIdCode", "readDeviceIdCode");
            CommonTools.CopyAnAttribute(fdtResponse, outputWriter, "conformityLevel", "conformityLevel");
            CommonTools.CopyAnAttribute(fdtResponse, outputWriter, "moreFollows", "moreFollows");
            CommonTools.CopyAnAttribute(fdtResponse, outputWriter, "nextObjectId", "nextObjectId");
            // The header attributes are copied one to one, apart from the handle rename, before
            // any child objects are appended.
            CommonTools.CopyAnAttribute(fdtResponse, outputWriter, "numberOfObjects", "numberOfObjects");
            // Adds identification objects (may be empty)
            while (fdtResponse.Read())
            {
                // The IsStartElement check keeps the end tag of a non-empty IdentificationObject
                // from producing a second copy.
                if (fdtResponse.Name == "IdentificationObject" && fdtResponse.IsStartElement())
                {
                    outputWriter.WriteStartElement("IdentificationObject");
                    CommonTools.CopyAnAttribute(fdtResponse, outputWriter, "objectId", "objectId");
                    CommonTools.CopyAnAttribute(fdtResponse, outputWriter, "objectValue", "objectValue");
                    outputWriter.WriteEndElement();
                }
            }
            // Ends message
            outputWriter.WriteEndElement();
            outputWriter.Flush();
            outputWriter.Close();
            return outputBuilder.ToString();
        }


        /// <summary>
        /// Passes the privateRequest payload through unchanged into PrivateModbusReq, with
        /// connectionId renamed to communicationReference.
        /// </summary>
        private string ToPrivateRequestReq(XmlReader ps3Request)
        {
            if (ps3Request.Name != "MBPrivateRequest")
            {
                ps3Request.ReadToFollowing("MBPrivateRequest");
            }
            StringBuilder outputBuilder = new StringBuilder();
            XmlWriter outputWriter = CommonTools.CreateXmlWriter(true, outputBuilder);
            CommonTools.StartBuffer(outputWriter, FDT_ROOT_ELT, O_MBCOM_SCHEMA, dataTypeSchemaNS, addressSchemaNS);
            outputWriter.WriteStartElement("PrivateModbusReq");
            CommonTools.CopyAnAttribute(ps3Request, outputWriter, "connectionId", "communicationReference");
            CommonTools.CopyAnAttribute(ps3Request, outputWriter, "privateRequest", "privateRequest");
            outputWriter.WriteEndElement();
            CommonTools.CloseBuffer(outputWriter);
            return outputBuilder.ToString();
        }
        
        private string ToPrivateRequestRes(XmlReader fdtResponse)
        {
            if (fdtResponse.Name != "PrivateModbusRsp")
            {
                fdtResponse.ReadToFollowing("PrivateModbusRsp");
            }
            StringBuilder outputBuilder = new StringBuilder();
            XmlWriter outputWriter = CommonTools.CreateXmlWriter(true, outputBuilder);
            // The reply is named MBPrivateResponse, with the privateResponse payload copied as is.
            outputWriter.WriteStartElement("MBPrivateResponse");
            CommonTools.CopyAnAttribute(fdtResponse, outputWriter, "communicationReference", "connectionId");
            CommonTools.CopyAnAttribute(fdtResponse, outputWriter, "privateResponse", "privateResponse");
            outputWriter.WriteEndElement();
            outputWriter.Flush();
            outputWriter.Close();
            return outputBuilder.ToString();
        }
        
        /// <summary>
        /// Maps the handle from communicationId, subFunction to diagnosticsSubFct and data to
        /// diagnosticsData.
        /// </summary>
        private string ToDiagnosticReq(XmlReader ps3Request)
        {
            if (ps3Request.Name != "MBDiagnosticsRequest")
            {
                ps3Request.ReadToFollowing("MBDiagnosticsRequest");
            }
            StringBuilder outputBuilder = new StringBuilder();
            XmlWriter outputWriter = CommonTools.CreateXmlWriter(true, outputBuilder);
            CommonTools.StartBuffer(outputWriter, FDT_ROOT_ELT, O_MBCOM_SCHEMA, dataTypeSchemaNS, addressSchemaNS);
            outputWriter.WriteStartElement("DiagnosticsReq");
            CommonTools.CopyAnAttribute(ps3Request, outputWriter, "communicationId", "communicationReference");
            CommonTools.CopyAnAttribute(ps3Request, outputWriter, "subFunction", "diagnosticsSubFct");
            CommonTools.CopyAnAttribute(ps3Request, outputWriter, "data", "diagnosticsData");
            outputWriter.WriteEndElement();
            CommonTools.CloseBuffer(outputWriter);
            return outputBuilder.ToString();
        }
        
        private string ToDiagnosticRes(XmlReader fdtResponse)
        {
            if (fdtResponse.Name != "DiagnosticsRsp")
            {
                fdtResponse.ReadToFollowing("DiagnosticsRsp");
            }
            StringBuilder outputBuilder = new StringBuilder();
            XmlWriter outputWriter = CommonTools.CreateXmlWriter(true, outputBuilder);
            outputWriter.WriteStartElement("MBDiagnosticsResponse");
            CommonTools.CopyAnAttribute(fdtResponse, outputWriter, "communicationReference", "communicationId");
            CommonTools.CopyAnAttribute(fdtResponse, outputWriter, "diagnosticsSubFct", "subFunction");
            // Only diagnosticsData goes through CopyAnAttributeIfExists here, while the handle and
            // sub-function use CopyAnAttribute.
            CommonTools.CopyAnAttributeIfExists(fdtResponse, outputWriter, "diagnosticsData", "data");
            outputWriter.WriteEndElement();
            outputWriter.Flush();
            outputWriter.Close();
            return outputBuilder.ToString();
        }

        /// <summary>
        /// The exception reply carries only modbusExceptionCode. No connection handle is copied
        /// into MBErrorResponse.
        /// </summary>
        private string ToModbusError(XmlReader fdtResponse)
        {
            if (fdtResponse.Name != "ModbusExceptionRsp")
            {
                fdtResponse.ReadToFollowing("ModbusExceptionRsp");
            }
            StringBuilder outputBuilder = new StringBuilder();
            XmlWriter outputWriter = CommonTools.CreateXmlWriter(true, outputBuilder);
            outputWriter.WriteStartElement("MBErrorResponse");
            CommonTools.CopyAnAttribute(fdtResponse, outputWriter, "modbusExceptionCode", "modbusExceptionCode");
            outputWriter.WriteEndElement();
            outputWriter.Flush();
            outputWriter.Close();
            return outputBuilder.ToString();
        }
    }
}
