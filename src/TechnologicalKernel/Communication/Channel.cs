using System;
using Jigfdt.Fdt100;

namespace TechnologicalKernel.Communication
{
	/// <summary>
	/// This class defines a channel and is used by the com dtm for the configuration.
	/// </summary>
	internal class Channel : IFdtChannel
	{

		#region Data
		/// <summary>
		/// Id of the channel.
		/// </summary>
		private readonly String channelId;

		/// <summary>
		/// Xml parameters that describes the bus parameters that have to be set 
		/// on the fieldbus.
		/// </summary>
		private readonly String channelParameters;

		/// <summary>
		/// System tag.
		/// </summary>
		private readonly String systemTag;
		
		/// <summary>
		/// Id of the protocol used on this channel.
		/// </summary>
		private readonly String protocolId;

		/// <summary>
		/// Basic communication parameters of the channel, that doesn't depends 
		/// of the protocol.
		/// </summary>
		private String basicChannelParameter;
		#endregion



		
		#region Interface
		/// <summary>
		/// Constructor
		/// </summary>
		public Channel(String channelId, String channelParameters, String systemTag, String protocolId, String basicChannelParameter)
		{
			// Values are stored as given and null is not rejected. With a null protocolId field,
			// Equals always returns false, so every lookup falls through to basicChannelParameter.
			this.channelId = channelId;
			this.channelParameters = channelParameters;
			this.systemTag = systemTag;
			this.protocolId = protocolId;
			this.basicChannelParameter = basicChannelParameter;
		}
		#endregion
		


		#region IFdtChannel Membres
		/// <summary>
		/// Get the channel specific parameters or channel basic parameters depending on thoses parameters belong to the protocol or not.
		/// </summary>
		/// <param name="parameterPath">Xml path to the parameters retured in Xml if the parameters are encoded in Xml</param>
		/// <param name="protocolId">identification of the protocol the parameters belong to, or the channel basic parameters id.</param>
		/// <returns>Specific parameters needed to establish a connection or bsic channel parameters.</returns>
		public String GetChannelParameters(String parameterPath, String protocolId)
		{
			// protocolId must not be null, because Equals is called on it. The match ignores case,
			// so "ProtA" and "prota" select the same protocol. Any other id, including the basic
			// channel parameters id, gets basicChannelParameter.
			if(protocolId.Equals(this.protocolId, StringComparison.InvariantCultureIgnoreCase))
			{
				return channelParameters;
			}
			else
			{
				return basicChannelParameter;
			}
		}

		/// <summary>
		/// Get the tag of the channel in the topology.
		/// </summary>
		/// <returns>XmlPath to all channels owned by the topology.</returns>
		public String GetChannelPath()
		{
			// For example, "TAG1" and "CH2" give "TAG1/CH2". A null part concatenates as an empty
			// string, so a null systemTag gives "/CH2".
			return systemTag + "/" + channelId;
		}

		/// <summary>
		/// Set protocol specific channel parameters.
		/// </summary>
		/// <param name="parameterPath">Xml path from the root of the Xml data to the argument or the empty string "" if the argument is not encoded in Xml.</param>
		/// <param name="protocolId">Protocol id the parameters belong to.</param>
		/// <param name="XmlDocument">Data.</param>
		/// <returns>If the data have been correctly set by the lagage layer.</returns>
		public bool SetChannelParameters(String parameterPath, String protocolId, String XmlDocument)
		{
			return true;
		}
		#endregion
	}
}
