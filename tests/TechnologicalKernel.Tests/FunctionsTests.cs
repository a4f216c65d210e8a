/*
 * Tests the DTM's function list, function invocation, the screens and message boxes the AK asks
 * for, application windows and UI messaging. StartApplication opens Windows Forms windows that run
 * on their own threads. The tests find these windows by title through Application.OpenForms and
 * touch their controls only through Invoke. The close-box case runs in a separate application
 * domain and passes its result back through domain data.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Hosts;
using KernelInterfaces.Techno;
using TechnologicalKernel.DtmCore;
using TechnologicalKernel.Functions;
using Xunit;

namespace TechnologicalKernel.Tests
{
    public class FunctionsTests
    {
        /// <summary>
        /// A single function group holding Function 0 with its status flags. At 242 its name
        /// attribute comes back as fdt:name.
        /// </summary>
        private const string FunctionList = "<GetFunctionsRet><ProvidedFunctions defaultFunctionId=\"0\"><Functions label=\"Device\" help=\"Device functions\" name=\"Device\">"
            + "<Function label=\"Parameters\" help=\"Edit the parameters\" functionId=\"0\" name=\"Parameters\"><Status checked=\"0\" enabled=\"1\" hidden=\"0\" separator=\"0\" /></Function>"
            + "</Functions></ProvidedFunctions></GetFunctionsRet>";

        /// <summary>
        /// A null functionId leaves the func:functionId attribute out entirely, as 261 needs. The
        /// operation phase is always engineering.
        /// </summary>
        internal static string FunctionCall(string functionId)
        {
            return "<FDT xmlns=\"x-schema:DTMFunctionCallSchema.xml\" xmlns:func=\"x-schema:DTMFunctionsSchema.xml\" xmlns:ops=\"x-schema:FDTOperationPhaseSchema.xml\">"
                + "<FDTFunctionCall" + (functionId == null ? "" : " func:functionId=\"" + functionId + "\"") + " ops:operationPhase=\"engineering\" /></FDT>";
        }

        [Fact]
        public void FunctionsAreListedInvokedAndFinish()
        {
            Frame frame = new Frame();
            Dtm dtm = Kernel.Start(frame, Kernel.Service("GetFunctions\" arg=\"engineering", FunctionList),
                Kernel.Service("InvokeFunctionRequest", "<InvokeFunctionRequestRet started=\"true\" />"),
                Kernel.Service("EnablePrivateDialog", "<EnablePrivateDialogRet successed=\"true\" />"),
                Kernel.Service("SetSystemGuiLabel", "<SetSystemGuiLabelRet success=\"true\" />"));
            // The reply uses the attribute spelling "successed", and the AK receives
            // enabled="false".
            Assert.True(dtm.PrivateDialogEnabled(false));
            Assert.Equal("<EnablePrivateDialogArgs enabled=\"false\" />", Kernel.AK.Last("EnablePrivateDialog"));
            // InitNew(DeviceType) follows the parameterless InitNew that Start already ran.
            dtm.InitNew(Kernel.DeviceType);

            string functions = dtm.GetFunctions("<FDT operationPhase=\"engineering\" />");
            Assert.Equal("<GetFunctionsArgs operationPhase=\"engineering\" />", Kernel.AK.Last("GetFunctions"));
            Assert.Contains("<Function label=\"Parameters\" help=\"Edit the parameters\" functionId=\"0\" fdt:name=\"Parameters\">", functions);
            // Asking for the diagnosis phase returns the same text as the engineering request.
            Assert.Equal(functions, dtm.GetFunctions("<FDT operationPhase=\"diagnosis\" />"));

            // The invoke id "call7" is not sent to the AK. It reappears at 248 when the
            // FunctionFinished event for function 0 is reported to the frame.
            Assert.True(dtm.InvokeFunctionRequest("call7", FunctionCall("0")));
            Assert.Equal("<InvokeFunctionArgs functionId=\"0\" operationPhase=\"engineering\" />", Kernel.AK.Last("InvokeFunctionRequest"));
            dtm.OnEvent("FunctionFinished", "<FunctionFinishedArgs functionId=\"0\" success=\"true\" />");
            Assert.Equal("OnInvokedFunctionFinished(call7, True)", Kernel.Only(frame, "OnInvokedFunctionFinished"));
            dtm.OnEvent("FunctionsListChanged", "<FunctionsListChanged />");
            // FunctionsListChanged reaches the frame asynchronously, so the test polls for
            // OnFunctionChanged.
            Kernel.WaitFor(() => frame.CallsTo("OnFunctionChanged").Length == 1);

            Assert.True(dtm.SetSystemGuiLabel("<FDT xmlns:fdt=\"x-schema:FDTDataTypesSchema.xml\"><SystemGuiLabel fdt:systemGuiLabel=\"Line 1 / Drive\" /></FDT>"));
            // Only the fdt:systemGuiLabel value is passed on, as a label argument.
            Assert.Equal("<SetSystemGuiLabelArgs label=\"Line 1 / Drive\" />", Kernel.AK.Last("SetSystemGuiLabel"));
        }

        [Fact]
        public void AFunctionCallWithoutFunctionIdIsNotInvoked()
        {
            Dtm dtm = Kernel.Start(new Frame(), Kernel.Service("InvokeFunctionRequest", "<InvokeFunctionRequestRet started=\"true\" />"));
            dtm.InitNew(Kernel.DeviceType);
            // Without a functionId the request returns false and the AK's InvokeFunctionRequest is
            // never called.
            Assert.False(dtm.InvokeFunctionRequest("call8", FunctionCall(null)));
            Assert.Null(Kernel.AK.Last("InvokeFunctionRequest"));
        }

        [Fact]
        public void ScreensTheAKAsksForReachTheFrame()
        {
            Frame frame = new Frame();
            Dtm dtm = Kernel.Start(frame);
            dtm.InitNew(Kernel.DeviceType);

            // The AK's modal screen request for function 3 becomes one
            // OpenDialogActiveXControlRequest carrying an FDTFunctionCall for that function.
            Assert.Equal("<OpenScreenInModalWindowRet success=\"True\" />",
                dtm.ExecuteExternalService("OpenScreenInModalWindow", "<OpenScreenInModalWindowArgs functionId=\"3\" operationPhase=\"engineering\" />"));
            Assert.Contains("<FDTFunctionCall func:functionId=\"3\" ops:operationPhase=\"engineering\" />", Kernel.Only(frame, "OpenDialogActiveXControlRequest"));
            // The service id spelling "Embbedded" must match as written. The applicationId becomes
            // an appId:ApplicationId element.
            Assert.Equal("<OpenScreenInEmbbeddedWindowRet success=\"True\" />",
                dtm.ExecuteExternalService("OpenScreenInEmbbeddedWindow", "<OpenScreenInEmbbeddedWindowArgs functionId=\"4\" applicationId=\"Tuning\" />"));
            Assert.Contains("<appId:ApplicationId applicationId=\"Tuning\" />", Kernel.Only(frame, "OpenActiveXControlRequest"));
            // The message box request reaches the frame as one UserDialog with its text lines as
            // fdt:string. The answer comes back as result="buttonYes" with status ok.
            Assert.Equal("<OpenScreenMessageInModalWindowRet result=\"buttonYes\" status=\"ok\" />",
                dtm.ExecuteExternalService("OpenScreenMessageInModalWindow", "<OpenScreenMessageInModalWindowArgs iconType=\"Question\" buttonsList=\"YesNo\""
                    + " defaultButton=\"Yes\" title=\"Download\"><TextLine value=\"Download now?\" /></OpenScreenMessageInModalWindowArgs>"));
            Assert.Contains("<TextLine fdt:string=\"Download now?\" />", Kernel.Only(frame, "UserDialog"));
        }

        /// <summary>
        /// Polls the open forms for an exact title match. WaitFor asserts, so a window that never
        /// appears fails the test instead of returning null.
        /// </summary>
        private static Form WaitForWindow(string title)
        {
            Form window = null;
            Kernel.WaitFor(() => (window = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == title)) != null);
            return window;
        }

        [Fact]
        public void ApplicationWindowShowsTheScreenAndCloses()
        {
            Frame frame = new Frame();
            Dtm dtm = Kernel.Start(frame, Kernel.Service("GetServiceId", "<GetServiceIdRet serviceId=\"ParametersScreen\" />"),
                Kernel.Service("GetGraphicalServiceScreen\" arg=\"ParametersScreen", ""));
            dtm.InitNew(Kernel.DeviceType);
            Assert.Equal("{6d3e8f52-4b1a-4c7e-9f0d-2a5c7b9e4d13}", dtm.GetActiveXGuid(FunctionCall("0")));
            // Asking for the ActiveX GUID of function 0 sends GetServiceId with that function id.
            Assert.Equal("<GetServiceIdArgs functionId=\"0\" />", Kernel.AK.Last("GetServiceId"));
            Assert.Equal("TechnologicalKernel.Functions.HMIActiveX", dtm.GetActiveXProgId(FunctionCall("0")));

            // The third argument becomes the window title that WaitForWindow looks for.
            Assert.True(dtm.StartApplication("app1", FunctionCall("5"), "Drive parameters"));
            Form window = WaitForWindow("Drive parameters");
            Control screen = null;
            // The control tree is read on the window's own thread. The HMIActiveX's first child is
            // named after the function id, so "Function 5" here.
            window.Invoke(new Action(() => screen = window.Controls.Cast<Control>().OfType<HMIActiveX>().Single().Controls[0]));
            Assert.Equal("Function 5", screen.Name);
            // ExitApplication closes the window and reports OnApplicationClosed for the same
            // application id.
            Assert.True(dtm.ExitApplication("app1"));
            Assert.Contains("OnApplicationClosed(app1)", frame.Calls);
            Assert.DoesNotContain(window, Application.OpenForms.Cast<Form>());

            // Xvfb's pointer rests where the windows open; Mono's hover timer, shared by the windows' threads, then races.
            Cursor.Position = Point.Empty;
            // Two windows are open at once, and each one is closed by its own application id.
            dtm.StartApplication("app10", FunctionCall("5"), "Drive A");
            WaitForWindow("Drive A");
            dtm.StartApplication("app11", FunctionCall("6"), "Drive B");
            WaitForWindow("Drive B");
            Assert.True(dtm.ExitApplication("app10"));
            Assert.True(dtm.ExitApplication("app11"));
            Assert.Contains("OnApplicationClosed(app10)", frame.Calls);
            Assert.Contains("OnApplicationClosed(app11)", frame.Calls);

            // Mono's Windows Forms marshal every window's synchronization context to the first window's thread,
            // so the close box is tried with a window of its own, in an application domain of its own.
            AppDomain domain = AppDomain.CreateDomain("CloseBox", null, AppDomain.CurrentDomain.SetupInformation);
            // CloseWithTheCloseBox runs in the new domain, and its SetData result is read back
            // here.
            domain.DoCallBack(CloseWithTheCloseBox);
            Assert.Equal("open True, OnApplicationClosed(app2) False", domain.GetData("closed"));
        }

        /// <summary>
        /// The CloseDTMWindowService reply "false" makes the first close leave the window open
        /// without an OnApplicationClosed call. Describe() with no services then rewrites the
        /// description without that reply, and the AK is initialized again with its own TechnoLayer
        /// and RemoteInformation. After that the second close goes through. ExitApplication on the
        /// already closed app2 returns False.
        /// </summary>
        private static void CloseWithTheCloseBox()
        {
            Frame frame = new Frame();
            Dtm dtm = Kernel.Start(frame, Kernel.Service("CloseDTMWindowService", "false"));
            dtm.InitNew(Kernel.DeviceType);
            dtm.StartApplication("app2", FunctionCall("0"), "Drive tuning");
            Form window = WaitForWindow("Drive tuning");
            window.Invoke(new Action(window.Close));
            // Invoke waits for Close to run on the window's thread, so the state can be checked
            // right after it.
            bool open = !window.IsDisposed && !frame.Calls.Contains("OnApplicationClosed(app2)");
            Kernel.Describe();
            Kernel.AK.Initialize(Kernel.AK.TechnoLayer, Kernel.AK.RemoteInformation, null);
            window.Invoke(new Action(window.Close));
            Kernel.WaitFor(() => frame.Calls.Contains("OnApplicationClosed(app2)"));
            AppDomain.CurrentDomain.SetData("closed", "open " + open + ", OnApplicationClosed(app2) " + dtm.ExitApplication("app2"));
        }

        [Fact]
        public void UIMessagesGoBetweenAScreenAndTheAK()
        {
            Dtm dtm = Kernel.Start(new Frame(), Kernel.Service("UiRequest\" arg=\"speed?", "1500"));
            // COMConvertor carries UI request messages from a screen to the DTM and the DTM's
            // events back to its handlers.
            COMConvertor messaging = new COMConvertor(dtm);

            IAsyncResult sent = messaging.BeginSendMessages(new[] { new UiRequestMessage { Content = "speed?" } }, null, null);
            // The UiRequest service keyed on the argument "speed?" answers 1500, which returns as
            // the single response.
            Assert.Equal("1500", messaging.EndSendMessages(sent).Single().Content);

            UiResponseMessage[] answered = null;
            messaging.BeginSendMessages(new[] { new UiRequestMessage { Content = "speed?" } }, new Action<UiResponseMessage[]>(r => answered = r), null);
            // answered is checked with no wait, so the callback must have run before
            // BeginSendMessages returned.
            Assert.Equal("1500", answered.Single().Content);

            UiEventMessage[] events = null;
            messaging.DtmSpecificEventOccured += e => events = e;
            dtm.OnEventMessagesOccured(new[] { new UiEventMessage { Content = "fault" } });
            Assert.Equal("fault", events.Single().Content);

            int received = 0;
            // A second handler counts deliveries, and registering a screen whose callbacks throw
            // must not stop the event reaching the convertor: received must be exactly 1.
            messaging.DtmSpecificEventOccured += e => received++;
            dtm.RegisterUICallbackMessaging(new DisconnectedScreen());
            dtm.OnEventMessagesOccured(new[] { new UiEventMessage { Content = "overheat" } });
            Assert.Equal(1, received);
        }

        /// <summary>
        /// Every callback throws, standing for a screen that can no longer be reached.
        /// </summary>
        private class DisconnectedScreen : IDTMUIMessaging.IDtmUICallbackMessaging
        {
            public string Id { get { return "disconnected"; } }
            public void DtmEventOccured(IDTMUIMessaging.IUIComMessage[] eventComMessages) { throw new InvalidOperationException("not connected"); }
            public void DtmAsynchronousResponseOccured(IDTMUIMessaging.IUIComMessage eventComMessages) { throw new InvalidOperationException("not connected"); }
        }
    }
}
