/*
 * Connects the FDT frame's communication calls to the internal PS3 services and to the bus
 * protocol objects. The constructor builds one CommunicationDataConvertor and three Protocol
 * objects and registers each protocol's convertor with it. Each request is converted to PS3 XML
 * and sent as an internal service, and the reply is either converted back or parsed for a boolean
 * flag. SetCommunication selects activeProtocol and the convertor's current protocol together,
 * ExecuteExternalService forwards to that protocol, and ReleaseCommunication clears it. Upload
 * state is shared with DtmWrapper: UploadRequest sets its uploading flag and the OnUploadFinished
 * event clears it.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using CommonTools.IO;
using Jigfdt.Fdt100;
using TechnologicalKernel.Communication.Protocols;
using TechnologicalKernel.DtmCore;

namespace TechnologicalKernel.Communication
{
	using TechnologicalKernel.Shared;

	internal class CommunicationManager : FdtDtmInterfaceManager
	{
		private delegate string ServiceExecutor(string argument);
		
		/// <summary>
		/// Null until SetCommunication succeeds, and null again after ReleaseCommunication confirms
		/// a release.
		/// </summary>
		private Protocol activeProtocol;
		/// <summary>
		/// Keyed by each protocol's GetProtocolId(). Incoming bus categories are lower-cased before
		/// lookup, so only lower-case keys can ever match.
		/// </summary>
		private Dictionary<string, Protocol> protocols;
		
		/// <summary>
		/// Assigned with 'as', so it is null when the frame does not implement IDtmEvents2.
		/// </summary>
		private IDtmEvents2 dtmEvents;
		private DtmWrapper dtmWrapper;
		
		public CommunicationManager(IFdtContainer fdt, string systemTag, FdtDtmVersion fdtVersion, FilesManager filesManagerToUse, DtmWrapper dtmWrapper) 
				: base(fdt, systemTag, fdtVersion, filesManagerToUse)
		{
            CommunicationDataConvertor convertor = new CommunicationDataConvertor(filesManagerToUse, systemTag);
			this.fdtDtmDataConvertor = convertor;
			
			this.protocols = new Dictionary<string, Protocol>();
			// All three protocols share the same convertor, messenger and manager; Dictionary.Add
			// throws if two of them report the same id.
			ModbusSerialProtocol modbus = new ModbusSerialProtocol(convertor, akMessenger, systemTag, this);
			CANopenProtocol canOpen = new CANopenProtocol(convertor, akMessenger, systemTag, this);
			ModbusTCPProtocol modbusTCP = new ModbusTCPProtocol(convertor, akMessenger, systemTag, this);
			this.protocols.Add(modbus.GetProtocolId(), modbus);
			this.protocols.Add(canOpen.GetProtocolId(), canOpen);
			this.protocols.Add(modbusTCP.GetProtocolId(), modbusTCP);
			
			// Registration lets SetCurrentProtocol and the supported-devices and connection-info
			// conversions find each convertor by id.
			convertor.AddProtocolConvertor(modbus.GetConvertor());
			convertor.AddProtocolConvertor(canOpen.GetConvertor());
			convertor.AddProtocolConvertor(modbusTCP.GetConvertor());
			
			this.dtmWrapper = dtmWrapper;
			this.dtmEvents = fdt as IDtmEvents2;
		}
		
		/// <summary>
		/// serviceId is not inspected and serviceArgs go straight to the active protocol, so
		/// SetCommunication must have succeeded first.
		/// </summary>
		public override string ExecuteExternalService(string serviceId, string serviceArgs)
		{
			return activeProtocol.ExecuteComRequest(serviceArgs);
		}

		/// <summary>
		/// Unknown event ids are ignored. Any exception raised inside the try, including XML or
		/// parse errors from eventArgs, is swallowed and never reaches the caller.
		/// </summary>
		public override void OnEvent(string eventId, string eventArgs)
		{
            IDtmEvents dtmEvents = (IDtmEvents)fdt;
            try {
				switch (eventId) {
				    case "OnReadyToReleaseProtocol":
                        dtmEvents.OnPreparedToReleaseCommunication (systemTag);
                        break;
                    case "OnUploadFinished":
                        OnUploadFinished(eventArgs);
                        
                        // If the wrapper has flagged a pending save request, the flag is cleared
                        // and one parameter-changed call is made after the upload has been
                        // reported.
                        if (dtmWrapper.saveRequestNeeded) {
                        	dtmWrapper.saveRequestNeeded = false;
                        	dtmWrapper.CallOnParameterChanged();
                       	}
                        break;
                    case "OnDownloadFinished":
                        OnDownloadFinished(eventArgs);
                        break;
                    case "OnTopologyChanged":
                        OnTopologyChanged(eventArgs);
                        break;
				}			
			}
			catch(System.ExecutionEngineException )
			{
				// Not a big deal, the standard doc specifies that the DTM
                // should simply silently ignore that exception
 			}
			catch(System.Exception)
			{
				// Exceptions must be catched to avoid problems when 
				// communicating with the DTM.
			}
		}
		
		/// <summary>
		/// Boolean.Parse throws ArgumentNullException when success is missing and FormatException
		/// when it is not a boolean; OnEvent swallows both.
		/// </summary>
		private void OnUploadFinished(string eventArgs)
		{
            XmlReader inputReader = CommonTools.CreateXmlReader(eventArgs, true, true, true);
			inputReader.ReadToFollowing("UploadFinished");
			string invokeId = inputReader.GetAttribute("invokeId");
			bool success = Boolean.Parse(inputReader.GetAttribute("success"));
			
			IDtmEvents dtmEvents = (IDtmEvents)fdt;
			// Only a successful upload touches the data set: it applies the upload's data set
			// state, sets storage state Transient and calls FunctionAskToSave.
			if (success)
            {
            	dtmWrapper.ApplyNewDataSetStateFromFunction(DtmFunctions.UploadRequest);
            	dtmWrapper.CurrentStorageState = StorageState.Transient;
            	dtmWrapper.FunctionAskToSave(DtmFunctions.UploadRequest);
            }

            try
			{
                dtmEvents.OnUploadFinished(invokeId, success);
			}
			catch(System.ExecutionEngineException )
			{
				// Not a big deal, the standard doc specifies that the DTM
                // should simply silently ignore that exception	
			}
			catch(System.Exception)
			{
				// Exceptions must be catched to avoid problems when 
				// communicating with the DTM.
			}
			
			// The uploading flag set in UploadRequest is cleared only after the frame has been
			// told, and then parameter-changed notifications are flushed.
			dtmWrapper.uploading = false;
			dtmWrapper.FlushOnParameterChanged();
		}
		
		/// <summary>
		/// Parses the same way as OnUploadFinished, but success only applies the download's data
		/// set state, with no storage state, save prompt or uploading flag.
		/// </summary>
		private void OnDownloadFinished(string eventArgs)
		{
            IDtmEvents dtmEvents = (IDtmEvents)fdt;
            
            XmlReader inputReader = CommonTools.CreateXmlReader(eventArgs, true, true, true);
			inputReader.ReadToFollowing("DownloadFinished");
			string invokeId = inputReader.GetAttribute("invokeId");
			bool success = Boolean.Parse(inputReader.GetAttribute("success"));
			if (success)
			{
				dtmWrapper.ApplyNewDataSetStateFromFunction(DtmFunctions.DownloadRequest);
			}
			
            try
			{
                dtmEvents.OnDownloadFinished(invokeId, success);			
			}
			catch(System.ExecutionEngineException )
			{
				// Not a big deal, the standard doc specifies that the DTM
                // should simply silently ignore that exception
 			}
			catch(System.Exception)
			{
				// Exceptions must be catched to avoid problems when 
				// communicating with the DTM.
			}
		}
		
		/// <summary>
		/// Reads the communication DTM's supported protocols with schema validation and takes the
		/// busCategory of the first BusCategory element, lower-cased ("X" becomes "x"). It returns
		/// false when there is no BusCategory, when the id is unregistered, or when the PS3 side
		/// refuses. Only on acceptance are the active protocol, its com DTM and the convertor's
		/// current protocol set.
		/// </summary>
		public bool SetCommunication(IFdtCommunication communication)
		{
			bool result = false;
			string requiredProtocols = communication.GetSupportedProtocols();
			string activeProtocolId = null;
            XmlReader inputReader = CommonTools.CreateXmlReader(true, requiredProtocols, true, true, true, Path.Combine(filesManager.DataFolderAbsolutePath, "./Schemas/Interface_FDT_DTM/FdtDtmSpecification/DTMProtocolsSchema.xsd"));
			while (inputReader.Read())
			{
				if (inputReader.LocalName == "BusCategory")
				{
					activeProtocolId = inputReader.GetAttribute("busCategory");
					activeProtocolId = activeProtocolId.ToLower();
					break;				
				}
			}
			if (activeProtocolId == null)
			{
				result = false;
			}
			else
			{
				if (!protocols.ContainsKey(activeProtocolId))
				{
					result = false;
				}
				else
				if (result= SetActiveProtocol(activeProtocolId))
				{
					this.activeProtocol = protocols[activeProtocolId];
					this.activeProtocol.SetComDtm(communication);
					((CommunicationDataConvertor)fdtDtmDataConvertor).SetCurrentProtocol(activeProtocolId);
				}
			}
			return result;
		}
		
		/// <summary>
		/// Reads accepted from SetCurrentProtocolRet. TryParse is case-insensitive and leaves false
		/// for missing or other text, so "True" gives true while "1" gives false.
		/// </summary>
		private bool SetActiveProtocol(string protocolId)
		{
			string activeProtocolArg = fdtDtmDataConvertor.FromFdtDtmToPS3(CommunicationFormatId.SetSupportedProtocolsArgs, protocolId);
			string ack = SendInternalService("SetCurrentProtocol", activeProtocolArg);
            XmlReader inputReader = CommonTools.CreateXmlReader(filesManager, ack, true, true, true);
			inputReader.ReadToFollowing("SetCurrentProtocolRet");
			string protocolSupported = inputReader.GetAttribute("accepted");
            Trace.Write("IDtmSingleInstanceDataAccess:: Communication Manager protocolSupported : " + protocolSupported);
			bool result;
			Boolean.TryParse(protocolSupported, out result);
			return result;
		}

		/// <summary>
		/// Returns false without any service call when no protocol is active; otherwise returns the
		/// ready attribute, which is false if absent or not a boolean.
		/// </summary>
		public bool PrepareToReleaseCommunication()
		{
			bool readyToRelease = false;
			if (activeProtocol != null)
			{
				string prepareToReleaseArg = fdtDtmDataConvertor.FromFdtDtmToPS3(CommunicationFormatId.PrepareToReleaseCurrentProtocolArgs);
				string ack = servicesProvider.ExecuteInternalService("PrepareToReleaseCurrentProtocol", prepareToReleaseArg);
                XmlReader inputReader = CommonTools.CreateXmlReader(filesManager, ack, true, true, true);
				CommonTools.ReadToMandatoryElement(inputReader, "PrepareToReleaseCurrentProtocolRet");
				Boolean.TryParse(inputReader.GetAttribute("ready"), out readyToRelease);
			}
			return readyToRelease;
		}
		
		public bool ReleaseCommunication()
		{
			bool released = false;
			if (activeProtocol != null)
			{
				string releasedCurrentProtocolArg = fdtDtmDataConvertor.FromFdtDtmToPS3(CommunicationFormatId.ReleaseCurrentProtocolArgs);
				string ack = SendInternalService("ReleaseCurrentProtocol", releasedCurrentProtocolArg);
                XmlReader inputReader = CommonTools.CreateXmlReader(filesManager, ack, true, true, true);
				// Takes the first ReleaseCurrentProtocolRet found; if there is none, released
				// stays false and the protocol stays active.
				while(inputReader.Read())
				{
					if (inputReader.Name == "ReleaseCurrentProtocolRet")
					{
						Boolean.TryParse(inputReader.GetAttribute("released"), out released);
						break;
					}
				}
				// Only a confirmed release detaches the com DTM and clears activeProtocol, after
				// which ExecuteExternalService needs a new SetCommunication.
				if (released)
				{
					activeProtocol.SetComDtm(null);
					activeProtocol = null;
				}
			}
			return released;
		}
		
		/// <summary>
		/// The id is lower-cased once and used both in the request and in converting the reply;
		/// that conversion throws ArgumentException if no convertor is registered for it.
		/// </summary>
		public string GetDeviceIdentificationInformation(string typeRequest, string protocolId)
		{
            List<string> argsForSupportedArgs = new List<string>();
            protocolId = protocolId.ToLower();
            argsForSupportedArgs.Add(protocolId);
			string supportedDevicesArg = fdtDtmDataConvertor.FromFdtDtmToPS3(argsForSupportedArgs, CommunicationFormatId.GetSupportedDevicesArgs);
			string supportedDevices = SendInternalService("GetSupporteddevices", supportedDevicesArg);
            List<string> argsForSuppDevices = new List<string>();
            argsForSuppDevices.Add(protocolId);
			argsForSuppDevices.Add(supportedDevices);
			return fdtDtmDataConvertor.FromPS3ToFdtDtm(argsForSuppDevices, CommunicationFormatId.SupportedDevices);
		}
		
		/// <summary>
		/// Locks the data set through the frame first. A refusal is reported as a fatal error and
		/// returns false without contacting the services; otherwise uploading is set before the
		/// request is sent.
		/// </summary>
		public bool UploadRequest(string invokeId, string parameterPath)
		{
			bool result = false;
			
			if (!fdt.LockDataSet(systemTag))
			{
				result = false;
				dtmWrapper.NotifyError(ErrorLevel.FatalError, "UploadRequest, LockDataSet refused! => Upload Finished");
			}
			else
			{
				dtmWrapper.uploading = true;
                List<string> argsForUpload = new List<string>();
				argsForUpload.Add(invokeId);
				string uploadArgs = fdtDtmDataConvertor.FromFdtDtmToPS3(argsForUpload, CommunicationFormatId.UploadRequest);
				string ack = servicesProvider.ExecuteInternalService("Upload", uploadArgs);
				result = CheckIfUploadOrDownloadRequestNoError(ack, "UploadRet");
			}
			return result;
		}
		
		/// <summary>
		/// Unlike upload, this takes no data set lock and sets no flag.
		/// </summary>
		public bool DownloadRequest(string invokeId, string parameterPath)
		{
            List<string> argsForDownload = new List<string>();
			argsForDownload.Add(invokeId);
			string downloadArgs = fdtDtmDataConvertor.FromFdtDtmToPS3(argsForDownload, CommunicationFormatId.DownloadRequest);
			string ack = servicesProvider.ExecuteInternalService("Download", downloadArgs);
			return CheckIfUploadOrDownloadRequestNoError(ack, "DownloadRet");
		}
			
		/// <summary>
		/// Any Error element decides the result: true only for type "cancelled", false for any
		/// other type. Without one, a fresh reader is needed because the first has read to the end,
		/// and started on rootElement is parsed. &lt;UploadRet started="true"/&gt; gives true, a
		/// missing root gives false, and a missing started makes Boolean.Parse throw.
		/// </summary>
		private bool CheckIfUploadOrDownloadRequestNoError(string response, string rootElement)
		{	
            bool result = false;
            XmlReader inputReader = CommonTools.CreateXmlReader(response, true, true, true);
            if (inputReader.ReadToFollowing("Error"))
			{
                if (inputReader.GetAttribute("type") == "cancelled")
                        result = true;
                }
			else
			{
                XmlReader uploadRequest = CommonTools.CreateXmlReader(response, true, true, true);
                if (uploadRequest.ReadToFollowing(rootElement))
                {
					result = Boolean.Parse(uploadRequest.GetAttribute("started"));
				}
			}
			return result;
		}
		
		/// <summary>
		/// A non-empty tag from GetDtmTag replaces dtmName; the convertor uses that name only when
		/// it has no tag stored yet.
		/// </summary>
		public void AppendNeededConnectionInfo(XmlWriter writer, string dtmName)
		{
			string ps3ConnectionInfo = SendInternalService("GetUserConnectionInfo", null);
			CommunicationDataConvertor convertor = (CommunicationDataConvertor)fdtDtmDataConvertor;
			string tag = servicesProvider.ExecuteInternalService("GetDtmTag", "");
			if (!String.IsNullOrEmpty(tag))
			{
				dtmName = tag;
			}
			convertor.AppendNeededConnectionInfo(writer, dtmName, ps3ConnectionInfo);			
		}
		
		/// <summary>
		/// Returns false without reading anything when the frame already holds the data set lock or
		/// refuses a new one. Otherwise it pushes an fdt:tag found on DtmDevice to the services and
		/// records it. Each following BusInformation with a registered lower-cased fdt:busCategory
		/// goes as a subtree to that protocol, and the lock is released at the end. The result says
		/// whether any protocol received parameters, not whether any value differed.
		/// </summary>
		public bool SetParameters(string fdtBuffer)
		{
			bool communicationChanged = false;
			if (!dtmWrapper.DataSetLockedByFdt && fdt.LockDataSet(systemTag))
			{
				
				XmlReader inputReader = CommonTools.CreateXmlReader(filesManager, fdtBuffer, true, true, true);
				inputReader.ReadToFollowing("FDT");
				string activeProtocolId = null;
				if (inputReader.ReadToFollowing("DtmDevice"))
				{
					string newTag = inputReader.GetAttribute("fdt:tag");					
					bool tagChanged = false;
					if (newTag != null)
					{
						servicesProvider.ExecuteInternalService("SetDtmTag", newTag);
						tagChanged = ((CommunicationDataConvertor)fdtDtmDataConvertor).SetNewTag(newTag);
					}                 
						while (inputReader.Read())
						{
							if (inputReader.IsStartElement() && inputReader.Name == "BusInformation")
				                        {
							activeProtocolId = inputReader.GetAttribute("fdt:busCategory");
							activeProtocolId = activeProtocolId.ToLower();
							if (protocols.ContainsKey(activeProtocolId))
							{
								// Returns the reader to the element node so ReadSubtree is given
								// the BusInformation element itself.
								inputReader.MoveToElement();
								protocols[activeProtocolId].SetParameters(inputReader.ReadSubtree());
								communicationChanged = true;
							}			
						    }
						}
					// Makes one parameter-changed call, only when the stored tag actually changed
					// and after all protocols have been updated.
					if (tagChanged)
					{
						Trace.WriteLine("TK:DtmWrapper:OnParameterChanged  Comm Manager");
						dtmWrapper.CallOnParameterChanged();
					}
				}
				inputReader.Close();
				fdt.UnlockDataSet(systemTag);
			}
			return communicationChanged;
		}
	
		/// <summary>
		/// The connect and disconnect callbacks below pass the matching DtmFunctions value, plus
		/// any error message, to the wrapper.
		/// </summary>
		public void OnConnecting()
		{
			dtmWrapper.NotifyOnlineStateChanged(DtmFunctions.Connecting, null);
		}
		
		public void OnConnectSucceed()
		{
			dtmWrapper.NotifyOnlineStateChanged(DtmFunctions.ConnectSucceeded, null);
		}
		
		public void OnConnectFailed(string errorMessage)
		{			
			dtmWrapper.NotifyOnlineStateChanged(DtmFunctions.ConnectFailed, errorMessage);
		}
		
		public void OnDisconnecting()
		{
			dtmWrapper.NotifyOnlineStateChanged(DtmFunctions.Disconnecting, null);
		}
		
		public void OnDisconnectSucceed()
		{
			dtmWrapper.NotifyOnlineStateChanged(DtmFunctions.DisconnectSucceeded, null);
		}
		
		/// <summary>
		/// Unlike OnConnectFailed, this goes through ApplyNewStateFromDtmFunction and does not pass
		/// errorMessage on.
		/// </summary>
		public void OnDisconnectFailed(string errorMessage)
		{
			dtmWrapper.ApplyNewStateFromDtmFunction(DtmFunctions.DisconnectFailed);
		}
		
		public void OnAbortCalled()
		{
			dtmWrapper.ApplyNewStateFromDtmFunction(DtmFunctions.OnAbort);
		}
		
		/// <summary>
		/// Every protocol, not only the active one, receives the event and the data folder path,
		/// followed by a single parameter-changed call.
		/// </summary>
		private void OnTopologyChanged(string eventArgs)
		{
			foreach (Protocol protocol in protocols.Values)
			{
				protocol.OnTopologyChanged(eventArgs, filesManager.DataFolderAbsolutePath);
			}
			dtmWrapper.CallOnParameterChanged();
		}

        public FilesManager FilesManager
        {
            get
            {
                return filesManager;
            }
        }
        
		/// <summary>
		/// Merges the channel dictionaries of all protocols; a protocol that returns null adds
		/// nothing.
		/// </summary>
		public IFdtChannelCollection GetChannels()
		{
			ChannelCollection channels = new ChannelCollection();
			foreach (Protocol protocol in protocols.Values)
			{
				IDictionary<string, IFdtChannel> colChannel = protocol.GetChannels();
				if (colChannel != null)
				{
					channels.AddRange(colChannel);
				}
			}			
			return channels;
		}

		/// <summary>
		/// The reply goes through ConvertOnlineCompareRes, so the result is an empty string when it
		/// holds no OnlineCompareResult element.
		/// </summary>
		public string OnlineCompare()
		{
			string onlineCompareState = servicesProvider.ExecuteInternalService("OnlineCompare", "");
            List<string> args = new List<string>();
			args.Add(onlineCompareState);
			return fdtDtmDataConvertor.FromPS3ToFdtDtm(args, CommunicationFormatId.CompareOnline);
		}
	}
}
