/*
 * Routes CANopen communication requests, given as XML strings, to the base class's connect,
 * disconnect, transaction and abort handlers, choosing the handler by the name of the request's
 * root element. Retry counts come from a transfer config file read once in the constructor.
 * Timeouts are parsed on each call from a timeOut attribute on the request's root element. An EDS
 * description is fetched through an internal service and cached until OnTopologyChanged marks it
 * stale. Parameter values are requested by building a GetParameters XML buffer and passing it to
 * another internal service.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;

using EDSParser;
using EDSParser.EDS;

using TechnologicalKernel.Shared;

using Tools;

namespace TechnologicalKernel.Communication.Protocols
{
    using CommonTools = TechnologicalKernel.Shared.CommonTools;

    internal class CANopenProtocol : Protocol
    {
        #region Commands

        /// <summary>
        /// Identifier exposed through ProtocolId.
        /// </summary>
        public const string PROTOCOL_ID = "5acf9421-8950-4d76-845d-0dba019a4944";
        /// <summary>
        /// Request names are matched against the root element name of an incoming request and serve
        /// as keys into executors.
        /// </summary>
        public const string CONNECT_ID_REQUEST = "CANConnectRequest";
        public const string DISCONNECT_ID_REQUEST = "CANDisconnectRequest";
        public const string ABORT_REQUEST = "CANAbortRequest";
        public const string SDO_DOWNLOAD_REQUEST = "CANSDODownloadRequest";
        /// <summary>
        /// The two response names are not registered in executors, so ExecuteComRequest has no
        /// handler for them.
        /// </summary>
        public const string SDO_DOWNLOAD_RES = "SDODownloadResponse";
        public const string SDO_UPLOAD_RES = "SDOUploadResponse";
        public const string SDO_UPLOAD_REQUEST = "CANSDOUploadRequest";

        private delegate string ComRequestExecutor(string argument);

        #endregion

   
        /// <summary>
        /// Cached result of GetCurrentEds; stays null until a parse has run.
        /// </summary>
        private EDSFile currentEDSFile;

        private const string CAN_OPEN_CONNECTION_INFO_FILE = "CanOpenTransferConfig.xml";

        Protocol.TransferConfigParams CanOpenConfigParams;

        /// <summary>
        /// Set by OnTopologyChanged and cleared only after a reparse, so a stale cache is rebuilt
        /// on the next GetCurrentEds call.
        /// </summary>
        private bool edsChanged;
        /// <summary>
        /// Maps a root element name to the base-class handler that processes the whole request
        /// string.
        /// </summary>
        private readonly Dictionary<string, ComRequestExecutor> executors;

        public CANopenProtocol(CommunicationDataConvertor convertor, KernelInterfaces.Architecture.IMessageExecutor akMessenger, string systemTag, CommunicationManager communicationManager)
            : base(convertor, akMessenger, systemTag, communicationManager)
        {
            this.executors = new Dictionary<string, ComRequestExecutor>();
            this.executors.Add(CONNECT_ID_REQUEST, this.DoConnect);
            this.executors.Add(DISCONNECT_ID_REQUEST, this.DoDisconnect);
            // Both SDO directions are handled by the same DoTransaction handler.
            this.executors.Add(SDO_DOWNLOAD_REQUEST, this.DoTransaction);
            this.executors.Add(SDO_UPLOAD_REQUEST, this.DoTransaction);
            this.executors.Add(ABORT_REQUEST, this.DoAbort);
            this.edsChanged = false;
            
            CanOpenConfigParams = ReadDefaultTransferConfig(CAN_OPEN_CONNECTION_INFO_FILE);
        }

        /// <summary>
        /// The retry getters ignore their argument and return the same configured default for every
        /// request.
        /// </summary>
        public override int GetRetryNumber(string transactionRequest)
        {
            return CanOpenConfigParams.defaultRetryNumber;
        }

        public override int GetConnectRetryNumber(string transactionRequest)
        {
            return CanOpenConfigParams.defaultConnectRetryNumber;
        }

        public override int GetDisconnectRetryNumber(string transactionRequest)
        {
            return CanOpenConfigParams.defaultDisconnectRetryNumber;
        }

        protected override string ProtocolId
        {
            get { return PROTOCOL_ID; }
        }

        /// <summary>
        /// Reads the root element after an optional XML declaration and adds 5000 to its timeOut
        /// attribute, so timeOut="2000" yields 7000; a missing attribute makes Int32.Parse throw.
        /// </summary>
        public override int GetConnectTimeOut(string connectArgs)
        {
            const string timeOutAttributeName = "timeOut";

            XmlReader reader = CommonTools.CreateXmlReader(communicationManager.FilesManager,
                                                           connectArgs, true, true, true);

            reader.Read();

            // Skipping the declaration leaves the reader on the element whose attributes are read
            // below.
            if (reader.NodeType == XmlNodeType.XmlDeclaration) reader.Read();

            return Int32.Parse(reader.GetAttribute(timeOutAttributeName)) + 5000;
        }

        public override int GetDisconnectTimeOut(string disconnectArgs)
        {
            const string timeOutAttributeName = "timeOut";

            XmlReader reader = CommonTools.CreateXmlReader(communicationManager.FilesManager, disconnectArgs,
                                                           true, true, true);
            
            reader.Read();

            if (reader.NodeType == XmlNodeType.XmlDeclaration) reader.Read();

            // Unlike the connect timeout, this value is returned with no added margin.
            return Int32.Parse(reader.GetAttribute(timeOutAttributeName));
        }

        public override int GetTransactionTimeOut(string transactionRequest)
        {
            const string timeOutAttributeName = "timeOut";

            XmlReader reader = CommonTools.CreateXmlReader(communicationManager.FilesManager, transactionRequest,
                                                           true, true, true);

            reader.Read();

            if (reader.NodeType == XmlNodeType.XmlDeclaration) reader.Read();

            // A request without a timeOut attribute gets 0 instead of an exception.
            return reader.GetAttribute(timeOutAttributeName) == null
                ? 0
                : Int32.Parse(reader.GetAttribute(timeOutAttributeName));
        }

        public override string ExecuteComRequest(string argument)
        {
            string methodName;

            XmlReader reader = CommonTools.CreateXmlReader(communicationManager.FilesManager, argument, true, true, true);
            
            reader.Read();

            if (reader.NodeType == XmlNodeType.XmlDeclaration) reader.Read();
            
            // The root element name selects the handler, for example CANSDOUploadRequest picks
            // DoTransaction.
            methodName = reader.Name;

            // The full original string is passed on rather than the reader; a name with no entry
            // makes the dictionary indexer throw KeyNotFoundException.
            return executors[methodName].Invoke(argument);
        }

        protected override IProtocolConvertor InstanciateConvertor()
        {
            return new CANopenConvertor(this, communicationManager.FilesManager, systemTag);
        }

        public override void OnTopologyChanged(string eventArgs, string absolutDataPath)
        {
            // The reload happens lazily in GetCurrentEds rather than here.
            this.edsChanged = true;
        }

        public EDSFile GetCurrentEds()
        {

            if (this.currentEDSFile == null || edsChanged)
            {

                string edsString = communicationManager.servicesProvider.ExecuteInternalService("SystemEDSFileProvider", "");

                // Parses when the reply is null, empty or lacks "<Error "; an error reply keeps
                // the previous cache and leaves edsChanged set, so the next call asks again.
                if (string.IsNullOrEmpty(edsString) || !edsString.Contains("<Error "))
                {
                    EDSParser.EDSParser parser = new EDSParser.EDSParser();
                    this.currentEDSFile = parser.Parse(edsString, communicationManager.FilesManager);
                    this.edsChanged = false;
                }
            }

            // Can still be null if no reply has ever been parsed.
            return this.currentEDSFile;
        }

        /// <summary>
        /// Writes one Param element per object, with the Index and SubIndex values as ToString()
        /// text, inside a GetParameters buffer.
        /// </summary>
        public string GetParametersValues(IEnumerable<CANobject> parametersToGet)
        {
           
            StringBuilder sb = new StringBuilder();

            XmlWriter writer = CommonTools.CreateXmlWriter(true, sb);

            CommonTools.StartBuffer(writer, "GetParameters", null);

            foreach (var parameterToGet in parametersToGet)
            {
                writer.WriteStartElement("Param");
                writer.WriteAttributeString("index", parameterToGet.Index.ToString());
                writer.WriteAttributeString("subIndex", parameterToGet.SubIndex.ToString());
                writer.WriteEndElement();
            }

            CommonTools.CloseBuffer(writer);

            // The service's reply string is returned unchanged; sb is read only after CloseBuffer
            // has finished the writer's output.
            return communicationManager.servicesProvider.ExecuteInternalService("SystemGetParameters", sb.ToString());

        }
    }
}
