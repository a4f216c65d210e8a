/*
 * Names the communication message formats; none has an explicit value, so they number from zero in
 * declaration order: GetSupportedDevicesArgs is 0 and CompareOnline is 16.
 */
namespace TechnologicalKernel.Communication
{
    internal enum CommunicationFormatId
    {
        GetSupportedDevicesArgs,
        SupportedDevices,
        SetSupportedProtocolsArgs,
        ConnectResponse,
        ConnectRequest,
        DisconnectRequest,
        DisconnectResponse,
        TransactionRequest,
        TransactionResponse,
        PrepareToReleaseCurrentProtocolArgs,
        ReleaseCurrentProtocolArgs,
        AbortRequest,
        OnAbortedConnection,
        UploadRequest,
        DownloadRequest,
        ConnectionInfo,
        CompareOnline
    }
}
