// Stand-in for the UI messaging assemblies IDTMUIMessaging, UIMessagesLibrary and ArchitectureLayer.Messages:
// the message wrappers that carry UI messages between a screen and the DTM as serialised bytes.
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using KernelInterfaces.Techno;

namespace IDTMUIMessaging
{
    public delegate void ProgressCallback(int percent);

    public interface IUIComMessage { object GetSerialisedData(); }

    public class UIComMessage : IUIComMessage
    {
        private readonly byte[] data;

        public UIComMessage(object message)
        {
            if (message is byte[] bytes) { data = bytes; return; }
            using (MemoryStream stream = new MemoryStream())
            {
                new BinaryFormatter().Serialize(stream, message);
                data = stream.ToArray();
            }
        }

        public object GetSerialisedData() { return data; }

        public object Deserialize()
        {
            using (MemoryStream stream = new MemoryStream(data))
                return new BinaryFormatter().Deserialize(stream);
        }
    }

    public class UiComRequestMessage : UIComMessage
    {
        public UiComRequestMessage(UiRequestMessage message) : base(message) { }
    }

    public class UiComResponseMessage : UIComMessage
    {
        public UiComResponseMessage(UiResponseMessage message) : base(message) { }
        public UiComResponseMessage(byte[] serialised) : base(serialised) { }
    }

    public interface IDtmUICallbackMessaging
    {
        string Id { get; }
        void DtmEventOccured(IUIComMessage[] eventComMessages);
        void DtmAsynchronousResponseOccured(IUIComMessage eventComMessages);
    }

    public interface IDtmUiMessaging
    {
        IAsyncResult BeginSendMessages(UiComRequestMessage[] comRequests, ProgressCallback progress, bool callbackSendCompleteIsNeeded, object asyncState);
        void CancelSendMessages(IAsyncResult asyncResult);
        void EndSendMessages(IAsyncResult asyncResult, out IUIComMessage[] pComResponses);
        void RegisterUICallbackMessaging(IDtmUICallbackMessaging callbackMessaging);
        void UnRegisterUICallbackMessaging(IDtmUICallbackMessaging callbackMessaging);
    }
}

namespace UIMessagesLibrary.UISpecificMessages
{
    [Serializable]
    public class UIDtmAsyncResponseEvent : UiEventMessage
    {
        public UIDtmAsyncResponseEvent(string id, string asyncResponseId, UiResponseMessage[] responses)
        {
            AsyncResponseId = asyncResponseId;
            Responses = responses;
        }

        public string AsyncResponseId { get; private set; }
        public UiResponseMessage[] Responses { get; private set; }
    }
}

namespace ArchitectureLayer.Messages
{
    public class CustomAsyncResult : IAsyncResult
    {
        public CustomAsyncResult(object asyncState, object result)
        {
            AsyncState = asyncState;
            Result = result;
            AsyncWaitHandle = new System.Threading.ManualResetEvent(true);
        }

        public object Result { get; private set; }
        public object AsyncState { get; private set; }
        public System.Threading.WaitHandle AsyncWaitHandle { get; private set; }
        public bool CompletedSynchronously { get { return true; } }
        public bool IsCompleted { get { return true; } }
    }
}
