using System.Collections.Generic;
using System.Xml;

namespace TechnologicalKernel.Communication
{
    /// <summary>
    /// Converts messages between the PS3 XML model and the FDT XML model for one fieldbus protocol.
    /// Most methods take a reader and return the converted document as a string.
    /// </summary>
    internal interface IProtocolConvertor
    {
        /// <summary>
        /// Converts a device identification read from the PS3 protocol to a device identification string respecting the FDT definition.
        /// </summary>
        /// <param name="ps3DeviceIdentification">The device identification string from PS3 FDT.</param>
        string FromPS3DeviceIdentificationToFdt(string ps3DeviceIdentification);

        //
        // Summary:
        //     Optional method that can be implemented in order to return the managed protocol
        //     id.
        //
        // Returns:
        //     Returns the managed protocol id.
        string GetManagedProtocolId();

        /// <summary>
        /// Converts the element Request from PS3 model to FDT model
        /// </summary>
        /// <param name="ps3ComRequest">The PS3 connection request.</param>
        string ToFdtConnectionRequest(XmlReader ps3ComRequest);

        string ToPs3ConnectionResponse(XmlReader fdtComResponse);

        string ToFdtDisconnectionRequest(XmlReader ps3ComRequest);

        string ToPs3DisconnectionResponse(XmlReader fdtComResponse);

        string ToAbortRequest(XmlReader ps3Request);

        string ToFdtTransactionRequest(XmlReader ps3ComRequest);

        string ToPs3TransactionResponse(XmlReader fdtComRequest);

        void AppendConnectionInfo(XmlWriter writer, XmlReader ps3Information);

        void AppendChannelReference(XmlWriter writer);

        bool SupportsProcessChannel();

        /// <summary>
        /// Protocol.GetChannels builds one channel per entry, keyed by the dictionary key, and
        /// treats a null result as no channels.
        /// </summary>
        Dictionary<string, string> GetChannels();

        string ToPs3ConnectionInfo(XmlReader fdtConnectionInfo);

        /// <summary>
        /// The returned string is passed unchanged to each Channel that Protocol.GetChannels builds
        /// for this channel id.
        /// </summary>
        string GetBasicChannelParameter(string channelId);
    }
}
