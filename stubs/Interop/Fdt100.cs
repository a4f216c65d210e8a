// Stand-in for the FDT 1.2 interop assembly Jigfdt.Fdt100 (declarations only: the members the kernel calls or implements).
namespace Jigfdt.Fdt100
{
    public interface IDtm
    {
        bool Config(string userInfo);
        bool Environment(string systemTag, IFdtContainer container);
        string GetFunctions(string operationState);
        bool InitNew(string deviceType);
        bool InvokeFunctionRequest(string invokeId, string functionCall);
        bool PrepareToDelete();
        bool PrepareToRelease();
        bool PrepareToReleaseCommunication();
        bool PrivateDialogEnabled(bool enabled);
        bool ReleaseCommunication();
        bool SetCommunication(IFdtCommunication communication);
        bool SetLanguage(int languageId);
    }
    public interface IDtm2
    {
        bool Environment2(string systemTag, IFdtContainer container, string frameInfo);
        bool SetSystemGuiLabel(string systemGuiLabel);
    }
    public interface IDtmActiveXInformation
    {
        string GetActiveXGuid(string functionCall);
        string GetActiveXProgId(string functionCall);
    }
    public interface IDtmInformation { string GetInformation(); }
    public interface IDtmInformation2 { string GetDeviceIdentificationInformation(string request, string protocolId); }
    public interface IDtmChannel { IFdtChannelCollection GetChannels(); }
    public interface IFdtEvents
    {
        void OnChildParameterChanged(string systemTag);
        void OnParameterChanged(string systemTag, string parameter);
        void OnLockDataSet(string systemTag, string userName);
        bool OnUnlockDataSet(string systemTag, string userName);
    }
    public interface IDtmOnlineParameter
    {
        bool CancelAction(string invokeId);
        bool DownloadRequest(string invokeId, string parameterPath);
        bool UploadRequest(string invokeId, string parameterPath);
    }
    public interface IDtmParameter
    {
        string GetParameters(string parameterPath);
        bool SetParameters(string parameterPath, string fdtXmlDocument);
    }
    public interface IDtmDiagnosis
    {
        bool InitCompare(string toCompareSystemTag);
        bool ReleaseCompare();
        bool Verify();
        bool Compare();
    }
    public interface IDtmOnlineDiagnosis
    {
        string Compare();
        string GetDeviceStatus();
    }
    public interface IDtmImportExport
    {
        bool Import(System.Runtime.InteropServices.UCOMIStream stream);
        bool Export(System.Runtime.InteropServices.UCOMIStream stream);
    }
    public interface IDtmDocumentation { string GetDocumentation(string functionCall); }
    public interface IDtmApplication
    {
        bool StartApplication(string invokeId, string functionCall, string windowTitle);
        bool ExitApplication(string invokeId);
    }
    public interface IDtmSingleDeviceDataAccess
    {
        bool CancelRequest(string invokeId);
        void ItemListRequest(string invokeId);
        void ReadRequest(string invokeId, string itemSelectionList);
        void WriteRequest(string invokeId, string itemList);
    }
    public interface IDtmSingleInstanceDataAccess
    {
        string GetItemList();
        string Read(string itemSelectionList);
        string Write(string itemList);
    }
    public interface IFdtCommunicationEvents
    {
        void OnAbort(string communicationReference);
        void OnConnectResponse(string invokeId, string response);
        void OnDisconnectResponse(string invokeId, string response);
        void OnTransactionResponse(string invokeId, string response);
    }
    public interface IFdtCommunicationEvents2 { void OnConnectResponse2(string invokeId, string parentInformation, string response); }
    public interface IFdtChannel
    {
        string GetChannelParameters(string parameterPath, string protocolId);
        string GetChannelPath();
        bool SetChannelParameters(string parameterPath, string protocolId, string xmlDocument);
    }
    public interface IFdtChannelCollection
    {
        int Count { get; }
        System.Collections.IEnumerator GetEnumerator();
        IFdtChannel get_Item(ref object pvarIndex);
    }
    public interface IDtmActiveXControl
    {
        bool Init(string invokeId, string functionCall, IDtm dtm);
        bool PrepareToRelease();
    }
    public interface IFdtContainer
    {
        bool LockDataSet(string systemTag);
        bool UnlockDataSet(string systemTag);
        bool SaveRequest(string systemTag);
    }
    public interface IFdtTopology
    {
        IDtm GetDtmForSystemTag(string systemTag);
        bool ReleaseDtmForSystemTag(string systemTag);
    }
    public interface IFdtActiveX
    {
        bool OpenActiveXControlRequest(string systemTag, string functionCall);
        bool CloseActiveXControlRequest(string invokeId);
    }
    public interface IFdtActiveX2 { bool OpenDialogActiveXControlRequest(string systemTag, string functionCall); }
    public interface IFdtDialog { string UserDialog(string systemTag, string userMessage); }
    public interface IDtmEvents
    {
        bool OnApplicationClosed(string invokeId);
        bool OnDownloadFinished(string invokeId, bool success);
        bool OnErrorMessage(string systemTag, string errorMessage);
        bool OnFunctionChanged(string systemTag);
        bool OnInvokedFunctionFinished(string invokeId, bool success);
        bool OnOnlineStateChanged(string systemTag, bool online);
        bool OnParameterChanged(string systemTag, string parameter);
        bool OnPreparedToRelease(string systemTag);
        bool OnProgress(string systemTag, string title, short percent, bool allowCancel);
        bool OnPreparedToReleaseCommunication(string systemTag);
        bool OnUploadFinished(string invokeId, bool success);
    }
    public interface IDtmEvents2 { bool OnStateChanged(string systemTag, string dtmState); }
    public interface IDtmSingleDeviceDataAccessEvents { void OnItemListResponse(string invokeId, string response); }
    public interface IFdtCommunication
    {
        string GetSupportedProtocols();
        void Abort(string communicationReference);
        bool ConnectRequest(IFdtCommunicationEvents callback, string invokeId, string protocolId, string request);
        bool DisconnectRequest(string invokeId, string request);
        bool TransactionRequest(string invokeId, string request);
    }
}
