using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Xml;
using Jigfdt.Fdt100;
using KernelInterfaces.Architecture;

namespace TechnologicalKernel.Communication
{
	using CommonTools = TechnologicalKernel.Shared.CommonTools;

	/// <summary>
	/// This class is the base implementation of the IFdtCommunicationEvents interface 
	/// for the different protocol that can be used by the technological kernel. 
	/// If a protocol have specific needs, it can inherit from this class to implement 
	/// its own behaviour.
	/// </summary>
	internal abstract class Protocol : IFdtCommunicationEvents, IFdtCommunicationEvents2
	{
		#region InnerClass
		/// <summary>
		/// Contains parameters that can be defined in the UserConnection part of the configuration file.
		/// </summary>
		protected struct TransferConfigParams
		{
			/// <summary>
			/// This is the default number of time a request have to be 
			/// executed if an error occured.
			/// </summary>
			public byte defaultRetryNumber;

			/// <summary>
			/// Defines the default number of time a request have to be executed if a
			/// connection error occured.
			/// </summary>
			public int defaultConnectRetryNumber;

			/// <summary>
			/// Defines the default number of time a request have to be executed if a
			/// disconnection error occured.
			/// </summary>
			public int defaultDisconnectRetryNumber;
		}
		#endregion



		#region Data
		/// <summary>
		/// The convertor used to exchange data between Ps3 format and FDT format.
		/// </summary>
		private readonly CommunicationDataConvertor convertor;

		/// <summary>
		/// Id of the last invoke of the FDT request the program is waiting the answer.
		/// </summary>
		/// <seealso cref="currentResponse"/>
		private String currentInvokeId;
		
		/// <summary>
		/// Response of the last FDT request the program is wanting for.
		/// </summary>
		/// <seealso cref="currentInvokeId"/>
		private String currentResponse;
		
		/// <summary>
		/// The interface reference used to execute a FDT request onto the COM Dtm.
		/// </summary>
		private IFdtCommunication fdtCommunication;
		
		/// <summary>
		/// Parameters of the current request processed by the COM Dtm and the program.
		/// </summary>
		private RequestParameters currentRequestParams;
		
		/// <summary>
		/// Object to use to execute a service that is not yet implemented into
		/// a FDT service by the manufacturer.
		/// </summary>
		protected IMessageExecutor messagesExecutor;
		
		/// <summary>
		/// The system tag of the target (fieldbus) the technological kernel is running for.
		/// </summary>
		protected String systemTag;
		
		/// <summary>
		/// Reference to the Ps3 communication manager.
		/// </summary>
		protected readonly CommunicationManager communicationManager;
		
		/// <summary>
		/// Object that signifies if the connection has been aborted or not.
		/// </summary>
		private ManualResetEvent connectionAborted;
		
		/// <summary>
		/// The convertor used the exchange data between Ps3 format and FDT format
		/// for the current protocol.
		/// </summary>
		protected IProtocolConvertor protocolConvertor;
		
		/// <summary>
		/// Flags that says if a timeout has occured or not with th fieldbus.
		/// </summary>
		private volatile bool timeOutOccured;
		#endregion



		#region Abstract Methods and Properties
		/// <summary>
		/// Returns the particular TimeOut value defined for the current protocol for  
		/// connection requests.
		/// </summary>
		/// <param name="connectArgs">Xml data that contains information about the connection.</param>
		/// <returns>The TimeOut value.</returns>
		public abstract int GetConnectTimeOut(String connectArgs);

		/// <summary>
		/// Returns the particular TimeOut value defined for the current protocol for  
		/// disconnection requests.
		/// </summary>
		/// <param name="disconnectArgs">Xml data that contains information about the disconnection.</param>
		/// <returns>TimeOut value.</returns>
		public abstract int GetDisconnectTimeOut(String disconnectArgs);

		/// <summary>
		/// Returns the particular TimeOut value defined for the current protocol for 
		/// normal transaction requests between the KERNEL and the fieldbus.
		/// </summary>
		/// <param name="transactionRequest">Xml data the TimeOut value is related to.</param> 
		/// <returns>TimeOut value.</returns>
		public abstract int GetTransactionTimeOut(String transactionRequest);

		/// <summary>
		/// Returns the particular retry number value defined for the current protocol 
		/// for normal transaction requests between the KERNEL and the fieldbus.
		/// </summary>
		/// <param name="transactionRequest">Xml data the TimeOut value is related to.</param> 
		/// <returns>TimeOut value.</returns>
		public abstract int GetRetryNumber(String transactionRequest);

		/// <summary>
		/// Returns the particular retry number value defined for the current protocol 
		/// for connection requests between the KERNEL and the fieldbus.
		/// </summary>
		/// <param name="transactionRequest">Xml data the TimeOut value is related to.</param> 
		/// <returns>Retry number.</returns>
		public abstract int GetConnectRetryNumber(String transactionRequest);

		/// <summary>
		/// Returns the particular retry number value defined for the current protocol 
		/// for disconnection requests between the KERNEL and the fieldbus.
		/// </summary>
		/// <param name="transactionRequest">Xml data the TimeOut value is related to.</param> 
		/// <returns>Retry number.</returns>
		public abstract int GetDisconnectRetryNumber(String transactionRequest);

		/// <summary>
		/// Get the identifier of the communication DTM
		/// </summary>
		protected abstract String ProtocolId { get; }

		/// <summary>
		/// Execute a service specific to the com dtm.
		/// </summary>
		/// <param name="argument">Arguments of the command.</param>
		/// <returns>?</returns>
		public abstract String ExecuteComRequest(String argument);

		/// <summary>
		/// Returns an instance of the convertor associated with the current 
		/// communication protocol.
		/// </summary>
		/// <returns>The convertor instance.</returns>
		protected abstract IProtocolConvertor InstanciateConvertor();

		/// <summary>
		/// Method called when topology of the target (fieldbus) is changed 
		/// by asynchronous devices events.
		/// </summary>
		/// <param name="eventsArgs">CommEvenReport content.</param>
		/// <param name="absolutDataPath">Absolut path of the data following.</param>
		public abstract void OnTopologyChanged(String eventsArgs, String absolutDataPath);

		#endregion



		#region Interface
		/// <summary>
		/// Guards currentRequestParams and currentResponse, which the waiting thread clears while
		/// COM callbacks may be storing a response.
		/// </summary>
		private Object currentRequestParamsLocker = new object();
		/// <summary>
		/// Serialises DoConnect, DoDisconnect and DoTransaction so that only one invoke id and one
		/// RequestParameters are pending at a time.
		/// </summary>
		private Object communicationLock = new object();
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="convertor">The convertor the protocol have to use to 
		/// exchange data with PS3 formatted data and FDT format data.
		/// </param>
		/// <param name="akMessenger">Messenger the protocol have to execute 
		/// specific services.</param>
		/// <param name="systemTag">The system tag of the target of the technological kernel.</param>
		/// <param name="communicationManager">Reference to the communication manager.</param>
		public Protocol(CommunicationDataConvertor convertor, IMessageExecutor akMessenger, String systemTag, CommunicationManager communicationManager)
		{
			this.communicationManager = communicationManager;
			this.convertor = convertor;
			this.systemTag = systemTag;
			messagesExecutor = akMessenger;
			currentResponse = null;
			currentRequestParams = null;
			connectionAborted = new ManualResetEvent(false);
			timeOutOccured = false;
		}
		#endregion




		#region Protected methods
		/// <summary>
		/// Reads the retry defaults from the protocols folder under the data folder. When the file
		/// is absent, all three counts are 3.
		/// </summary>
		protected TransferConfigParams ReadDefaultTransferConfig(String ConnectionInfoFile)
		{
			TransferConfigParams res = new TransferConfigParams();
			String path = Path.Combine( communicationManager.FilesManager.DataFolderAbsolutePath, "./protocols/" + ConnectionInfoFile );

			if(File.Exists(path))
            {
				XmlReader protocolConnectionInfo = CommonTools.CreateXmlReader(File.ReadAllText(path), true, true, true);
				res = SetDefaultTransferInfo(protocolConnectionInfo);
				protocolConnectionInfo.Close();
			}
			else
			{
				res.defaultRetryNumber = 3;
				res.defaultConnectRetryNumber = res.defaultRetryNumber;
				res.defaultDisconnectRetryNumber = res.defaultRetryNumber;
			}
			
			return res;
		}
		
		/// <summary>
		/// DefaultRetryNumber stays 0 when absent. The connect and disconnect counts fall back to
		/// that value whenever their own attribute is absent or empty.
		/// </summary>
		private TransferConfigParams SetDefaultTransferInfo(XmlReader inputReader)
		{
			TransferConfigParams res = new TransferConfigParams();
			
			if(inputReader.Name != "TransferConfig")
			{
				CommonTools.ReadToMandatoryElement(inputReader, "TransferConfig");
				
				// Default Retry Number
				String did = inputReader.GetAttribute("DefaultRetryNumber");
				if(!String.IsNullOrEmpty(did))
				{
					// Byte.Parse throws on non-numeric text or on values above 255.
					res.defaultRetryNumber = Byte.Parse(did);
				}

				// Default Connect Retry Number
				String dcrn = inputReader.GetAttribute("DefaultConnectRetryNumber");
				res.defaultConnectRetryNumber = !String.IsNullOrEmpty(dcrn) ? Convert.ToInt32(dcrn, 10) : res.defaultRetryNumber;


				// Default Disonnect Retry Number
				String ddrn = inputReader.GetAttribute("DefaultDisonnectRetryNumber");
				res.defaultDisconnectRetryNumber = !String.IsNullOrEmpty(ddrn) ? Convert.ToInt32(ddrn, 10) : res.defaultRetryNumber;
			}

			return res;
		}
		#endregion



		#region Public methods
		/// <summary>
		/// Returns the convertor associated to this protocol.
		/// </summary>
		/// <returns>The convertor.</returns>
		public IProtocolConvertor GetConvertor()
		{
			// Created on first call only. SetParameters and GetChannels read the protocolConvertor
			// field directly, so this must have run before either of them.
			if (protocolConvertor == null)
			{
				protocolConvertor = InstanciateConvertor();
			}
			return protocolConvertor;
		}
		
		/// <summary>
		/// Get the protocol identifier.
		/// </summary>
		public String GetProtocolId()
		{
			// Always lower case, whatever case the subclass uses for ProtocolId.
			return ProtocolId.ToLower();
		}
		
		/// <summary>
		/// Set interface to which to send FDT requerst to.
		/// </summary>
		/// <param name="comDtm">New value.</param>
		public void SetComDtm(IFdtCommunication comDtm)
		{
			fdtCommunication = comDtm;
		}
		#endregion


		
		#region Private methods
		#region InnerClass
		/// <summary>
		/// This class contains the information about the result of a request 
		/// to the COM Dtm.
		/// </summary>
		internal struct RequestResult
		{
			/// <summary>
			/// True if the request has succeed. False otherwise.
			/// </summary>
			public bool success;

			/// <summary>
			/// True if the request has failed because of a TimeOut or because the 
			/// request have been refused.
			/// </summary>
			public bool timeOutOrRefused;

			/// <summary>
			/// If an error occured, this string contains the description of this error.
			/// </summary>
			public String errorDesc;

			/// <summary>
			/// The response of the COM Dtm once the request has been processed.
			/// </summary>
			public string result;

			/// <summary>
			/// The FDT report of the COM Dtm, kept for the failure handlers.
			/// </summary>
			public string fdtResponse;
		}
		#endregion

		/// <summary>
		/// Wait untill the response of the last FDT request is received.
		/// </summary>
		/// <param name="timeout">Maximum time the function have to wait to get the response.</param>
		/// <param name="formatId">Id of the format the response have to take in Ps3.</param>
		/// <returns>A structure containing the result of the waiting. See the struct for more information.</returns>
		private RequestResult WaitForResponse(int timeout, Enum formatId)
		{
			// Precondition: the caller has set currentRequestParams and queued its Request under
			// communicationLock. On return, currentRequestParams and currentResponse are null.
			// result holds the PS3 response on success, otherwise a ComError document.
			RequestResult r = new RequestResult();
			r.success = false;
			r.timeOutOrRefused = false;
			r.errorDesc = String.Empty;

			// Tableau contenant les conditions d'attente
			EventWaitHandle[] waitHandles = {currentRequestParams.requestFinished, connectionAborted};
			
			currentRequestParams.startRequest.Set();

			String res;
			// Index 0 is requestFinished and index 1 is connectionAborted. WaitTimeout means
			// neither was signalled within the timeout.
			int waitId = WaitHandle.WaitAny(waitHandles, timeout, true);
			
			if(waitId != WaitHandle.WaitTimeout && waitId != 1)			// Le request a bien fonctionné
			{
				// StoreResponseAndWakeUp sets RequestSent just before requestFinished. When it is
				// still false here, requestFinished was signalled without a stored response.
				if(currentRequestParams.RequestSent)	// Request correctly sent ?
				{
					// Null only when the response's first element under FDT is not
					// fdt:CommunicationError, which is the success path.
					res = BuildErrorMessage(currentResponse);

					if(res == null)					// Response ok
					{
						res = convertor.FromFdtDtmToPS3(formatId, currentResponse);
						r.success = true;
					}
					else			// Communication error
					{
						r.errorDesc = "TK error : TimeOut or refused during last communication call.";
						// Only timeout and noConnection count as retryable; any other
						// communication error ends the retry loop.
						r.timeOutOrRefused = IsTimeout(currentResponse);
					}
				}
				else		// A FDT method failed.
				{
					r.errorDesc = "TK error : The request was refused by the Com Dtm.";
					res = BuildErrorMessage(null);
					r.timeOutOrRefused = true;
				}
			}
			else		// Le processing du request n'a pas aboutît
			{
				if(waitId == 1)
				{
					r.errorDesc = "Protocol : Connection aborted by com Dtm.";
				}
				else
				{
					r.errorDesc = "Protocol : Timeout occured ...";
					// This flag is sticky. DoTransaction sends nothing while it is set,
					// DoDisconnect makes a single attempt, and only a successful DoConnect clears
					// it.
					timeOutOccured = true;
				}
				r.timeOutOrRefused = true;
				res = BuildErrorMessage(null);
			}

			// Nettoyer les variables
			lock (currentRequestParamsLocker)
			{
				r.fdtResponse = currentResponse;
				currentRequestParams = null;
				currentResponse = null;
			}
			// True for every outcome except a timeout. After a timeout the invoke id is kept until
			// the next request replaces it, but a late response is still dropped because
			// currentRequestParams is null.
			if (waitId != WaitHandle.WaitTimeout || waitId == 1)
			{
				currentInvokeId = null;
			}

			r.result = res;

			return r;
		}

		/// <summary>
		/// Constructs a communication error message using Ps3 Convention form a FDT report comming from the com Dtm.
		/// </summary>
		/// <param name="fdtResponse">The last response acquired from the COM Dtm.</param>
		/// <returns>The error message or null if no error occured.</returns>
		private static String BuildErrorMessage(String fdtResponse)
		{
			// Null or empty input yields a refused ComError. A CommunicationError report is
			// rewritten, e.g. <fdt:CommunicationError communicationError="timeout"
			// descriptor="x"/> becomes <ComError errorType="timeout" description="x"/>. Any other
			// report returns null, which means no error.
			String res = null;
			
			if(String.IsNullOrEmpty(fdtResponse))
			{
				res = "<ComError errorType=\"refused\"/>";
			}
			else
			{
				XmlReader fdtReader = CommonTools.CreateXmlReader(fdtResponse, true, true, true);

				// Aller à la racine
				fdtReader.ReadToFollowing("FDT");

				// Lire le premier élément
				do
				{
					fdtReader.Read();
				}while(fdtReader.NodeType != XmlNodeType.Element);

				if(fdtReader.Name == "fdt:CommunicationError")
				{
					StringBuilder parameter = new StringBuilder();
					XmlWriter writer = CommonTools.CreateXmlWriter(true, parameter);
					CommonTools.StartBuffer(writer, "ComError", null);
					CommonTools.CopyAnAttribute(fdtReader, writer, "communicationError", "errorType");
					CommonTools.CopyAnAttributeIfExists(fdtReader, writer, "descriptor", "description");
					CommonTools.CloseBuffer(writer);
					
					res = parameter.ToString();
				}
			}
	
			return res;
		}
		
		/// <summary>
		/// Tests if the error report received is a timeOut or a connection lost.
		/// </summary>
		private bool IsTimeout(String fdtError)
		{
			// A missing report counts as a timeout. Only the first fdt:CommunicationError element
			// in the report is inspected.
			bool res = false;
			
			if(String.IsNullOrEmpty(fdtError))
			{
				res = true;
			}
			else
			{
				XmlReader reader = CommonTools.CreateXmlReader(fdtError, true, true, true);
				
				if(reader.ReadToFollowing("fdt:CommunicationError"))
				{
					String errorType = reader.GetAttribute("communicationError");
					if(errorType == "timeout" || errorType == "noConnection")
					{
						res = true;
					}
				}
			}


			return res;
		}
		#endregion


		#region Protected methods
		/// <summary>
		/// Delegate used to execute internal programming services with asynchrone functions.
		/// </summary>
		protected delegate String ExecuteInternalServiceDel(String serviceId, string arguments);
		#endregion



		#region Messages
		/// <summary>
		/// Executes a connection request on the fieldbus.
		/// </summary>
		/// <param name="connectionArgs">Arguments needed to create the connection in Ps3 Format.</param>
		/// <returns>Ps3 report to transmit to the user.</returns>
		protected String DoConnect(String connectionArgs)
		{
			// The do-while always makes at least one attempt, even when the retry number is 0 or
			// negative. A retry number of 3 allows at most 3 attempts, and only timeouts and
			// refusals are retried.
			String ps3Request = convertor.FromPS3ToFdtDtm( CommunicationFormatId.ConnectRequest, connectionArgs);
			int retryNumber = GetConnectRetryNumber(connectionArgs);
			int tempo = GetConnectTimeOut(connectionArgs);

			communicationManager.OnConnecting();
			String protocolId = GetProtocolId();
			RequestResult result;

			do
			{
				lock (communicationLock)
				{
					currentInvokeId = Guid.NewGuid().ToString().ToLower();
					currentRequestParams = new ConnectParameters(fdtCommunication, ps3Request, currentInvokeId, this, protocolId, systemTag);
					ThreadPool.QueueUserWorkItem(new WaitCallback(currentRequestParams.Request));

					// Clears an abort left over from an earlier request, so that it does not end
					// this wait at once.
					connectionAborted.Reset();
					
					result = WaitForResponse(tempo, CommunicationFormatId.ConnectResponse);
					retryNumber--;
				}
			} while(result.timeOutOrRefused && retryNumber > 0);
			
			
			//Update technologicalKernel
			if(result.success)
			{
				// Re-enables DoTransaction after an earlier timeout.
				timeOutOccured = false;
				communicationManager.OnConnectSucceed();
			}
			else
			{
				// fdtResponse is null when the wait timed out or was aborted.
				communicationManager.OnConnectFailed(result.fdtResponse);
				if(result.timeOutOrRefused)
				{
					communicationManager.servicesProvider.ExecuteInternalService("NotifyCommunicationTimeout", result.errorDesc);
				}
			}

			return result.result;
		}
		
		/// <summary>
		/// Executes a disconnection request on the fieldbus.
		/// </summary>
		/// <param name="disconnectionArgs">Information about the disconnect in Ps3 Format.</param>
		/// <returns>Ps3 report to transmit to the user.</returns>
		protected String DoDisconnect(String disconnectionArgs)
		{
			String ps3Request = convertor.FromPS3ToFdtDtm( CommunicationFormatId.DisconnectRequest, disconnectionArgs);
			RequestResult result;
			int retryNumber = GetDisconnectRetryNumber(disconnectionArgs);
			int tempo = GetDisconnectTimeOut(disconnectionArgs);

			communicationManager.OnDisconnecting();
			
			// After a timeout, the disconnect is attempted exactly once, whatever the configured
			// retry number.
			if(timeOutOccured)
			{
				retryNumber = 1;
			}
			
			do
			{
				lock (communicationLock)
				{
					currentInvokeId = Guid.NewGuid().ToString().ToLower();
					currentRequestParams = new DisconnectParameters(ps3Request, fdtCommunication, currentInvokeId, this, systemTag);
					ThreadPool.QueueUserWorkItem(new WaitCallback(currentRequestParams.Request));

					result = WaitForResponse(tempo, CommunicationFormatId.DisconnectResponse);
					retryNumber--;
				}
			}while(result.timeOutOrRefused && retryNumber > 0);

			if(result.success)
			{
				communicationManager.OnDisconnectSucceed();
			}
			else
			{
				communicationManager.OnDisconnectFailed(result.fdtResponse);
				if(result.timeOutOrRefused)
				{
					communicationManager.servicesProvider.ExecuteInternalService("NotifyCommunicationTimeout", result.errorDesc);
				}
			}

			return result.result;
		}

		/// <summary>
		/// Executes a transaction over an existing connection on the fieldbus.
		/// </summary>
		/// <param name="transactionArgs">Information about the transaction in Ps3 format.</param>
		/// <returns>Ps3 report to transmit to the user.</returns>
		protected String DoTransaction(String transactionArgs)
		{
			String ps3Request = convertor.FromPS3ToFdtDtm(CommunicationFormatId.TransactionRequest, transactionArgs);
			int tempo = GetTransactionTimeOut(transactionArgs);
			int retryNumber = GetRetryNumber(transactionArgs);
			RequestResult result;

			// While a timeout is pending, nothing is sent and the returned report is null.
			if(!timeOutOccured)
			{
				do
				{
					lock (communicationLock)
					{
						currentInvokeId = Guid.NewGuid().ToString().ToLower();
						currentRequestParams = new TransactionParameters(fdtCommunication, currentInvokeId, this, ps3Request, systemTag);

						ThreadPool.QueueUserWorkItem(new WaitCallback(currentRequestParams.Request));

						result = WaitForResponse(tempo, CommunicationFormatId.TransactionResponse);	

						retryNumber--;
					}
				} while(result.timeOutOrRefused && retryNumber > 0);

				// A transaction that still times out after all retries is treated as a lost
				// connection. The manager is told the link is disconnected, but no disconnect
				// request is sent to the COM Dtm.
				if(result.timeOutOrRefused)
				{
					timeOutOccured = true;
					communicationManager.OnDisconnecting();
					communicationManager.OnDisconnectSucceed();
					communicationManager.servicesProvider.ExecuteInternalService("NotifyCommunicationTimeout", result.errorDesc);
				}
			}
			else
			{
				// The default struct has success false and a null result.
				result = new RequestResult();
			}

			return result.result;
		}
		
		/// <summary>
		/// Executes a communication supervision request on the fieldbus that aborts any dtm communication requests it is running waiting.
		/// </summary>
		/// <param name="abortArgs">Information about the abort in Ps3 Format.</param>
		/// <returns>Ps3 report to transmit to the user.</returns>
		protected String DoAbort(String abortArgs)
		{
			String fdtRequest = convertor.FromPS3ToFdtDtm(CommunicationFormatId.AbortRequest, abortArgs);

			// Any failure of Abort is ignored, and the method always returns null.
			try
			{
				fdtCommunication.Abort(fdtRequest);
			}
			catch(Exception)
			{
			}
			
			return null;
		}
		
		/// <summary>
		/// Writes the topology parameters in Ps3 Format and informs the technological library.
		/// </summary>
		/// <param name="fdtDtmParameter">Bus parameters in FDT Format.</param>
		public virtual void SetParameters(XmlReader fdtDtmParameter)
		{
			// Uses the protocolConvertor field directly, so GetConvertor must have created it
			// first.
			String ps3ProtocolInfo = protocolConvertor.ToPs3ConnectionInfo(fdtDtmParameter);
			communicationManager.SendInternalService("SetUserConnectionInfo", ps3ProtocolInfo);
		}

		/// <summary>
		/// The com dtm aborts a message.
		/// </summary>
		/// <param name="communicationReference">Dtm Parameters.</param>
		public void OnAbort(String communicationReference)
		{
			// This is set before the notifications so that a WaitForResponse in progress returns
			// at once with index 1. Only DoConnect resets the event. Until then, every wait in
			// DoDisconnect or DoTransaction also ends at once as aborted.
			connectionAborted.Set();
			
			String ps3Report = convertor.FromFdtDtmToPS3(CommunicationFormatId.OnAbortedConnection, communicationReference);
			communicationManager.servicesProvider.ExecuteInternalService("OnConnectionAborted", ps3Report);
			communicationManager.OnAbortCalled();
		}
		
		/// <summary>
		/// The com dtm returns a Response.
		/// </summary>
		private void StoreResponseAndWakeUp(String invokeId, String response)
		{
			// Responses with a null id or body are dropped. So are responses whose lowered id
			// differs from the pending one; generated ids are already lower case.
			lock(this)
			{
				if(invokeId != null && response != null)
				{
					invokeId = invokeId.ToLower();
					lock (currentRequestParamsLocker)
					{
						if( invokeId == currentInvokeId && currentRequestParams != null )
						{
							currentResponse = response;
							// RequestSent is set before requestFinished so that the woken waiter
							// sees it as true.
							currentRequestParams.RequestSent = true;
							currentRequestParams.requestFinished.Set();
						}
					}
				}
			}
		}
		
		/// <summary>
		/// The com dtm returns an answer for a connection request.
		/// </summary>
		/// <param name="invokeId">Invoke identifier.</param>
		/// <param name="response">Reponse the com dtm has got from the fieldbus.</param>
		public void OnConnectResponse(String invokeId, String response)
		{
			StoreResponseAndWakeUp(invokeId, response);
		}

		/// <summary>
		/// The com dtm returns an answer for a disconnection request.
		/// </summary>
		/// <param name="invokeId">Invoke identifier.</param>
		/// <param name="response">Reponse the com dtm has got from the fieldbus.</param>
		public void OnDisconnectResponse(String invokeId, String response)
		{
			StoreResponseAndWakeUp(invokeId, response);
		}

		/// <summary>
		/// The com dtm returns an answer for a transaction request.
		/// </summary>
		/// <param name="invokeId">Invoke identifier.</param>
		/// <param name="response">Reponse the com dtm has got from the fieldbus.</param>
		public void OnTransactionResponse(String invokeId, String response)
		{
			StoreResponseAndWakeUp(invokeId, response);
		}

		/// <summary>
		/// The com dtm returns an answer for a connection request with a field path parameter.
		/// </summary>
		/// <param name="invokeId">Invoke identifier.</param>
		/// <param name="response">Reponse the com dtm has got from the fieldbus.</param>
		public void OnConnectResponse2(String invokeId, String parentInformation, String response)
		{
			// parentInformation is not used; the response is handled like any other connect
			// response.
			StoreResponseAndWakeUp(invokeId, response);
		}
		#endregion


		#region IProtocol Membres
		/// <summary>
		/// Returns the channels managed by the driver and the protocol.
		/// </summary>
		/// <returns>Dictionnaire containing all the channel names managed by the protocol.</returns>
		public IDictionary<String, IFdtChannel> GetChannels()
		{
			// A null dictionary yields an empty result. Channels receive ProtocolId as the
			// subclass defines it, not the lower-cased form.
			IDictionary<String, string> channels = protocolConvertor.GetChannels();
			IDictionary<String, IFdtChannel> res = new Dictionary<String, IFdtChannel>();

			if(channels != null)
			{
				foreach(KeyValuePair<String, string> channel in channels)
				{
					//Tenter de copier les channels
					String basicChannelParameter = protocolConvertor.GetBasicChannelParameter(channel.Key);
					Channel chan = new Channel(channel.Key, channel.Value, systemTag, ProtocolId, basicChannelParameter);
					res.Add(channel.Key, chan);
				}
			}
			
			return res;
		}
		#endregion
	}
}
