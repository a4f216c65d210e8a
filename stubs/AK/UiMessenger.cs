// Stand-in for the architecture layer's UI messenger: it answers each request message of a screen with the description's
// reply to the service "UiRequest" whose arg the request content holds, and completes at once.
// The AK's UI events reach the screens through the kernel (ITechnoLayer.OnEventMessagesOccured), not through this messenger.
using System;
using System.Linq;
using ArchitectureLayer.Messages;
using KernelInterfaces.Architecture;
using KernelInterfaces.Techno;

namespace AK
{
    public class UiMessenger : IAKUIMessaging, IMessageExecutor
    {
        private readonly ArchiLayer archiLayer;

        public UiMessenger(ArchiLayer archiLayer)
        {
            this.archiLayer = archiLayer;
        }

        public IAsyncResult BeginSendMessages(UiRequestMessage[] requests, Delegate callbackSendComplete, object asyncState)
        {
            UiResponseMessage[] responses = requests.Select(r => new UiResponseMessage { Content = archiLayer.Reply("UiRequest", r.Content) }).ToArray();
            CustomAsyncResult result = new CustomAsyncResult(asyncState, responses);
            if (callbackSendComplete != null)
            {
                callbackSendComplete.DynamicInvoke(result);
            }
            return result;
        }

        public void CancelSendMessages(IAsyncResult asyncResult) { }

        public event DtmEventOccuredEventHandler DtmSpecificEventOccured { add { } remove { } }

        public UiResponseMessage[] EndSendMessages(IAsyncResult asyncResult)
        {
            return (UiResponseMessage[])((CustomAsyncResult)asyncResult).Result;
        }
    }
}
