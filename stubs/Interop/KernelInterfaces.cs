// Stand-in for the architecture layer's contract assembly KernelInterfaces (declarations only: the members the kernel calls or implements).
using System;
using System.Drawing;

namespace KernelInterfaces
{
    public interface IPanelLoader
    {
        void SetHelpFilter();
        void RemoveHelpFilter();
        object RetreiveUseOfScreen(string functionCall);
        void Release();
    }
}

namespace KernelInterfaces.Architecture
{
    public delegate void ArchitectureUpdatedHandler();

    public interface IArchiLayer
    {
        event ArchitectureUpdatedHandler ArchitectureUpdated;
        bool Initialize(Techno.ITechnoLayer technoLayer, Techno.IRemoteInformationProvider remoteInfoProvider, string pathToArchitecture);
        bool InitFromData(Techno.ITechnoLayer technoLayer, Techno.IRemoteInformationProvider remoteInfoProvider, string storedData, string pathToArchitecture);
        void PrepareToRelease();
        IInformationsProvider GetInformationProvider();
        IInternalServicesProvider GetServiceProvider();
        Techno.IAKUIMessaging GetUIMessengerProvider();
        string GetDataToSave();
        bool SetDataToLoad(string dataToLoad);
    }

    public interface IInternalServicesProvider
    {
        string ExecuteInternalService(string serviceId, string arguments);
        object[] ExecuteInternalService(string serviceId, params object[] arguments);
        bool GetGraphicalServiceScreen(string serviceId);
        bool GetGraphicalServiceScreen(string serviceId, out Size size);
    }

    public interface IMessageExecutor { }

    public interface IInformationsProvider
    {
        void NotifyDomainAdded(string domainId);
        string GetInformationList();
        string GetInformation(string infoId);
        bool SubscribeToInformationChange(string infoId);
        bool UnsubscribeToInformationChange(string infoId);
        void NotifyRemoteInformationListChanged(string domainId, string newValue);
        void NotifyARemoteInformationChanged(string infoId, string newValue, string domainId);
    }
}

namespace KernelInterfaces.Techno
{
    public interface ITechnoLayer
    {
        string ExecuteExternalService(string serviceId, string arguments);
        void OnEvent(string eventId, string eventsArgs);
        void OnArchitectureUpdated();
        void OnEventMessagesOccured(UiEventMessage[] eventMessages);
    }

    public interface IRemoteInformationProvider
    {
        string GetRemoteInformation(string domainId, string infoId);
        string GetRemoteInformationList(string domainId);
        void NotifyInformationChanged(string infoId, string newValue);
        void NotifyInformationListChanged(string newValue);
        bool SubscribeToRemoteInformationChange(string domainId, string infoId);
        bool UnsubscribeToRemoteInformationChange(string domainId, string infoId);
    }

    [Serializable] public class UiRequestMessage { public string Content; }
    [Serializable] public class UiResponseMessage { public string Content; }
    [Serializable] public class UiEventMessage { public string Content; }

    public delegate void DtmEventOccuredEventHandler(UiEventMessage[] events);

    public interface IAKUIMessaging
    {
        IAsyncResult BeginSendMessages(UiRequestMessage[] requests, Delegate callbackSendComplete, object asyncState);
        void CancelSendMessages(IAsyncResult asyncResult);
        UiResponseMessage[] EndSendMessages(IAsyncResult asyncResult);
        event DtmEventOccuredEventHandler DtmSpecificEventOccured;
    }

    public interface INoComUICallBackMessaging
    {
        string Id { get; }
        void DtmNoComEventOccured(UiEventMessage[] eventMessages);
    }

    public interface INoComUIMessaging
    {
        void RegisterNoComUICallbackMessaging(INoComUICallBackMessaging noComUICallBackMessaging);
        void UnregisterNoComUICallbackMessaging(INoComUICallBackMessaging noComUICallBackMessaging);
        IAsyncResult BeginSendNoComMessages(UiRequestMessage[] requests);
        UiResponseMessage[] EndSendNoComMessages(IAsyncResult asyncResult);
    }

    public interface IScreenContainer { }

    public interface IScreen
    {
        void Display(IScreenContainer container, string operationPhase);
        void SetPresenterProperty(string kind, string propertyId, string value);
    }
}
