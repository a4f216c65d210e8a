/*
 * Adapts the generic Protocol base to Modbus TCP, where each command arrives as an XML string
 * whose root element name picks a handler and whose timeOut attribute sets the wait. The
 * constructor fills the dispatch table and loads retry defaults from a config file, so both exist
 * before any request is run. The retry getters then return those defaults whatever request is
 * passed. Data conversion goes to a ModbusTCPConvertor bound to this instance and the manager's
 * file manager.
 */
namespace TechnologicalKernel.Communication.Protocols
{
    using System;
    using System.Collections.Generic;
    using System.Xml;
    using TechnologicalKernel.Shared;
    using KernelInterfaces.Architecture;

    internal class ModbusTCPProtocol : Protocol
    {
        //nous définissons nos propre constantes locales pour la compréhension de l'application
        private const string PROTOCOL_ID = "59629a41-285f-11db-a98b-0800200c9a66";
        /// <summary>
        /// Request names must equal the root element name of incoming XML exactly, because
        /// ExecuteComRequest uses that name as the dictionary key.
        /// </summary>
        public const string CONNECT_ID_REQUEST = "MBConnectRequest";       
        public const string DISCONNECT_ID_REQUEST = "MBDisconnectRequest";   
        public const string READ_HOLDING_REGISTERS_REQUEST = "MBReadHoldingRegistersRequest";
        public const string ABORT_REQUEST = "MBAbortRequest";   
        public const string PRIVATE_REQUEST_REQUEST = "MBPrivateRequest";
        /// <summary>
        /// Response names such as this one are not used for dispatch in this class.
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
        //for default config params
        private const string MODBUS_CONNECTION_INFO_FILE = "ModbusTransferConfig.xml";
        //default config params
        private Protocol.TransferConfigParams ModbusConfigParams;

        private delegate string ComRequestExecutor(string argument);
        /// <summary>
        /// Keys are request root names; Add throws on a duplicate key, so each request constant may
        /// be registered once only.
        /// </summary>
        private readonly Dictionary<string, ComRequestExecutor> executors;


        public ModbusTCPProtocol(CommunicationDataConvertor convertor, IMessageExecutor akMessenger, string systemTag, CommunicationManager communicationManager)
            : base(convertor, akMessenger, systemTag, communicationManager)
		{
            executors = new Dictionary<string, ComRequestExecutor>();
            executors.Add(CONNECT_ID_REQUEST, DoConnect);
            executors.Add(DISCONNECT_ID_REQUEST, DoDisconnect);
            // Every data exchange (read, write, identification, private, diagnostics) shares one
            // handler; only connect, disconnect and abort get their own.
            executors.Add(READ_HOLDING_REGISTERS_REQUEST, DoTransaction);
            executors.Add(PRIVATE_REQUEST_REQUEST, DoTransaction);
            executors.Add(DEVICE_IDENTIFICATION_REQUEST, DoTransaction);
            executors.Add(WRITE_SINGLE_REGISTER_REQUEST, DoTransaction);
            executors.Add(WRITE_MULTIPLE_REGISTER_REQUEST, DoTransaction);
            executors.Add(ABORT_REQUEST, DoAbort);
            executors.Add(DIAGNOSTIC_REQUEST, DoTransaction);

            // Loaded once per instance; every retry getter below reads from this value.
            ModbusConfigParams = ReadDefaultTransferConfig(MODBUS_CONNECTION_INFO_FILE);
		}

        /// <summary>
        /// The request argument is ignored, so every transaction gets the same configured retry
        /// count.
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

        public override Int32 GetConnectTimeOut(String connectArgs)
        {
            //Connect-Request
            XmlReader reader = CommonTools.CreateXmlReader(communicationManager.FilesManager, connectArgs, true, true, true, new string[0]);
            // The first Read may land on the XML declaration; skipping it leaves the reader on the
            // root element, which holds the timeOut attribute.
            reader.Read();
            if (XmlNodeType.XmlDeclaration == reader.NodeType) reader.Read();
            //On récupère le timeout
            String timeoutString = reader.GetAttribute("timeOut");
            // Int32.Parse throws if the root has no timeOut attribute, so connect requests must
            // carry one; for example timeOut="5000" yields 5000.
            return Int32.Parse(timeoutString);
        }

        public override Int32 GetDisconnectTimeOut(String disconnectArgs)
        {
            //Disconnect-Request
            XmlReader reader = CommonTools.CreateXmlReader(communicationManager.FilesManager, disconnectArgs, true, true, true, new string[0]);
            reader.Read();
            if (XmlNodeType.XmlDeclaration == reader.NodeType) reader.Read();
            //On récupère le timeout
            String timeoutString = reader.GetAttribute("timeOut");
            return Int32.Parse(timeoutString);
        }

        public override Int32 GetTransactionTimeOut(String transactionRequest)
        {
            //Transaction-Request
            XmlReader reader = CommonTools.CreateXmlReader(communicationManager.FilesManager, transactionRequest, true, true, true, new string[0]);
            reader.Read();
            if (XmlNodeType.XmlDeclaration == reader.NodeType) reader.Read();
            //On récupère le timeout
            String timeoutString = reader.GetAttribute("timeOut");
            // A transaction without a timeOut attribute yields 0 instead of throwing.
            return (null == timeoutString) ? 0 : Int32.Parse(timeoutString);
        }

      	/// <summary>
      	/// Parses only far enough to name the root element, then hands the whole unparsed string to
      	/// the chosen handler.
      	/// </summary>
      	public override String ExecuteComRequest(string argument)
        {
            // determination du type du resquest
            XmlReader reader = CommonTools.CreateXmlReader(communicationManager.FilesManager, argument, true, true, true, new string[0]);
            reader.Read();
            if (XmlNodeType.XmlDeclaration == reader.NodeType) reader.Read();
            String typeRequest = reader.Name;
            // An unregistered root name, such as MBAbort instead of MBAbortRequest, makes the
            // dictionary lookup throw KeyNotFoundException.
            return executors[typeRequest](argument);
        }

        protected override IProtocolConvertor InstanciateConvertor()
        {
            // Passes this instance so the convertor can reach protocol settings through it.
            return new ModbusTCPConvertor(this, communicationManager.FilesManager, systemTag, communicationManager);
        }

        /// <summary>
        /// Topology changes leave this protocol's state untouched.
        /// </summary>
        public override void OnTopologyChanged(string eventsArgs, string absolutDataPath)
        {
            // nothing to do for modbus
        }
    }
}
