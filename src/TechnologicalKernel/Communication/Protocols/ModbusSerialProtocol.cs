/*
 * Routes Modbus serial communication requests, given as XML strings, to the base class's connect,
 * disconnect, transaction and abort handlers, choosing the handler by the name of the request's
 * root element. Reads, single and multiple register writes, private requests, device
 * identification and diagnostics all share DoTransaction. Retry counts come from a transfer config
 * file read once in the constructor. Timeouts are parsed on each call from the root element's
 * timeOut attribute. Topology changes are ignored because nothing is cached here.
 */
using System.Collections.Generic;
using System.Xml;


using TechnologicalKernel.Shared;

namespace TechnologicalKernel.Communication.Protocols
{
    using CommonTools = TechnologicalKernel.Shared.CommonTools;

    internal class ModbusSerialProtocol : Protocol
    {
        private delegate string ComRequestExecutor(string argument);

        /// <summary>
        /// Identifier exposed through ProtocolId.
        /// </summary>
        private const string PROTOCOL_ID = "59629a40-285f-11db-a98b-0800200c9a66";

        /// <summary>
        /// Request names are compared with an incoming request's root element name and serve as
        /// keys into executors.
        /// </summary>
        public const string CONNECT_ID_REQUEST = "MBConnectRequest";
        public const string DISCONNECT_ID_REQUEST = "MBDisconnectRequest";

        public const string READ_HOLDING_REGISTERS_REQUEST = "MBReadHoldingRegistersRequest";
        public const string ABORT_REQUEST = "MBAbortRequest";
        public const string PRIVATE_REQUEST_REQUEST = "MBPrivateRequest";
        /// <summary>
        /// Response names, including MODBUS_ERROR, are not executor keys, so ExecuteComRequest has
        /// no handler for them.
        /// </summary>
        public const string PRIVATE_REQUEST_RESPONSE = "PrivateModbusRsp";
        public const string DEVICE_IDENTIFICATION_REQUEST = "MBReadDeviceIdentificationRequest";
        public const string WRITE_SINGLE_REGISTER_REQUEST = "MBWriteSingleRegisterRequest";
        public const string WRITE_SINGLE_REGISTER_RESPONSE = "WriteSingleRegisterRsp";
        public const string WRITE_MULTIPLE_REGISTER_REQUEST = "MBWriteMultipleRegistersRequest";
        public const string WRITE_MULTIPLE_REGISTER_RESPONSE = "WriteMultipleRegistersRsp";
        public const string READ_HOLDING_REGISTERS_RESPONSE = "ReadHoldingRegistersRsp";
        public const string DEVICE_IDENTIFICATION_RESPONSE = "ReadDeviceIdentificationRsp";
        public const string DIAGNOSTIC_REQUEST = "MBDiagnosticsRequest";
        public const string DIAGNOSTIC_RESPONSE = "DiagnosticsRsp";

        public const string MODBUS_ERROR = "ModbusExceptionRsp";

        private const string MODBUS_CONNECTION_INFO_FILE = "ModbusTransferConfig.xml";

        /// <summary>
        /// Defaults loaded once in the constructor; every retry getter reads from this value.
        /// </summary>
        Protocol.TransferConfigParams ModbusConfigParams;

        /// <summary>
        /// Maps a root element name to the base-class handler that receives the whole request
        /// string.
        /// </summary>
        private readonly Dictionary<string, ComRequestExecutor> executors;

        public ModbusSerialProtocol(CommunicationDataConvertor convertor, KernelInterfaces.Architecture.IMessageExecutor akMessenger, string systemTag, CommunicationManager communicationManager)
            : base(convertor, akMessenger, systemTag, communicationManager)
        {
            this.executors = new Dictionary<string, ComRequestExecutor>();
            this.executors.Add(CONNECT_ID_REQUEST, this.DoConnect);
            this.executors.Add(DISCONNECT_ID_REQUEST, this.DoDisconnect);
            // Every data request shares DoTransaction; only connect, disconnect and abort have
            // dedicated handlers.
            this.executors.Add(READ_HOLDING_REGISTERS_REQUEST, this.DoTransaction);
            this.executors.Add(PRIVATE_REQUEST_REQUEST, this.DoTransaction);
            this.executors.Add(DEVICE_IDENTIFICATION_REQUEST, this.DoTransaction);
            this.executors.Add(WRITE_SINGLE_REGISTER_REQUEST, this.DoTransaction);
            this.executors.Add(WRITE_MULTIPLE_REGISTER_REQUEST, this.DoTransaction);
            this.executors.Add(ABORT_REQUEST, this.DoAbort);
            this.executors.Add(DIAGNOSTIC_REQUEST, this.DoTransaction);
            
            ModbusConfigParams = ReadDefaultTransferConfig(MODBUS_CONNECTION_INFO_FILE);
        }

        /// <summary>
        /// The retry getters ignore their argument, so every request of a kind gets the same count.
        /// </summary>
        public override int GetRetryNumber(string transactionRequest)
        {
            return ModbusConfigParams.defaultRetryNumber;
        }

        public override int GetConnectRetryNumber(string transactionRequest)
        {
            return ModbusConfigParams.defaultConnectRetryNumber;
        }

        public override int GetDisconnectRetryNumber(string transactionRequest)
        {
            return ModbusConfigParams.defaultDisconnectRetryNumber;
        }

        protected override string ProtocolId
        {
            get { return PROTOCOL_ID; }
        }
        
        /// <summary>
        /// Returns the root element's timeOut attribute as is, with no margin added; a missing
        /// attribute makes int.Parse throw.
        /// </summary>
        public override int GetConnectTimeOut(string connectArgs)
        {
            const string timeOutAttributeName = "timeOut";

            XmlReader reader = CommonTools.CreateXmlReader(communicationManager.FilesManager, connectArgs, true, true, true);

            reader.Read();

            // Skipping an optional XML declaration leaves the reader on the root element whose
            // attribute is read.
            if (reader.NodeType == XmlNodeType.XmlDeclaration) reader.Read();

            return int.Parse(reader.GetAttribute(timeOutAttributeName));
        }

        public override int GetDisconnectTimeOut(string disconnectArgs)
        {
            const string timeOutAttributeName = "timeOut";

            XmlReader reader = CommonTools.CreateXmlReader(communicationManager.FilesManager, disconnectArgs, true, true, true );

            reader.Read();

            if (reader.NodeType == XmlNodeType.XmlDeclaration) reader.Read();

            // As with connect, a missing or non-numeric timeOut throws instead of falling back to
            // a default.
            return int.Parse(reader.GetAttribute(timeOutAttributeName));
        }

        public override int GetTransactionTimeOut(string transactionRequest)
        {
            const string timeOutAttributeName = "timeOut" ;

            XmlReader reader = CommonTools.CreateXmlReader(communicationManager.FilesManager, transactionRequest, true, true, true  );

            reader.Read();

            if (reader.NodeType == XmlNodeType.XmlDeclaration) reader.Read();

            // A request without a timeOut attribute gets 0, for example a read request that
            // carries only register fields.
            return reader.GetAttribute(timeOutAttributeName) == null ? 0 : int.Parse(reader.GetAttribute(timeOutAttributeName));
        }

        public override string ExecuteComRequest(string argument)
        {
            XmlReader reader = CommonTools.CreateXmlReader(communicationManager.FilesManager, argument, true, true, true);
         
            reader.Read();
            
            if (reader.NodeType == XmlNodeType.XmlDeclaration) reader.Read();

            // The element name selects the handler, so MBDiagnosticsRequest resolves to
            // DoTransaction.
            string methodName = reader.Name;

            // The original string, not the reader, is handed to the handler; an unregistered name
            // makes the dictionary indexer throw KeyNotFoundException.
            return this.executors[methodName].Invoke(argument);
        }

        protected override IProtocolConvertor InstanciateConvertor()
        {
            return new ModbusSerialConvertor(this, communicationManager.FilesManager, systemTag);
        }

        /// <summary>
        /// Intentionally a no-op, since this protocol holds no per-topology cache to invalidate.
        /// </summary>
        public override void OnTopologyChanged(string eventsArgs, string absolutDataPath)
        {
            return;
        }
        
    }
}
