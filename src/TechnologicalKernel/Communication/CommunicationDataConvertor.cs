/*
 * Translates communication messages between the FDT frame's XML formats and the XML used by the
 * internal PS3 services. The constructor registers one converter method per CommunicationFormatId
 * in two dictionaries inherited from FdtDtmDataConvertor, and CommunicationManager reaches them
 * through FromFdtDtmToPS3 and FromPS3ToFdtDtm. Bus-specific work goes to IProtocolConvertor
 * objects registered by protocol id. The connect, disconnect, transaction and abort converters all
 * call through currentConvertor, so SetCurrentProtocol must run before any of them. The tag last
 * set, or defaulted from the DTM name, is kept between calls and written into the connection info.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using System.Text;
using CommonTools.IO;

namespace TechnologicalKernel.Communication
{
	using TechnologicalKernel.Shared;

	internal class CommunicationDataConvertor : FdtDtmDataConvertor
	{
		/// <summary>
		/// Protocol id to convertor; lookups are exact, case-sensitive string matches on the id
		/// reported by GetManagedProtocolId.
		/// </summary>
		private readonly Dictionary<string, IProtocolConvertor> protocolConvertors; 
		/// <summary>
		/// Set by SetCurrentProtocol; every Convert*Request, Convert*Response and
		/// ConvertAbortRequest calls through it, so a protocol must be selected first.
		/// </summary>
		private IProtocolConvertor currentConvertor;
		
		/// <summary>
		/// Starts null, is filled from the DTM name by the first AppendNeededConnectionInfo that
		/// finds it null, and is replaced by SetNewTag.
		/// </summary>
		private string currentTag;

		public CommunicationDataConvertor(FilesManager filesManager, string systemTag) 
				: base(filesManager, systemTag)
		{
			protocolConvertors = new Dictionary<string, IProtocolConvertor>();
			
			// Converters toward the PS3 side: each takes the argument list and returns the XML
			// string sent to an internal service.
			fdtFormatsToDelegates.Add(CommunicationFormatId.GetSupportedDevicesArgs, ToGetSupportedDevicesArgs);
			fdtFormatsToDelegates.Add(CommunicationFormatId.SetSupportedProtocolsArgs, ToPS3ActiveProtocol);
			fdtFormatsToDelegates.Add(CommunicationFormatId.ReleaseCurrentProtocolArgs, ToCommunicationDtmReleasedArg);
			fdtFormatsToDelegates.Add(CommunicationFormatId.PrepareToReleaseCurrentProtocolArgs, ToPrepareToReleaseComArg);
			fdtFormatsToDelegates.Add(CommunicationFormatId.ConnectResponse, ConvertConnectionResponse);
			fdtFormatsToDelegates.Add(CommunicationFormatId.DisconnectResponse, ConvertDisconnectionResponse);
			fdtFormatsToDelegates.Add(CommunicationFormatId.TransactionResponse, ConvertTransactionResponse);
			fdtFormatsToDelegates.Add(CommunicationFormatId.UploadRequest, ConvertUploadArgs);
			fdtFormatsToDelegates.Add(CommunicationFormatId.DownloadRequest, ConvertDownloadArgs);
			fdtFormatsToDelegates.Add(CommunicationFormatId.OnAbortedConnection, ToOnAbortEventArg);

            // Converters toward the FDT side, turning PS3 replies into FDT XML.
            ps3FormatsToDelegates.Add(CommunicationFormatId.SupportedDevices, SupportedDevicesToPS3Format);
			ps3FormatsToDelegates.Add(CommunicationFormatId.ConnectRequest, ConvertConnectionRequest);
			ps3FormatsToDelegates.Add(CommunicationFormatId.DisconnectRequest, ConvertDisconnectionRequest);
			ps3FormatsToDelegates.Add(CommunicationFormatId.TransactionRequest, ConvertTransactionRequest);
			ps3FormatsToDelegates.Add(CommunicationFormatId.AbortRequest, ConvertAbortRequest);
			ps3FormatsToDelegates.Add(CommunicationFormatId.CompareOnline, ConvertOnlineCompareRes);
		}
		
		/// <summary>
		/// Dictionary.Add throws ArgumentException if a convertor for the same protocol id is
		/// already registered.
		/// </summary>
		public void AddProtocolConvertor(IProtocolConvertor convertor)
		{
			protocolConvertors.Add(convertor.GetManagedProtocolId(), convertor);
		}
		
		/// <summary>
		/// Throws KeyNotFoundException when no convertor is registered for protocolId; the previous
		/// selection then stays in place.
		/// </summary>
		public void SetCurrentProtocol(string protocolId)
		{
			currentConvertor = protocolConvertors[protocolId];
		}

		/// <summary>
		/// An empty list throws; otherwise only the first element is used, e.g. ["p1"] writes a
		/// GetSupportedDevicesArgs element with protocolId="p1".
		/// </summary>
		private string ToGetSupportedDevicesArgs(IList<string> inputData)
		{
            IEnumerator<string> iterator = inputData.GetEnumerator();			
			if (!iterator.MoveNext())
			{
				throw new ArgumentException("Input must contain only one element.");
			}
			
			StringBuilder builder = new StringBuilder();
			XmlWriter writer = CommonTools.CreateXmlWriter(true, builder);
			writer.WriteStartElement("GetSupportedDevicesArgs");
			writer.WriteAttributeString("protocolId", iterator.Current);
			writer.WriteEndElement();
			writer.Flush();
			writer.Close();
			return builder.ToString();
		}

		/// <summary>
		/// Expects [protocolId, PS3 device identification XML] and returns whatever that protocol's
		/// convertor produces from the second element. A wrong count or an unregistered id throws
		/// ArgumentException before any conversion.
		/// </summary>
		private string SupportedDevicesToPS3Format(IList<String> inputData)
		{
			if (inputData.Count != 2)
			{
				throw new ArgumentException("Input data must contain 2 elements.");
			}
			if (!protocolConvertors.ContainsKey(inputData[0]))
			{
				throw new ArgumentException("The protocolId given in the first element of input data is not managed.");
			}
			
			return protocolConvertors[inputData[0]].FromPS3DeviceIdentificationToFdt(inputData[1]);
		}
		
		/// <summary>
		/// Always stores newTag and returns true only when it differs from the stored value: from
		/// null, SetNewTag("A") returns true and a second SetNewTag("A") returns false.
		/// </summary>
		public bool SetNewTag(string newTag)
		{
			bool result = false;
			if (currentTag != newTag)
			{
				result = true;
			}	
			currentTag = newTag;

			return result;
		}
		
		/// <summary>
		/// Makes three forward-only passes over ps3ConnectionInfo, re-creating the reader each time
		/// because XmlReader cannot rewind. The first pass decides whether any registered protocol
		/// supports a process channel. The second, only in that case, writes one ChannelReferences
		/// wrapper. The third lets each protocol append its connection info. Protocol elements
		/// whose id has no registered convertor are skipped, and the caller's writer receives one
		/// complete DtmDevice element.
		/// </summary>
		public void AppendNeededConnectionInfo(XmlWriter outputWriter, string dtmName, string ps3ConnectionInfo)
		{
			outputWriter.WriteStartElement("DtmDevice");
			// The DTM name is only a fallback, and once stored it is kept by later calls until
			// SetNewTag replaces it.
			if (currentTag == null)
			{
				currentTag = dtmName;
			}
			outputWriter.WriteAttributeString("tag", _NS_FDT_DATATYPES_SCHEMA, currentTag);
			outputWriter.WriteAttributeString("readAccess", _NS_FDT_DATATYPES_SCHEMA, "1");
			outputWriter.WriteAttributeString("writeAccess", _NS_FDT_DATATYPES_SCHEMA, "1");
			
			string protocolId = null;
            XmlReader inputReader = CommonTools.CreateXmlReader(ps3ConnectionInfo, true, true, true);
			bool channelExists = false;
			while(inputReader.ReadToFollowing("Protocol"))
			{
				protocolId = inputReader.GetAttribute("id");
				// Steps past the Protocol start tag to the next start element, which the protocol
				// convertor treats as its content.
				inputReader.Read();
				while (!inputReader.IsStartElement() && !inputReader.EOF)
				{
					inputReader.Read();	
				}
				
				if (protocolConvertors.ContainsKey(protocolId))
				{
					// With |= one channel-capable protocol is enough: false, true, false gives
					// true.
					channelExists |= protocolConvertors[protocolId].SupportsProcessChannel();
				}
			}
			if (channelExists)
			{
				outputWriter.WriteStartElement("ChannelReferences", _NS_FDT_DATATYPES_SCHEMA);
				protocolId = null;
				inputReader = CommonTools.CreateXmlReader(ps3ConnectionInfo, true, true, true);
				while(inputReader.ReadToFollowing("Protocol"))
				{
					protocolId = inputReader.GetAttribute("id");
					inputReader.Read();
					while (!inputReader.IsStartElement() && !inputReader.EOF)
					{
						inputReader.Read();	
					}
					
					if (protocolConvertors.ContainsKey(protocolId))
					{
						protocolConvertors[protocolId].AppendChannelReference(outputWriter);
					}
				}
				outputWriter.WriteEndElement();
			}
			inputReader = CommonTools.CreateXmlReader(ps3ConnectionInfo, true, true, true);
			while(inputReader.ReadToFollowing("Protocol"))
			{
				protocolId = inputReader.GetAttribute("id");
				inputReader.Read();
				while (!inputReader.IsStartElement() && !inputReader.EOF)
				{
					inputReader.Read();	
				}
				
				// The EOF check keeps ReadSubtree from being called after the skip loop has run
				// off the end of the input.
				if (protocolConvertors.ContainsKey(protocolId) && !inputReader.EOF)
				{
					protocolConvertors[protocolId].AppendConnectionInfo(outputWriter, inputReader.ReadSubtree());
				}
			}
			outputWriter.WriteEndElement();
		}
		
		/// <summary>
		/// Reads the PS3 XML in arguments[0] and lets the current protocol convertor build the FDT
		/// request; the reader is closed once the conversion returns.
		/// </summary>
		private string ConvertConnectionRequest(IList<string> arguments)
		{
			XmlReader inputReader = CommonTools.CreateXmlReader(filesManager, arguments[0], true, true, true);

			string fdtInfo = currentConvertor.ToFdtConnectionRequest(inputReader);
			inputReader.Close();
			
			return fdtInfo;
		}

		private string ConvertConnectionResponse(IList<string> arguments)
		{
			XmlReader inputReader = CommonTools.CreateXmlReader(filesManager, arguments[0], true, true, true);
			
			string ps3Info = currentConvertor.ToPs3ConnectionResponse(inputReader);
			inputReader.Close();
			
			return ps3Info;
		}

		private string ConvertDisconnectionRequest(IList<string> arguments)
		{
			XmlReader inputReader = CommonTools.CreateXmlReader(filesManager, arguments[0], true, true, true);

			string fdtInfo = currentConvertor.ToFdtDisconnectionRequest(inputReader);
			inputReader.Close();
			
			return fdtInfo;
		}

		private string ConvertDisconnectionResponse(IList<string> arguments)
		{
			XmlReader inputReader = CommonTools.CreateXmlReader(filesManager, arguments[0], true, true, true);
			
			string ps3Info = currentConvertor.ToPs3DisconnectionResponse(inputReader);
			inputReader.Close();
			
			return ps3Info;
		}
		
		private string ConvertTransactionRequest(IList<string> arguments)
		{
			XmlReader inputReader = CommonTools.CreateXmlReader(filesManager, arguments[0], true, true, true);
			// Unlike the connection converters, this one advances the reader to its first node
			// before handing it over.
			inputReader.Read();
			string fdtInfo = currentConvertor.ToFdtTransactionRequest(inputReader);
			inputReader.Close();
			
			return fdtInfo;
		}

		private string ConvertTransactionResponse(IList<string> arguments)
		{
			XmlReader inputReader = CommonTools.CreateXmlReader(filesManager, arguments[0], true, true, true);
			// Uses the same positioning as ConvertTransactionRequest.
			inputReader.Read();
			string ps3Info = currentConvertor.ToPs3TransactionResponse(inputReader);
			inputReader.Close();
			
			return ps3Info;
		}

		private string ConvertAbortRequest(IList<string> arguments)
		{
			XmlReader inputReader = CommonTools.CreateXmlReader(filesManager, arguments[0], true, true, true);
			string fdtInfo = currentConvertor.ToAbortRequest(inputReader);
			inputReader.Close();
			
			return fdtInfo;
		}

		/// <summary>
		/// Returns an empty string when the input has no OnlineCompareResult element; otherwise
		/// returns an FDT buffer built from that element's first child.
		/// </summary>
		private string ConvertOnlineCompareRes(IList<string> arguments)
		{
			XmlReader inputReader = CommonTools.CreateXmlReader(filesManager, arguments[0], true, true, true);
			StringBuilder builder = new StringBuilder();
			if (inputReader.ReadToFollowing("OnlineCompareResult"))
			{
                // Moves past the OnlineCompareResult start tag, so Name below is its first child
                // element.
                inputReader.ReadStartElement();
				XmlWriter writer = CommonTools.CreateXmlWriter(true, builder);
				KeyValuePair<string, string> pair = new KeyValuePair<string, string>(_NS_FDT_PREFIX, _NS_FDT_DATATYPES_SCHEMA);
				CommonTools.StartBuffer(writer, "FDT", "x-schema:DTMOnlineCompareSchema.xml", pair);
				// Only CompareResult and CommunicationError add a child; any other name leaves the
				// FDT buffer opened above without content.
				switch (inputReader.Name)
				{
                    case "CompareResult":
						writer.WriteStartElement("CompareResult");
						CommonTools.CopyAnAttribute(inputReader, writer, "result", "statusFlag");
						writer.WriteEndElement();
						break;
                    case "CommunicationError":
						writer.WriteStartElement("CommunicationError", _NS_FDT_DATATYPES_SCHEMA);
						CommonTools.CopyAnAttribute(inputReader, writer, "errorType", "communicationError");
						writer.WriteEndElement();
						break;
				}
				
				CommonTools.CloseBuffer(writer);
			}
			inputReader.Close();
			
			return builder.ToString();
		}
		
		/// <summary>
		/// arguments[0] is the protocol id, so ["p1"] yields a SetCurrentProtocolArgs element with
		/// protocolId="p1"; any further elements are ignored.
		/// </summary>
		private string ToPS3ActiveProtocol(IList<string> arguments)
		{
			StringBuilder builder = new StringBuilder();
			XmlWriter writer = CommonTools.CreateXmlWriter(true, builder);
			
			string protocolId = arguments[0];
            writer.WriteStartElement("SetCurrentProtocolArgs");
			writer.WriteAttributeString("protocolId", protocolId);
			writer.WriteEndElement();
			writer.WriteEndDocument();
			writer.Flush();
			writer.Close();
			return builder.ToString();
		}
		
		/// <summary>
		/// These are fixed messages that never read the argument list, so CommunicationManager
		/// calls them with no arguments.
		/// </summary>
		private string ToCommunicationDtmReleasedArg(IList<string> arguments)
		{
			return "<ReleaseCurrentProtocolArgs />";
		}
		
		private string ToPrepareToReleaseComArg(IList<string> arguments)
		{
			return "<PrepareToReleaseCurrentProtocol />";
		}

		/// <summary>
		/// Built by concatenation: invokeId "7" gives &lt;UploadArgs invokeId="7"/&gt;.
		/// </summary>
		private string ConvertUploadArgs(IList<string> arguments)
		{
			string fdtAttribute = "invokeId";
			StringBuilder builder = new StringBuilder();
			builder.Append("<UploadArgs ");
			builder.Append(fdtAttribute);
			builder.Append("=\"");
			builder.Append(arguments[0]);
			builder.Append("\"");
			builder.Append("/>");
			
			return builder.ToString();
		}
		
		/// <summary>
		/// Same shape as ConvertUploadArgs: "7" gives &lt;DownloadArgs invokeId="7"/&gt;.
		/// </summary>
		private string ConvertDownloadArgs(IList<string> arguments)
		{
			string fdtAttribute = "invokeId";
			StringBuilder builder = new StringBuilder();
			builder.Append("<DownloadArgs ");
			builder.Append(fdtAttribute);
			builder.Append("=\"");
			builder.Append(arguments[0]);
			builder.Append("\"");
			builder.Append("/>");
			
			return builder.ToString();
		}
        
        /// <summary>
        /// Builds an OnConnectionAbortedArgs buffer whose connectionId attribute is arguments[0];
        /// 100 is only the StringBuilder's starting capacity.
        /// </summary>
        private string ToOnAbortEventArg(IList<string> arguments)
		{
			string connectionId = arguments[0];

            StringBuilder builder = new StringBuilder(100);
            XmlWriter writer = CommonTools.CreateXmlWriter(true, builder);
            CommonTools.StartBuffer(writer, "OnConnectionAbortedArgs", null);
            writer.WriteAttributeString("connectionId", connectionId);
            CommonTools.CloseBuffer(writer);

			return builder.ToString();
		}
	}
}
