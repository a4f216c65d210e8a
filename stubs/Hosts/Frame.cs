// Stand-in for the FDT frame application that hosts the DTM: the container and the frame interfaces the kernel casts it to,
// and the CET frame with a property store.
// It prints every call it gets with its arguments, records it in Calls, and answers plainly.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Jigfdt.Fdt100;
using ZallanexElectric.Cet.FrameDtm;

namespace Hosts
{
    public class Frame : IFdtContainer, IDtmEvents, IDtmEvents2, IFdtActiveX, IFdtActiveX2, IFdtDialog, IFdtTopology, IDtmSingleDeviceDataAccessEvents, ICetFrame
    {
        /// <summary>The CET frame's properties, which Event changes.</summary>
        public readonly Dictionary<string, string> Properties = new Dictionary<string, string>();

        public readonly List<string> Calls = new List<string>();

        /// <summary>What LockDataSet answers.</summary>
        public bool LockAnswer = true;

        /// <summary>The DTMs the topology knows, by system tag.</summary>
        public readonly Dictionary<string, IDtm> Dtms = new Dictionary<string, IDtm>();

        private bool Answer(string call, params object[] arguments)
        {
            string line = call + "(" + string.Join(", ", arguments) + ")";
            Console.WriteLine("frame: " + line);
            lock (Calls)
            {
                Calls.Add(line);
            }
            return true;
        }

        /// <summary>The calls recorded so far whose text starts with the given call name.</summary>
        public string[] CallsTo(string call)
        {
            lock (Calls)
            {
                return Calls.Where(c => c.StartsWith(call + "(")).ToArray();
            }
        }

        public bool LockDataSet(string systemTag) { Answer("LockDataSet", systemTag); return LockAnswer; }
        public bool UnlockDataSet(string systemTag) { return Answer("UnlockDataSet", systemTag); }
        public bool SaveRequest(string systemTag) { return Answer("SaveRequest", systemTag); }

        public bool OnApplicationClosed(string invokeId) { return Answer("OnApplicationClosed", invokeId); }
        public bool OnDownloadFinished(string invokeId, bool success) { return Answer("OnDownloadFinished", invokeId, success); }
        public bool OnErrorMessage(string systemTag, string errorMessage) { return Answer("OnErrorMessage", systemTag, errorMessage); }
        public bool OnFunctionChanged(string systemTag) { return Answer("OnFunctionChanged", systemTag); }
        public bool OnInvokedFunctionFinished(string invokeId, bool success) { return Answer("OnInvokedFunctionFinished", invokeId, success); }
        public bool OnOnlineStateChanged(string systemTag, bool online) { return Answer("OnOnlineStateChanged", systemTag, online); }
        public bool OnParameterChanged(string systemTag, string parameter) { return Answer("OnParameterChanged", systemTag, parameter); }
        public bool OnPreparedToRelease(string systemTag) { return Answer("OnPreparedToRelease", systemTag); }
        public bool OnProgress(string systemTag, string title, short percent, bool allowCancel) { return Answer("OnProgress", systemTag, title, percent, allowCancel); }
        public bool OnPreparedToReleaseCommunication(string systemTag) { return Answer("OnPreparedToReleaseCommunication", systemTag); }
        public bool OnUploadFinished(string invokeId, bool success) { return Answer("OnUploadFinished", invokeId, success); }
        public bool OnStateChanged(string systemTag, string dtmState) { return Answer("OnStateChanged", systemTag, dtmState); }

        /// <summary>
        /// This stub opens no control and just returns true; a real FDT frame opens the DTM's user
        /// interface for the function call.
        /// </summary>
        public bool OpenActiveXControlRequest(string systemTag, string functionCall) { return Answer("OpenActiveXControlRequest", systemTag, functionCall); }
        public bool CloseActiveXControlRequest(string invokeId) { return Answer("CloseActiveXControlRequest", invokeId); }
        public bool OpenDialogActiveXControlRequest(string systemTag, string functionCall) { return Answer("OpenDialogActiveXControlRequest", systemTag, functionCall); }

        /// <summary>Answers the dialog with its default button.</summary>
        public string UserDialog(string systemTag, string userMessage)
        {
            Answer("UserDialog", systemTag, userMessage);
            XElement message = XElement.Parse(userMessage).DescendantsAndSelf().First(e => e.Name.LocalName == "FDTUserMessage");
            return new XElement("FDT", new XElement("FDTUserMessage", new XAttribute("resultMessage", (string)message.Attribute("messageDefault")),
                new XAttribute("resultStatus", "ok"))).ToString();
        }

        public IDtm GetDtmForSystemTag(string systemTag)
        {
            Answer("GetDtmForSystemTag", systemTag);
            IDtm dtm;
            return Dtms.TryGetValue(systemTag, out dtm) ? dtm : null;
        }

        public bool ReleaseDtmForSystemTag(string systemTag) { return Answer("ReleaseDtmForSystemTag", systemTag); }

        public void OnItemListResponse(string invokeId, string response) { Answer("OnItemListResponse", invokeId, response); }

        public int GetProperty(string propID, out string value)
        {
            Answer("GetProperty", propID);
            return Properties.TryGetValue(propID, out value) ? 0 : 4;
        }

        public int Subscribe(string targetID, string propID, ICetEventable target) { Answer("Subscribe", targetID, propID); return 0; }
        public int Unsubscribe(string targetID, string propID) { Answer("Unsubscribe", targetID, propID); return 0; }

        public int Event(string sourceID, string eventID, string value)
        {
            Answer("Event", sourceID, eventID, value);
            Properties[eventID] = value;
            return 0;
        }

        /// <summary>The frame has no ActiveX presenter.</summary>
        public int GetActiveXPresenter(string dtmId, string functionId, ICetDtmActiveX activeX, out string uri, out ICetFrameActiveXPresenter presenter)
        {
            uri = null;
            presenter = null;
            return 4;
        }
    }
}
