/*
 * Converts CANopen communication and configuration messages between the PS3 XML form and the FDT
 * XML form; each conversion reads from an XmlReader and returns new XML text built in a
 * StringBuilder through CommonTools.CreateXmlWriter. Connect, disconnect and abort messages have
 * fixed converters. SDO upload and download transactions are routed by element name through a
 * table of private converters. Connection information comes from the current EDS file supplied by
 * the protocol object: the node id is read first and kept in a field, and is then used to resolve
 * the EDS values written for PDO parameters, PDO mappings and device parameters. Process channels
 * are generated from the same EDS into a shared dictionary, and a flag lets SupportsProcessChannel
 * hand a parsed set to the next AppendChannelReference call.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using System.Text;
using TechnologicalKernel.Shared;
using EDSParser.EDS;
using EDSParser;
using CommonTools.IO;

namespace TechnologicalKernel.Communication.Protocols
{
    using CommonTools = TechnologicalKernel.Shared.CommonTools;

    /// <summary>
    /// Provides methods for handling CANopen transactions
    /// </summary>
    internal class CANopenConvertor : IProtocolConvertor
    {
        /// <summary>
        /// Maps the element name at the reader's current start element to its converter. The keys
        /// cover both PS3 request names and FDT response names, so both transaction methods share
        /// this one table, which is filled once in the constructor.
        /// </summary>
        private Dictionary<string, TransactionConvertor> transactionConvertors;

        /// <summary>
        /// Returned by GetManagedProtocolId and written as the busCategory value in identification,
        /// bus information and channel output; the same text also appears inside the schema paths
        /// used for connect and disconnect.
        /// </summary>
        private const string protocolId = "5acf9421-8950-4d76-845d-0dba019a4944";

        private const string FDT_ROOT_ELT = "FDT";
        private const string _NS_FDT_PREFIX = "fdt";
        private const string _NS_FDT_DATATYPES_SCHEMA = "x-schema:FDTDataTypesSchema.xml";

        /// <summary>
        /// Prefix and namespace pair for the FDT data types schema, handed to StartBuffer for the
        /// FDT-rooted documents built here.
        /// </summary>
        readonly KeyValuePair<string, string> dataTypeSchemaNS = new KeyValuePair<string, string>(_NS_FDT_PREFIX, _NS_FDT_DATATYPES_SCHEMA);
        private readonly FilesManager filesManager;
        private readonly string systemTag;

        private const string O_CODEVICE_SCHEMA = "x-schema:FDTCANopenIdentSchema.xml";
        private const string O_DEVICE_TYPE_IDENT_NS = "x-schema:DTMDeviceTypeIdentSchema.xml";
        private const string O_CODEVICE_PREFIX = "canopenident";
        private const string O_CODEVICE_TYPE_SCHEMA = "x-schema:FDTCANopenDeviceTypeIdentSchema.xml";

        private const string O_COCOM_SCHEMA = "x-schema:FDTCANopenCommunicationSchema.xml";
        private const string O_COIDENT_PREFIX = "canopenident";

        private const string XMLNS_ATT = "xmlns";

        private const string O_CANOPEN_PARAM_PREFIX = "cop";
        private const string O_CANOPEN_PARAM_SCHEMA = "x-schema:FDTCANopenParameterSchema.xml";

        private readonly CANopenProtocol protocol;
        /// <summary>
        /// Node id passed to every EDS value lookup. It starts at 1 and is replaced by
        /// AppendNetworkManagement, so any value resolved before connection info is appended uses
        /// node 1.
        /// </summary>
        private uint lastNodeId = 1;

        /// <summary>
        /// Process channels generated from the current EDS. It stays null until ParseProcessChannel
        /// or AppendChannelReference fills it, and GetChannels returns it as is.
        /// </summary>
        private Dictionary<string, string> processChannels = null;
        /// <summary>
        /// Set by ParseProcessChannel so that the next AppendChannelReference reuses its result
        /// instead of generating again; AppendChannelReference clears it at the end of every call.
        /// </summary>
        private bool parsed = false;

        /// <summary>
        /// Keeps the collaborators and registers the four SDO converters. A new transaction type
        /// needs an entry here, keyed by the exact element name it arrives under.
        /// </summary>
        public CANopenConvertor(CANopenProtocol protocol, FilesManager filesManager, string systemTag)
        {
            this.filesManager = filesManager;
            this.systemTag = systemTag;
            this.protocol = protocol;

            this.transactionConvertors =
                new Dictionary<string, TransactionConvertor>();
            this.transactionConvertors.Add("CANSDODownloadRequest", ToSdoDownloadReq);
            this.transactionConvertors.Add("SDODownloadResponse", ToSdoDownloadRes);
            this.transactionConvertors.Add("CANSDOUploadRequest", ToSdoUploadReq);
            this.transactionConvertors.Add("SDOUploadResponse", ToSdoUploadRes);
        }

        
        #region IProtocolConvertor Members

        /// <summary>
        /// Reads the seven match patterns from the PS3 identification and rewrites them as an FDT
        /// DeviceIdentifications document that also carries a fixed CANopen bus protocol element.
        /// </summary>
        public string FromPS3DeviceIdentificationToFdt(string ps3DeviceIdentification)
        {
            KeyValuePair<string, string> myConstNamespaceFromDeviceIdent = new KeyValuePair<string, string>(O_CODEVICE_PREFIX, O_CODEVICE_SCHEMA);
            KeyValuePair<string, string> myConstNamespaceFromDeviceType = new KeyValuePair<string, string>("DeviceType", O_CODEVICE_TYPE_SCHEMA);
            StringBuilder sb = new StringBuilder();
            XmlReader xmlr = CommonTools.CreateXmlReader(filesManager, ps3DeviceIdentification, true, true, true);

            // The reader only moves forward, so the labels must appear in the input in this order.
            // Each GetAttribute reads the match of the first RegExpr found after the label just
            // located.
            xmlr.ReadToFollowing("DeviceType");
            xmlr.ReadToFollowing("RegExpr");

            string deviceType = xmlr.GetAttribute("match");
            xmlr.ReadToFollowing("DeviceName");
            xmlr.ReadToFollowing("RegExpr");
            string deviceName = xmlr.GetAttribute("match");
            xmlr.ReadToFollowing("HardwareVersion");
            xmlr.ReadToFollowing("RegExpr");
            string hardwareVersion = xmlr.GetAttribute("match");
            xmlr.ReadToFollowing("SoftwareVersion");
            xmlr.ReadToFollowing("RegExpr");
            string softwareVersion = xmlr.GetAttribute("match");
            xmlr.ReadToFollowing("Manufacturer");
            xmlr.ReadToFollowing("RegExpr");
            string manufacturer = xmlr.GetAttribute("match");
            xmlr.ReadToFollowing("ProductCode");
            xmlr.ReadToFollowing("RegExpr");
            string productCode = xmlr.GetAttribute("match");
            xmlr.ReadToFollowing("RevisionNumber");
            xmlr.ReadToFollowing("RegExpr");
            string revisionNumber = xmlr.GetAttribute("match");

            XmlWriter outputWriter = CommonTools.CreateXmlWriter(true, sb);
            // Hands StartBuffer the FDT root name together with the data types, identification and
            // device type namespace pairs; the attributes below are written in those namespaces.
            CommonTools.StartBuffer(outputWriter, FDT_ROOT_ELT, null, this.dataTypeSchemaNS, myConstNamespaceFromDeviceIdent, myConstNamespaceFromDeviceType);

            outputWriter.WriteStartElement("DeviceIdentifications", O_CODEVICE_TYPE_SCHEMA);
            outputWriter.WriteAttributeString("busCategory", _NS_FDT_DATATYPES_SCHEMA, protocolId);

            outputWriter.WriteStartElement("DeviceIdentification", O_CODEVICE_TYPE_SCHEMA);
            // idDTMSupportLevel is always specificSupport; unlike the other identifiers, it is not
            // taken from the input.
            outputWriter.WriteAttributeString("idDTMSupportLevel", O_CODEVICE_SCHEMA, "specificSupport");

            outputWriter.WriteStartElement("IdBusProtocol", O_CODEVICE_TYPE_SCHEMA);
            outputWriter.WriteAttributeString("busProtocol", O_CODEVICE_SCHEMA, "protocol_CANopen");
            outputWriter.WriteEndElement();

            outputWriter.WriteStartElement("IdTypeID", O_CODEVICE_TYPE_SCHEMA);
            // The device type is written as a plain attribute value. The other six values are
            // wrapped in RegExpr elements by WriteRegExprElement.
            outputWriter.WriteAttributeString("deviceTypeId", _NS_FDT_DATATYPES_SCHEMA, deviceType);
            outputWriter.WriteEndElement();

            outputWriter.WriteStartElement("IdDeviceName", O_CODEVICE_TYPE_SCHEMA);
            WriteRegExprElement(outputWriter, deviceName);
            outputWriter.WriteEndElement();

            outputWriter.WriteStartElement("IdHardwareVersion", O_CODEVICE_TYPE_SCHEMA);
            WriteRegExprElement(outputWriter, hardwareVersion);
            outputWriter.WriteEndElement();

            outputWriter.WriteStartElement("IdSoftwareVersion", O_CODEVICE_TYPE_SCHEMA);
            WriteRegExprElement(outputWriter, softwareVersion);
            outputWriter.WriteEndElement();

            outputWriter.WriteStartElement("IdManufacturer", O_CODEVICE_TYPE_SCHEMA);
            WriteRegExprElement(outputWriter, manufacturer);
            outputWriter.WriteEndElement();

            outputWriter.WriteStartElement("IdProductCode", O_CODEVICE_TYPE_SCHEMA);
            WriteRegExprElement(outputWriter, productCode);
            outputWriter.WriteEndElement();

            outputWriter.WriteStartElement("IdRevision", O_CODEVICE_TYPE_SCHEMA);
            WriteRegExprElement(outputWriter, revisionNumber);
            outputWriter.WriteEndElement();

            // Closes DeviceIdentification and then DeviceIdentifications; the root is left to
            // CloseBuffer.
            outputWriter.WriteEndElement();
            outputWriter.WriteEndElement();

            CommonTools.CloseBuffer(outputWriter);

            return sb.ToString();
        }

        /// <summary>
        /// Writes one RegExpr element in the identification namespace, with an unprefixed match
        /// attribute that carries the pattern unchanged.
        /// </summary>
        private void WriteRegExprElement(XmlWriter outputWriter, string regExprValue)
        {
            outputWriter.WriteStartElement("RegExpr", O_CODEVICE_SCHEMA);
            outputWriter.WriteAttributeString("match", regExprValue);
            outputWriter.WriteEndElement();
        }

        public string GetManagedProtocolId()
        {
            return CANopenConvertor.protocolId;
        }

        /// <summary>
        /// Builds an FDT ConnectRequest from a PS3 CANConnectRequest. nodeID is always copied, and
        /// each of the three optional CAN identifiers is copied only when present.
        /// </summary>
        public string ToFdtConnectionRequest(XmlReader ps3ComRequest)
        {
            string communicationSchema =
                Path.Combine(filesManager.DataFolderAbsolutePath,
                             "./data/Schemas/DtmFmk/Interface_DD_TL/DDTechnoInt/Services/External/Comm/5acf9421-8950-4d76-845d-0dba019a4944/CANConnectRequest.xsd");
            // The CANConnectRequest schema file is added to the reader settings only when the data
            // folder is not zipped and the reader exposes settings.
            if (!this.filesManager.DataFolderZipped && ps3ComRequest.Settings != null)
            {
                ps3ComRequest.Settings.Schemas.Add(null, communicationSchema);
            }
            // Callers may pass a reader that already sits on the request element; otherwise the
            // reader is advanced to the first such element.
            if (ps3ComRequest.Name != "CANConnectRequest")
            {
                ps3ComRequest.ReadToFollowing("CANConnectRequest");
            }

            StringBuilder sb = new StringBuilder();
            XmlWriter outputWriter = CommonTools.CreateXmlWriter(
                /* buffer mode */ true,
                sb);

            CommonTools.StartBuffer(outputWriter, FDT_ROOT_ELT, O_COCOM_SCHEMA, this.dataTypeSchemaNS);

            // ConnectRequest has no matching WriteEndElement in this method, so closing it is left
            // to CloseBuffer along with the root.
            outputWriter.WriteStartElement("ConnectRequest");

            // Copy a mandatory attribute
            CommonTools.CopyAnAttribute(
                ps3ComRequest,
                outputWriter,
                "nodeID",
                "nodeID");

            // Copy an optional attribute
            CommonTools.CopyAnAttributeIfExists(
                ps3ComRequest,
                outputWriter,
                "sdoTransmitId",
                "sdoTransmitId");

            // Copy an optional attribute
            CommonTools.CopyAnAttributeIfExists(
                ps3ComRequest,
                outputWriter,
                "sdoReceiveId",
                "sdoReceiveId");

            // Copy an optional attribute
            CommonTools.CopyAnAttributeIfExists(
                ps3ComRequest,
                outputWriter,
                "emcyCANId",
                "emcyCANId");

            CommonTools.CloseBuffer(outputWriter);

            return sb.ToString();
        }

        /// <summary>
        /// Converts an FDT ConnectResponse into a PS3 CANConnectResponse that carries only the
        /// communication reference. Returns an empty string when no ConnectResponse is found.
        /// </summary>
        public string ToPs3ConnectionResponse(XmlReader fdtComResponse)
        {
            StringBuilder sb;
            if (!fdtComResponse.ReadToFollowing("ConnectResponse"))
            {
                sb = new StringBuilder();
                return sb.ToString();
            }

            string communicationReference =
                fdtComResponse.GetAttribute("communicationReference");

            sb = new StringBuilder();
            XmlWriter writer = 
                CommonTools.CreateXmlWriter(
                /* buffer mode */ true,
                sb);

            // The PS3 side gets a bare element with no FDT root or namespaces. The writer is
            // therefore flushed and closed directly, so the StringBuilder holds the complete text
            // before it is read.
            writer.WriteStartElement("CANConnectResponse");
            writer.WriteAttributeString(
                "communicationReference",
                communicationReference);
            writer.WriteEndElement();

            writer.Flush();
            writer.Close();

            return sb.ToString();
        }

        /// <summary>
        /// Skips whitespace, declarations and other non-element nodes up to the first start
        /// element, then dispatches on its name through transactionConvertors. A name with no
        /// entry, including the empty name left when the input runs out, makes the dictionary
        /// indexer throw KeyNotFoundException.
        /// </summary>
        public string ToFdtTransactionRequest(XmlReader ps3ComRequest)
        {
            bool continueFlag = true;

            while (!(ps3ComRequest.IsStartElement()) && continueFlag)
            {
                continueFlag = ps3ComRequest.Read();
            }

            string requestName = ps3ComRequest.Name;

            return (transactionConvertors[requestName])(ps3ComRequest);
        }

        /// <summary>
        /// Uses the same dispatch for FDT responses. ReadStartElement first consumes the outer
        /// element, so the name looked up is that of the response inside it. ReadStartElement
        /// throws if the reader does not reach a start element at that point.
        /// </summary>
        public string ToPs3TransactionResponse(XmlReader fdtComRequest)
        {
            bool continueFlag = true;

            fdtComRequest.ReadStartElement();
            
            while (!(fdtComRequest.IsStartElement()) && continueFlag)
            {
                continueFlag = fdtComRequest.Read();
            }

            string responseName = fdtComRequest.Name;

            return (transactionConvertors[responseName])(fdtComRequest);
        }

        /// <summary>
        /// Builds an FDT DisconnectRequest carrying the PS3 communication reference. The optional
        /// schema registration and the positioning work as in ToFdtConnectionRequest.
        /// </summary>
        public string ToFdtDisconnectionRequest(XmlReader ps3DisconnectRequest)
        {
            string communicationSchema =
                Path.Combine(filesManager.DataFolderAbsolutePath,
                             "./data/Schemas/DtmFmk/Interface_DD_TL/DDTechnoInt/Services/External/Comm/5acf9421-8950-4d76-845d-0dba019a4944/CANDisconnectRequest.xsd");

            if (!this.filesManager.DataFolderZipped && ps3DisconnectRequest.Settings != null)
            {
                ps3DisconnectRequest.Settings.Schemas.Add(null, communicationSchema);
            }
            if (ps3DisconnectRequest.Name != "CANDisconnectRequest")
            {
                ps3DisconnectRequest.ReadToFollowing("CANDisconnectRequest");
            }

            // Attribute : communicationReference
            string communicationReference =
                ps3DisconnectRequest.GetAttribute("communicationReference");

            StringBuilder sb = new StringBuilder();
            XmlWriter outputWriter = CommonTools.CreateXmlWriter(
                /* buffer mode */ true,
                sb);

            CommonTools.StartBuffer(outputWriter, FDT_ROOT_ELT, O_COCOM_SCHEMA, dataTypeSchemaNS);

            outputWriter.WriteStartElement("DisconnectRequest");
            outputWriter.WriteAttributeString(
                "communicationReference",
                communicationReference);
            outputWriter.WriteEndElement();

            CommonTools.CloseBuffer(outputWriter);

            return sb.ToString();
        }

        /// <summary>
        /// Turns an FDT DisconnectResponse into a bare PS3 CANDisconnectResponse with the same
        /// communication reference. The response is searched for from the current position unless
        /// the reader is already on it.
        /// </summary>
        public string ToPs3DisconnectionResponse(XmlReader fdtComResponse)
        {
            if (fdtComResponse.Name != "DisconnectResponse")
            {
                fdtComResponse.ReadToFollowing("DisconnectResponse");
            }
            string communicationReference = fdtComResponse.GetAttribute("communicationReference");

            StringBuilder sb = new StringBuilder();
            XmlWriter writer = CommonTools.CreateXmlWriter(
                /* buffer mode */ true,
                sb);

            writer.WriteStartElement("CANDisconnectResponse");
            writer.WriteAttributeString("communicationReference", communicationReference);
            writer.WriteEndElement();

            writer.Flush();
            writer.Close();

            return sb.ToString();
        }


        /// <summary>
        /// Builds an Abort document in the communication namespace holding the
        /// communicationReference from a PS3 CANAbortRequest.
        /// </summary>
        public string ToAbortRequest(XmlReader ps3Request)
        {
            if (ps3Request.Name != "CANAbortRequest")
            {
                ps3Request.ReadToFollowing("CANAbortRequest");
            }

            StringBuilder sb = new StringBuilder();
            XmlWriter outputWriter = CommonTools.CreateXmlWriter(
                /* buffer mode */ true,
                sb);

            // Abort is the root element itself, so the reference is copied straight onto it, and
            // the writer is flushed and closed rather than handed to CloseBuffer.
            CommonTools.StartBuffer(outputWriter, "Abort", O_COCOM_SCHEMA);

            CommonTools.CopyAnAttribute(
                ps3Request,
                outputWriter,
                "communicationReference",
                "communicationReference");

            outputWriter.Flush();
            outputWriter.Close();

            return sb.ToString();
        }

        #endregion

        /// <summary>
        /// Signature shared by the SDO converters: read from the given reader and return the
        /// converted XML text.
        /// </summary>
        private delegate string TransactionConvertor(XmlReader argument);

        /// <summary>
        /// Builds an FDT SDODownloadRequest. communicationReference and index are required,
        /// subIndex and transferType are copied only if present, and the payload comes from the
        /// nested fdtCommunicationData element.
        /// </summary>
        private string ToSdoDownloadReq(XmlReader ps3Request)
        {
            if (ps3Request.Name != "CANSDODownloadRequest")
            {
                ps3Request.ReadToFollowing("CANSDODownloadRequest");
            }

            StringBuilder sb = new StringBuilder();
            XmlWriter outputWriter = CommonTools.CreateXmlWriter(
                /* buffer mode */ true,
                sb);

            CommonTools.StartBuffer(outputWriter, FDT_ROOT_ELT, O_COCOM_SCHEMA, dataTypeSchemaNS);

            outputWriter.WriteStartElement("SDODownloadRequest");

            // Copy a mandatory attribute
            CommonTools.CopyAnAttribute(
                ps3Request,
                outputWriter,
                "communicationReference",
                "communicationReference");

            // Copy a mandatory attribute
            CommonTools.CopyAnAttribute(
                ps3Request,
                outputWriter,
                "index",
                "index");

            // Copy an optional attribute
            CommonTools.CopyAnAttributeIfExists(
                ps3Request,
                outputWriter,
                "subIndex",
                "subIndex");

            // Copy an optional attribute
            CommonTools.CopyAnAttributeIfExists(
                ps3Request,
                outputWriter,
                "transferType",
                "transferType");

            // The payload goes into a CommunicationData element in the data types namespace. The
            // request attributes must be copied before the ReadToFollowing below moves the reader
            // onto the child element, because after that GetAttribute reads the child's
            // attributes.
            outputWriter.WriteStartElement("CommunicationData",
                _NS_FDT_DATATYPES_SCHEMA);

            ps3Request.ReadToFollowing("fdtCommunicationData");
            CommonTools.CopyAnAttribute(ps3Request, outputWriter, "byteArray", "byteArray");

            outputWriter.WriteEndElement();

            outputWriter.WriteEndElement();

            CommonTools.CloseBuffer(outputWriter);

            return sb.ToString();
        }

        /// <summary>
        /// Maps an FDT SDODownloadResponse to a PS3 CANSDODownloadResponse root that carries only
        /// the communication reference; a download returns no payload.
        /// </summary>
        private string ToSdoDownloadRes(XmlReader fdtResponse)
        {
            if (fdtResponse.Name != "SDODownloadResponse")
            {
                fdtResponse.ReadToFollowing("SDODownloadResponse");
            }

            StringBuilder sb = new StringBuilder();
            XmlWriter outputWriter = CommonTools.CreateXmlWriter(
                /* buffer mode */ true,
                sb);

            CommonTools.StartBuffer(outputWriter, "CANSDODownloadResponse", null);

            // Copy a mandatory attribute
            CommonTools.CopyAnAttribute(
                fdtResponse,
                outputWriter,
                "communicationReference",
                "communicationReference");

            CommonTools.CloseBuffer(outputWriter);

            return sb.ToString();
        }

        /// <summary>
        /// Copies the same attributes as the download request but adds no payload, since an upload
        /// request only names the object to read.
        /// </summary>
        private string ToSdoUploadReq(XmlReader ps3Request)
        {
            if (ps3Request.Name != "CANSDOUploadRequest")
            {
                ps3Request.ReadToFollowing("CANSDOUploadRequest");
            }

            StringBuilder sb = new StringBuilder();
            XmlWriter outputWriter = CommonTools.CreateXmlWriter(
                /* buffer mode */ true,
                sb);

            CommonTools.StartBuffer(outputWriter, FDT_ROOT_ELT, O_COCOM_SCHEMA, dataTypeSchemaNS);

            outputWriter.WriteStartElement("SDOUploadRequest");

            // Copy a mandatory attribute
            CommonTools.CopyAnAttribute(
                ps3Request,
                outputWriter,
                "communicationReference",
                "communicationReference");

            // Copy a mandatory attribute
            CommonTools.CopyAnAttribute(
                ps3Request,
                outputWriter,
                "index",
                "index");

            // Copy an optional attribute
            CommonTools.CopyAnAttributeIfExists(
                ps3Request,
                outputWriter,
                "subIndex",
                "subIndex");

            // Copy an optional attribute
            CommonTools.CopyAnAttributeIfExists(
                ps3Request,
                outputWriter,
                "transferType",
                "transferType");

            outputWriter.WriteEndElement();

            CommonTools.CloseBuffer(outputWriter);

            return sb.ToString();
        }

        /// <summary>
        /// Maps an FDT SDOUploadResponse to a PS3 CANSDOUploadResponse. The reference is copied,
        /// then the byteArray of the returned data goes into an fdtCommunicationData child.
        /// </summary>
        private string ToSdoUploadRes(XmlReader fdtResponse)
        {
            if (fdtResponse.Name != "SDOUploadResponse")
            {
                fdtResponse.ReadToFollowing("SDOUploadResponse");
            }

            StringBuilder sb = new StringBuilder();
            XmlWriter outputWriter = CommonTools.CreateXmlWriter(
                /* buffer mode */ true,
                sb);

            CommonTools.StartBuffer(
                outputWriter,
                "CANSDOUploadResponse",
                null);

            // Copy a mandatory attribute
            CommonTools.CopyAnAttribute(
                fdtResponse,
                outputWriter,
                "communicationReference",
                "communicationReference");

            // ReadToFollowing compares against the qualified name, so the data element must appear
            // in the input with the literal fdt prefix. The reference is copied first because this
            // call moves the reader off the response element.
            fdtResponse.ReadToFollowing("fdt:CommunicationData");

            outputWriter.WriteStartElement("fdtCommunicationData");

            CommonTools.CopyAnAttribute(
                fdtResponse,
                outputWriter,
                "byteArray",
                "byteArray");

            outputWriter.WriteEndElement();

            CommonTools.CloseBuffer(outputWriter);

            return sb.ToString();
        }

        /// <summary>
        /// Appends the CANopen BusInformation block for the current EDS to a writer the caller
        /// owns. Every element it opens is closed here, but the document itself is not.
        /// </summary>
        public void AppendConnectionInfo(XmlWriter outputWriter, XmlReader ps3Information)
        {
            EDSFile currentEDS = this.protocol.GetCurrentEds();

            outputWriter.WriteStartElement("BusInformation");
            outputWriter.WriteAttributeString("busCategory", _NS_FDT_DATATYPES_SCHEMA, CANopenConvertor.protocolId);

            // The slave address is fixed at 0; the CANopen node id travels in NetworkManagement
            // instead.
            outputWriter.WriteStartElement("SlaveAddress");
            outputWriter.WriteAttributeString("slaveAddress", "0");
            outputWriter.WriteEndElement();

            outputWriter.WriteStartElement("UserDefinedBus");
            // Declares the cop prefix for the parameter schema on UserDefinedBus, so the elements
            // below in that namespace can use it.
            outputWriter.WriteAttributeString(CANopenConvertor.XMLNS_ATT, O_CANOPEN_PARAM_PREFIX, null, O_CANOPEN_PARAM_SCHEMA);

            outputWriter.WriteStartElement("DeviceList", O_CANOPEN_PARAM_SCHEMA);

            // Must run before AppendDeviceElement. It reads the node id from ps3Information and
            // stores it in lastNodeId, which every EDS value lookup in the device element uses.
            AppendNetworkManagement(outputWriter, ps3Information, currentEDS);
            
            AppendDeviceElement(outputWriter, currentEDS);
            
            outputWriter.WriteEndElement();

            outputWriter.WriteEndElement();
            outputWriter.WriteEndElement();
        }

        /// <summary>
        /// Device holds the PDO communication parameters, then the PDO mappings, then the device
        /// parameters, in that order.
        /// </summary>
        private void AppendDeviceElement(XmlWriter outputWriter, EDSFile edsFile)
        {
            outputWriter.WriteStartElement("Device", O_CANOPEN_PARAM_SCHEMA);

            WriteParameterList(outputWriter, edsFile);
            WriteMappingList(outputWriter, edsFile);
            WriteDeviceParamList(outputWriter, edsFile);

            outputWriter.WriteEndElement();
        }

        /// <summary>
        /// Writes the CANopen receive PDO communication parameters (0x1400–0x15FF) and then the
        /// transmit ones (0x1800–0x19FF) into one PDOParameterList. The list is opened at the first
        /// match and omitted entirely if neither range has entries.
        /// </summary>
        private void WriteParameterList(XmlWriter outputWriter, EDSFile edsFile)
        {
            bool started = false;
            foreach (KeyValuePair<uint, CANIndex> paramPair in edsFile.ObjectsDictionary)
            {
                // Each loop stops at the first key past its range. This relies on
                // ObjectsDictionary yielding keys in ascending order; otherwise later keys in the
                // range would be skipped.
                if (paramPair.Key < 0x1400u)
                    continue;
                else if (paramPair.Key <= 0x15FFu)
                {
                    if (!started)
                    {
                        outputWriter.WriteStartElement("PDOParameterList", O_CANOPEN_PARAM_SCHEMA);
                        started = true;
                    }

                    WritePDOParameterNode(outputWriter, paramPair.Value);                    
                }
                else break;
            }

            // The second pass starts again from the lowest key and skips everything below 0x1800,
            // including the mapping range 0x1600–0x17FF that WriteMappingList handles.
            foreach (KeyValuePair<uint, CANIndex> paramPair in edsFile.ObjectsDictionary)
            {
                if (paramPair.Key < 0x1800u)
                    continue;
                else if (paramPair.Key <= 0x19FFu)
                {
                    if (!started)
                    {
                        outputWriter.WriteStartElement("PDOParameterList", O_CANOPEN_PARAM_SCHEMA);
                        started = true;
                    }

                    WritePDOParameterNode(outputWriter, paramPair.Value);
                }
                else break;
            }

            if (started)
                outputWriter.WriteEndElement();
        }

        /// <summary>
        /// Writes one PDOParameter from the CANopen communication parameter layout: sub-index 1 is
        /// the COB-ID and sub-index 2 is the transmission type, each written as a DataObject with
        /// its value and range.
        /// </summary>
        private void WritePDOParameterNode(XmlWriter outputWriter, CANIndex pdoParameter)
        {
            outputWriter.WriteStartElement("PDOParameter", O_CANOPEN_PARAM_SCHEMA);
            // The name attribute receives the ParameterName text resolved for lastNodeId, and the
            // index is written in decimal.
            string index = pdoParameter.GetAttribute("ParameterName", lastNodeId);
            outputWriter.WriteAttributeString("index", pdoParameter.Index.ToString());
            outputWriter.WriteAttributeString("name", index);

            CANobject currentSubParam = pdoParameter.GetCANobject(1);
            bool addressDependsOnNodeId;
            // The out flag tells whether the COB-ID default was resolved relative to the node id;
            // it becomes the dependsOnNodeId attribute as 1 or 0.
            string defaultValue = currentSubParam.GetAttribute("DefaultValue", lastNodeId, out addressDependsOnNodeId);

            outputWriter.WriteStartElement("COBId", O_CANOPEN_PARAM_SCHEMA);
            outputWriter.WriteAttributeString("dependsOnNodeId", ToFdtBooleanString(addressDependsOnNodeId));

            outputWriter.WriteStartElement("DataObject", O_CANOPEN_PARAM_SCHEMA);
            // uint.Parse accepts only plain decimal digits, so the default text must arrive in
            // decimal, or a FormatException ends the whole append. The COB-ID range is written as
            // the full 0 to uint.MaxValue.
            uint value = uint.Parse(defaultValue);
            outputWriter.WriteAttributeString("value", value.ToString()); 
            outputWriter.WriteAttributeString("minValue", ((uint)0).ToString());
            outputWriter.WriteAttributeString("maxValue", uint.MaxValue.ToString());
            outputWriter.WriteEndElement();
            outputWriter.WriteEndElement();

            outputWriter.WriteStartElement("TransmissionType", O_CANOPEN_PARAM_SCHEMA);
            currentSubParam = pdoParameter.GetCANobject(2);

            string transmissionTypeValue = currentSubParam.GetAttribute("DefaultValue", lastNodeId);
            outputWriter.WriteStartElement("DataObject", O_CANOPEN_PARAM_SCHEMA);
            uint transmissionValue = uint.Parse(transmissionTypeValue);
            outputWriter.WriteAttributeString("value", transmissionValue.ToString());
            // The transmission type is an 8-bit value, so its range is written as 0 to 255 even
            // though the value is parsed as uint.
            outputWriter.WriteAttributeString("minValue", ((byte)0).ToString());
            outputWriter.WriteAttributeString("maxValue", ((byte)255).ToString());

            outputWriter.WriteEndElement();
            outputWriter.WriteEndElement();

            outputWriter.WriteEndElement();
        }

        /// <summary>
        /// Writes the receive PDO mappings (0x1600–0x17FF) and then the transmit ones
        /// (0x1A00–0x1BFF) into one PDOMappingList. It uses the same lazy opening and
        /// ascending-order break as WriteParameterList.
        /// </summary>
        private void WriteMappingList(XmlWriter outputWriter, EDSFile edsFile)
        {
            bool started = false;

            foreach (KeyValuePair<uint, CANIndex> paramPair in edsFile.ObjectsDictionary)
            {
                if (paramPair.Key < 0x1600u)
                    continue;
                else if (paramPair.Key <= 0x17FFu)
                {
                    if (!started)
                    {
                        outputWriter.WriteStartElement("PDOMappingList", O_CANOPEN_PARAM_SCHEMA);
                        started = true;
                    }

                    WritePDOMapping(outputWriter, paramPair.Value, edsFile);
                }
                else break;
            }

            foreach (KeyValuePair<uint, CANIndex> paramPair in edsFile.ObjectsDictionary)
            {
                if (paramPair.Key < 0x1A00u)
                    continue;
                else if (paramPair.Key <= 0x1BFFu)
                {
                    if (!started)
                    {
                        outputWriter.WriteStartElement("PDOMappingList", O_CANOPEN_PARAM_SCHEMA);
                        started = true;
                    }

                    WritePDOMapping(outputWriter, paramPair.Value, edsFile);
                }
                else break;
            }

            if (started)
                outputWriter.WriteEndElement();
        }

        /// <summary>
        /// Writes one PDOMapping when sub-index 0 holds a nonzero entry count, then one
        /// MappingEntry for each sub-index from 1 to that count, each with the channels linked to
        /// the object it maps.
        /// </summary>
        private void WritePDOMapping(XmlWriter outputWriter, CANIndex pdoMappingParameter, EDSFile edsFile)
        {
            string number0 = pdoMappingParameter.GetCANobject(0).GetAttribute("DefaultValue", lastNodeId);
            // A missing or empty count, or a count of 0, writes nothing, not even the PDOMapping
            // element.
            if (string.IsNullOrEmpty(number0) == false)
            {
                uint nbEntries = uint.Parse(number0);

                if (nbEntries != 0)
                {
                    outputWriter.WriteStartElement("PDOMapping", O_CANOPEN_PARAM_SCHEMA);
                    outputWriter.WriteAttributeString("index", pdoMappingParameter.Index.ToString());
                    outputWriter.WriteAttributeString("pdoMappingValueSubIndex0", nbEntries.ToString());
                    for (uint subIndex = 1; subIndex <= nbEntries; subIndex++)
                    {
                        CANobject currentSubParam = pdoMappingParameter.GetCANobject(subIndex);
                        string parameterName = currentSubParam.GetAttribute("ParameterName", lastNodeId);
                        // The default value is the packed CANopen mapping entry: index in bits
                        // 31–16, sub-index in bits 15–8 and bit length in bits 7–0. It is written
                        // whole as applicationObject.
                        uint pdoMappingParameterValue = uint.Parse(currentSubParam.GetAttribute("DefaultValue", lastNodeId));
                        outputWriter.WriteStartElement("MappingEntry", O_CANOPEN_PARAM_SCHEMA);
                        outputWriter.WriteAttributeString("applicationObject", pdoMappingParameterValue.ToString());
                        outputWriter.WriteAttributeString("name", parameterName);

                        // For 0x60000108, refIndex is 0x6000 and refSubIndex is 0x01; the length
                        // 0x08 is not used here.
                        uint refIndex = (pdoMappingParameterValue & 0xFFFF0000u) >> 16;
                        uint refSubIndex = (pdoMappingParameterValue & 0xFF00u) >> 8;

                        // The mapped object is looked up in the same EDS, and entries with no
                        // linked process channels get no ChannelReferences element.
                        List<string> channelReferences = edsFile.GetCANobject(refIndex, refSubIndex).GetLinkedProcessChannels();

                        if (channelReferences.Count > 0)
                        {
                            outputWriter.WriteStartElement("ChannelReferences", _NS_FDT_DATATYPES_SCHEMA);

                            foreach (string channelReference in channelReferences)
                            {
                                outputWriter.WriteStartElement("ChannelReference", _NS_FDT_DATATYPES_SCHEMA);
                                outputWriter.WriteAttributeString("idref", channelReference);
                                outputWriter.WriteEndElement();
                            }

                            outputWriter.WriteEndElement();
                        }

                        outputWriter.WriteEndElement();
                    }
                    outputWriter.WriteEndElement();
                }
            }
        }

        /// <summary>
        /// Gathers every sub-object above 0x1BFF that has a default value, asks the protocol for
        /// their current values, and writes each returned Param as a DeviceParam.
        /// </summary>
        private void WriteDeviceParamList(XmlWriter outputWriter, EDSFile edsFile)
        {
            Dictionary<CANobject, string> parameters = new Dictionary<CANobject, string>();

            foreach (KeyValuePair<uint, CANIndex> paramPair in edsFile.ObjectsDictionary)
            {
                // Communication and PDO objects up to 0x1BFF belong to the earlier lists and are
                // skipped here.
                if (paramPair.Key <= 0x1BFFu)
                    continue;

                foreach (KeyValuePair<uint, CANobject> subParamPair in paramPair.Value)
                {
                    CANobject leaf = subParamPair.Value;
                    string defaultValue = leaf.GetAttribute("DefaultValue", lastNodeId);

                    if (defaultValue != null)
                    {
                        // Only the keys are used later; the default texts only decide which
                        // objects are included. Add throws if the same CANobject is met twice.
                        parameters.Add(leaf, defaultValue);
                    }
                }
            }

            if (parameters.Count > 0)
            {
                // The protocol returns XML text containing Param elements. If that text is null or
                // empty, no DeviceParamList is written at all.
                string parameterValues = protocol.GetParametersValues(parameters.Keys);

                if (!string.IsNullOrEmpty(parameterValues))
                {
                    XmlReader paramsReader = CommonTools.CreateXmlReader(parameterValues, true, true, true);

                    outputWriter.WriteStartElement("DeviceParamList", O_CANOPEN_PARAM_SCHEMA);

                    while (paramsReader.ReadToFollowing("Param"))
                    {
                        outputWriter.WriteStartElement("DeviceParam", O_CANOPEN_PARAM_SCHEMA);

                        CommonTools.CopyAnAttribute(paramsReader, outputWriter, "index", "index");
                        CommonTools.CopyAnAttribute(paramsReader, outputWriter, "subIndex", "subIndex");
                        // The value attribute is renamed to deviceParamValue; ToPs3ConnectionInfo
                        // renames it back.
                        CommonTools.CopyAnAttribute(paramsReader, outputWriter, "value", "deviceParamValue");

                        outputWriter.WriteEndElement();
                    }

                    outputWriter.WriteEndElement();
                }
            }
        }

        /// <summary>
        /// Regenerates the channels from the current EDS on every call and reports whether any were
        /// found. The regeneration also marks them parsed for the next AppendChannelReference.
        /// </summary>
        public bool SupportsProcessChannel()
        {
            bool result = false;

            ParseProcessChannel();

            if (processChannels != null)
                result = processChannels.Count > 0;

            return result;
        }

        /// <summary>
        /// Replaces processChannels with a new dictionary filled by the EDS parser for lastNodeId,
        /// then sets parsed.
        /// </summary>
        private void ParseProcessChannel()
        {
            EDSFile currentEDS = this.protocol.GetCurrentEds();

            this.processChannels = new Dictionary<string, string>();

            EDSParser.EDSParser parserEDS = new EDSParser.EDSParser();
            parserEDS.GenerateProcessChannels(currentEDS, this.processChannels, this.lastNodeId);
            this.parsed = true;
        }

        /// <summary>
        /// Returns an empty string whatever the channel id.
        /// </summary>
        public string GetBasicChannelParameter(string channelId)
        {
            return String.Empty;
        }

        /// <summary>
        /// Writes a ChannelReference with the CANopen bus category and processValue mode for each
        /// generated channel id. It reuses the channels from a preceding ParseProcessChannel only
        /// if parsed is set, and otherwise regenerates them here. parsed is then cleared, so each
        /// reuse covers a single call.
        /// </summary>
        public void AppendChannelReference(XmlWriter writer)
        {
            if (this.parsed == false)
            {
                EDSFile currentEDS = this.protocol.GetCurrentEds();

                this.processChannels = new Dictionary<string, string>();

                EDSParser.EDSParser parserEDS = new EDSParser.EDSParser();
                parserEDS.GenerateProcessChannels(currentEDS, this.processChannels, this.lastNodeId);
            }

            // processChannels is not null here: it was either filled just above, or parsed being
            // set means ParseProcessChannel filled it.
            if (this.processChannels.Count > 0)
            {
                foreach (string sensVarRef in processChannels.Keys)
                {
                    writer.WriteStartElement("ChannelReference", _NS_FDT_DATATYPES_SCHEMA);
                    writer.WriteAttributeString("idref", sensVarRef);
                    writer.WriteStartElement("ChannelInformation", _NS_FDT_DATATYPES_SCHEMA);
                    writer.WriteStartElement("BusCategories", _NS_FDT_DATATYPES_SCHEMA);
                    writer.WriteStartElement("BusCategory", _NS_FDT_DATATYPES_SCHEMA);
                    writer.WriteAttributeString("busCategory", CANopenConvertor.protocolId);
                    writer.WriteEndElement();
                    writer.WriteEndElement();
                    writer.WriteStartElement("ChannelModes", _NS_FDT_DATATYPES_SCHEMA);
                    writer.WriteStartElement("ChannelMode", _NS_FDT_DATATYPES_SCHEMA);
                    writer.WriteAttributeString("channelMode", "processValue");
                    writer.WriteEndElement();
                    writer.WriteEndElement();
                    writer.WriteEndElement();
                    writer.WriteEndElement();
                }
            }

            this.parsed = false;
        }

        /// <summary>
        /// Returns the dictionary itself rather than a copy, or null if no generation has happened
        /// yet.
        /// </summary>
        public Dictionary<string, string> GetChannels()
        {
            return this.processChannels;
        }

        #region Internal structure to handle "connect information"

        /// <summary>
        /// Reads the node id from the PS3 information and stores it for the later EDS lookups, then
        /// writes NetworkManagement with the EDS product flags and the supported baud rates.
        /// </summary>
        private void AppendNetworkManagement(XmlWriter outputWriter, XmlReader ps3Information, EDSFile currentEDS)
        {
            // A single Read moves to the first node, which must be the element carrying nodeId;
            // uint.Parse throws if that attribute is absent or not decimal.
            ps3Information.Read();
            string nodeId = ps3Information.GetAttribute("nodeId");
            this.lastNodeId = uint.Parse(nodeId);

            outputWriter.WriteStartElement("NetworkManagement", O_CANOPEN_PARAM_SCHEMA);
            outputWriter.WriteAttributeString("canNodeID", nodeId);
            outputWriter.WriteAttributeString("lssSupported", ToFdtBooleanString(currentEDS.ProductReference.LssSupported));
            outputWriter.WriteAttributeString("groupMessaging", ToFdtBooleanString(currentEDS.ProductReference.GroupMessaging));
            outputWriter.WriteAttributeString("dynamicChannels", ToFdtBooleanString(currentEDS.ProductReference.DynamicChannelsSupported));
            outputWriter.WriteAttributeString("selfStartingDevice", ToFdtBooleanString(currentEDS.ProductReference.SimpleBootUpMaster));
            outputWriter.WriteAttributeString("bootUpSlave", ToFdtBooleanString(currentEDS.ProductReference.SimpleBootUpSlave));
            // sdoRequestingDevice is always written as 0.
            outputWriter.WriteAttributeString("sdoRequestingDevice", "0");

            outputWriter.WriteStartElement("SupportedBaudRates", O_CANOPEN_PARAM_SCHEMA);
            foreach (uint baudRate in currentEDS.ProductReference.SupportedBaudrates)
            {
                outputWriter.WriteStartElement("BaudRate", O_CANOPEN_PARAM_SCHEMA);
                // Baud rates are written as the number followed by Kbps; for example, 250 becomes
                // 250Kbps.
                outputWriter.WriteAttributeString("baudRateValue", baudRate.ToString() + "Kbps");
                outputWriter.WriteEndElement();
            }

            outputWriter.WriteEndElement();

            outputWriter.WriteEndElement();
        }

        /// <summary>
        /// Reverses the connection info. canNodeID from NetworkManagement becomes nodeId on a
        /// CANConnectionInfo root, and each DeviceParam goes back into a Param inside a Parameters
        /// element, which is written even when empty.
        /// </summary>
        public string ToPs3ConnectionInfo(XmlReader fdtConnectionInfo)
        {
            fdtConnectionInfo.Read();

            fdtConnectionInfo.ReadToFollowing("NetworkManagement", O_CANOPEN_PARAM_SCHEMA);

            StringBuilder sb = new StringBuilder();
            XmlWriter outputWriter = CommonTools.CreateXmlWriter(
                /* buffer mode */ true,
                sb);

            CommonTools.StartBuffer(outputWriter, "CANConnectionInfo", null);
            
            outputWriter.WriteAttributeString("protocolId", protocolId);

            CommonTools.CopyAnAttribute(
                fdtConnectionInfo,
                outputWriter,
                "canNodeID",
                "nodeId");

            // Searching forward from NetworkManagement matches the layout AppendConnectionInfo
            // writes, where DeviceParamList follows NetworkManagement inside the Device element.
            bool existParameter = fdtConnectionInfo.ReadToFollowing("DeviceParamList", O_CANOPEN_PARAM_SCHEMA);
            
            outputWriter.WriteStartElement("Parameters");

            if (existParameter)
            {

                while (fdtConnectionInfo.ReadToFollowing("DeviceParam", O_CANOPEN_PARAM_SCHEMA))
                {
                    outputWriter.WriteStartElement("Param");

                    CommonTools.CopyAnAttribute(fdtConnectionInfo, outputWriter, "index", "index");
                    CommonTools.CopyAnAttribute(fdtConnectionInfo, outputWriter, "subIndex", "subIndex");
                    // deviceParamValue maps back to value, the inverse of the renaming in
                    // WriteDeviceParamList.
                    CommonTools.CopyAnAttribute(fdtConnectionInfo, outputWriter, "deviceParamValue", "value");

                    outputWriter.WriteEndElement();
                }
            }
            outputWriter.WriteEndElement();

           

            CommonTools.CloseBuffer(outputWriter);

            return sb.ToString();
        }

        /// <summary>
        /// Encodes true as 1 and false as 0, the form used for every boolean attribute written
        /// here.
        /// </summary>
        public static string ToFdtBooleanString(bool boolValue)
        {
            string result = "0";

            if (boolValue)
                result = "1";

            return result;
        }
        #endregion
    }
}
