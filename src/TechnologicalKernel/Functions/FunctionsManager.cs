using System;
using System.IO;
using System.Collections.Generic;
using System.Xml;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using TechnologicalKernel.Shared;
using Jigfdt.Fdt100;
using KernelInterfaces.Techno;
using KernelInterfaces.Architecture;

namespace TechnologicalKernel.Functions
{
    /// <summary>
    /// /// This class acts as a proxy (in the GOF meaning), for HMI functions. 
    /// It hides and externalises invoke and HMI related calls to and 
    /// from the Server VM via the TechnologicalKernel.
    /// It aslo hides the format conversion to this non PS3 compliant DTMkernel, since 
    /// this FunctionsManager is compliant WITH the FDT/DTM specification.
    ///  
    /// Overview of format conversions between PS3 and FDT spec.: 
    ///  Each data exchange between the PS3 (written in PS3 format) is converted to
    /// the FDT specification format and vice-versa.
    /// </summary>
    internal class FunctionsManager : FdtDtmInterfaceManager, IScreenProvider
    {
        private delegate IScreen GetGraphicalScreenDel(string serviceId);

        public const string NS_FUNCTION_NAMESPACE = "x-schema:DTMFunctionsSchema.xml";
        public const string NS_OPERATION_PHASE_NAMESPACE = "x-schema:FDTOperationPhaseSchema.xml";

        private IDtmEvents dtmEvents;
        private IFdtActiveX2 fdtActiveX2;
        private IFdtActiveX fdtActiveX;
        private IFdtDialog fdtDialog;

        private string guiLabel;
        private readonly Dictionary<string, string> invokeFunctionIds;
        private readonly Dictionary<string, ApplicationForm> windows;
        private TechnologicalKernel.DtmCore.DtmWrapper dtmWrapper;

        private string _lastKnownFunctionList;
        /// <summary>
        /// Compared as an exact string with server replies, so any other spelling or spacing of
        /// this element does not match.
        /// </summary>
        private const string DefaultErrorTypeNotSupported = @"<Error type=""notSupported"" />";

        public FunctionsManager(IFdtContainer fdt, string systemTag, FdtDtmVersion fdtVersion, CommonTools.IO.FilesManager filesManagerToUse, TechnologicalKernel.DtmCore.DtmWrapper dtmWrapper)
            : base(fdt, systemTag, fdtVersion, filesManagerToUse)
        {
            guiLabel = string.Empty;

            dtmEvents = (IDtmEvents)fdt;
            // Only IFdtActiveX2 is optional. The other casts throw InvalidCastException when the
            // container lacks IDtmEvents, IFdtActiveX or IFdtDialog.
            fdtActiveX2 = fdt as IFdtActiveX2;
            fdtActiveX = (IFdtActiveX)fdt;
            fdtDialog = (IFdtDialog)fdt;
            this.dtmWrapper = dtmWrapper;

            invokeFunctionIds = new Dictionary<string, string>();
            windows = new Dictionary<string, ApplicationForm>();
            fdtDtmDataConvertor = new FunctionsDataConvertor(filesManagerToUse, systemTag);
        }

        /// <summary>
        /// Protocol dependent function used to get the functions available according to a specified public operation state.
        /// </summary>
        /// <param name="operationState">The specified public operation state.</param>
        /// <returns>The specified FDT/DTM stream that contains the available functions.</returns>
        public string GetFunctions(string operationState)
        {
            // Compliance with DTM / FDT specification
            List<string> fdtDTMBuffers = new List<string>(1);
            fdtDTMBuffers.Add(operationState);
            string ps3Args = fdtDtmDataConvertor.FromFdtDtmToPS3(fdtDTMBuffers, FunctionsFormatId.GetFunctionsArgs);
            string ps3Ret = string.Empty;
            // If the conversion yields nothing, the server is not called and an empty string is
            // returned.
            if (!String.IsNullOrEmpty(ps3Args))
            {
                string ret = servicesProvider.ExecuteInternalService("GetFunctions", ps3Args);
                // When the server answers notSupported, the last successfully converted list is
                // reused. On the first call there is no cached list, so the notSupported reply
                // itself is converted.
                if (ret.Equals(DefaultErrorTypeNotSupported) && !String.IsNullOrEmpty(_lastKnownFunctionList))
                {
                    ps3Ret = _lastKnownFunctionList;
                }
                else
                {
                    List<string> ps3Buffers = new List<string>(1);
                    ps3Buffers.Add(ret);
                    ps3Ret = fdtDtmDataConvertor.FromPS3ToFdtDtm(ps3Buffers, FunctionsFormatId.GetFunctionsRet);
                    // Cached already in FDT/DTM format, so the fallback above returns it without
                    // converting it again.
                    _lastKnownFunctionList = ps3Ret;
                }
            }
            return ps3Ret;
        }

        /// <summary>
        /// Protocol dependent function used to invoke a specified function.
        /// </summary>
        /// <param name="invokeId">The id of the function that will be invoked.</param>
        /// <param name="functionCall">The specified FDT/DTM stream that contains the function to invoke and its parameters.</param>
        /// <returns>True if the function is computed.</returns>
        public bool InvokeFunctionRequest(string invokeId, string functionCall)
        {
            bool result = false;
            string functionId = ExtractFunctionId(functionCall);
            if (!String.IsNullOrEmpty(functionId))
            {
                lock (invokeFunctionIds)
                {
                    // Registered before the service call so that a FunctionFinished event arriving
                    // while the call is still running can find the invokeId. Add throws
                    // ArgumentException if the same functionId is already pending, so a function
                    // can only have one invocation outstanding at a time.
                    invokeFunctionIds.Add(functionId, invokeId);

                }
                string ps3Args = fdtDtmDataConvertor.FromFdtDtmToPS3(FunctionsFormatId.InvokeFunctionRequestArgs, functionCall);
                string ps3Ret = servicesProvider.ExecuteInternalService("InvokeFunctionRequest", ps3Args);
                if (!String.IsNullOrEmpty(ps3Ret))
                {
                    XmlReader reader = TechnologicalKernel.Shared.CommonTools.CreateXmlReader(filesManager, ps3Ret, true, true, true, Path.Combine(filesManager.DataFolderAbsolutePath, "./data/Schemas/DtmFmk/Interface_DD_TL/DDTechnoInt/Services/Internal/App/InvokeFunctionRet.xsd"));
                    if (reader.ReadToFollowing("InvokeFunctionRequestRet"))
                    {
                        bool.TryParse(reader.GetAttribute("started"), out result);
                    }
                }
                // An empty reply, a reply without InvokeFunctionRequestRet, or started="false" all
                // leave result false. The pending entry is then dropped so the same function can
                // be invoked again.
                if (!result)
                {
                    lock (invokeFunctionIds)
                    {
                        invokeFunctionIds.Remove(functionId);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Method used to extract a string value "XXXXXXX" that represents the function/policy id property from a function/policy call in a string buffer.
        /// </summary>
        /// <param name="functionCall">The buffer containing the function/policy call.</param>
        /// <returns>A string value that represents the id of the function/policy call.</returns>
        private string ExtractFunctionId(string functionCall)
        {
            XmlReader reader = TechnologicalKernel.Shared.CommonTools.CreateXmlReader(filesManager, functionCall, true, true, true);
            string functionId = null;
            while (reader.Read())
            {
                if (reader.Name == "FDTFunctionCall")
                {
                    // Only the attribute in the DTMFunctionsSchema namespace is read; an
                    // unqualified functionId attribute is not found.
                    functionId = reader.GetAttribute("functionId", NS_FUNCTION_NAMESPACE);
                    break;
                }
            }
            if (functionId == null)
            {
                // Raised when no FDTFunctionCall element carries a namespaced functionId,
                // including when the element is missing altogether.
                CoreManager._ThrowError(ErrorLevel.FatalError, "Unable to extract the functionId, from the functionCall buffer.");
            }

            return functionId;
        }

        /// <summary>
        /// Protocol dependent function used to enable or not the private dialog.
        /// </summary>
        /// <param name="enabled">True if the private dialog is enabled.</param>
        /// <returns>True if the movement is computed.</returns>
        public bool PrivateDialogEnabled(bool enabled)
        {
            // Internal service request...
            string sValue = enabled.ToString(defaultCulture).ToLower(defaultCulture);
            string ps3Args = fdtDtmDataConvertor.FromFdtDtmToPS3(FunctionsFormatId.EnablePrivateDialogArgs, sValue);
            string ps3Ret = SendInternalService("EnablePrivateDialog", ps3Args);

            XmlReader reader = TechnologicalKernel.Shared.CommonTools.CreateXmlReader(filesManager, ps3Ret, true, true, true, Path.Combine(filesManager.DataFolderAbsolutePath, "./data/Schemas/DtmFmk/Interface_DD_TL/DDTechnoInt/Services/Internal/App/EnablePrivateDialogRet.xsd"));
            bool success = false;
            while (reader.Read())
            {
                if (reader.Name == "EnablePrivateDialogRet")
                {
                    // bool.Parse throws if the successed attribute is missing or is not a boolean.
                    success = bool.Parse(reader.GetAttribute("successed"));
                    break;
                }
            }

            return success;
        }

        /// <summary>
        /// Protocol dependent function used to define the gui label of the system, display in the system HMI title.
        /// </summary>
        /// <param name="systemGuiLabel">The new gui label.</param>
        /// <returns>True if the gui label is successfully changed.</returns>
        public bool SetSystemGuiLabel(string systemGuiLabel)
        {
            // Stored before the server call, so the new label is kept even when the server reports
            // failure.
            guiLabel = systemGuiLabel;

            string ps3Args = fdtDtmDataConvertor.FromFdtDtmToPS3(FunctionsFormatId.SetSystemGuiLabelArgs, guiLabel);

            string ps3Ret = SendInternalService("SetSystemGuiLabel", ps3Args);

            XmlReader reader = TechnologicalKernel.Shared.CommonTools.CreateXmlReader(filesManager, ps3Ret, true, true, true, Path.Combine(filesManager.DataFolderAbsolutePath, "./data/Schemas/DtmFmk/Interface_DD_TL/DDTechnoInt/Services/Internal/App/SetSystemGuiLabelRet.xsd"));
            bool success = false;
            while (reader.Read())
            {
                // There is no break, so the last SetSystemGuiLabelRet element read decides the
                // result.
                if (reader.Name == "SetSystemGuiLabelRet")
                {
                    success = bool.Parse(reader.GetAttribute("success"));
                }
            }

            return success;
        }

        /// <summary>
        /// Class/protocol dependent function used to notify the DTM that the available methos functions (valid) groups have changed.
        /// </summary>
        private void NotifyAsynchronouslyFunctionsListChanged()
        {
            object[] args = { systemTag };
            // A separate thread lets OnEvent return without waiting for the container callback.
            new Thread(new ParameterizedThreadStart(this.OnFunctionChanged)).Start(args);
        }

        /// <summary>
        /// Method that computes the asynchronous notification of available functions groups changed.
        /// </summary>
        /// <param name="args">An Object array containing the specific parameters.</param>
        private void OnFunctionChanged(Object args)
        {
            object[] parameters = (object[])args;
            string tag = (string)parameters[0];
            try
            {
                dtmEvents.OnFunctionChanged(systemTag);
            }
            catch (ExecutionEngineException)
            {
                //throw away this exception
            }
            catch (Exception)
            {
                //throw away all exceptions....this is risky business!!!
            }
        }

        /// <summary>
        /// Class/protocol dependent function used to notify the Dtm that an invoke function has finished, if this 
        /// function is not the current computed function.
        /// </summary>
        /// <param name="functionFinishedEventArgs">The specified FDT/DTM stream that contains the class/protocol dependent function arguments.</param>   
        private void NotifyFunctionFinished(string functionFinishedEventArgs)
        {
            string functionId = null;
            bool success = false;
            XmlReader xmlReader = TechnologicalKernel.Shared.CommonTools.CreateXmlReader(filesManager, functionFinishedEventArgs, true, true, true, Path.Combine(filesManager.DataFolderAbsolutePath, "./data/Schemas/DtmFmk/Interface_DD_TL/DDTechnoInt/Events/FunctionFinishedArgs.xsd"));
            while (xmlReader.Read())
            {
                // There is no break, so if several FunctionFinishedArgs elements occur the last
                // one wins. bool.Parse throws when success is missing or is not a boolean.
                if (xmlReader.Name == "FunctionFinishedArgs")
                {
                    functionId = xmlReader.GetAttribute("functionId");
                    success = bool.Parse(xmlReader.GetAttribute("success"));
                }
            }
            if (functionId == null)
            {
                CoreManager._ThrowError(ErrorLevel.SaveAndUnload, "Function id of the finished function is null.");
            }

            // Uses the same lock as InvokeFunctionRequest, so registration, lookup and removal
            // never interleave.
            lock (invokeFunctionIds)
            {
                try
                {
                // The lookup comes before the removal. A functionId with no pending entry throws
                // KeyNotFoundException, which the catch below absorbs, so the container gets no
                // OnInvokedFunctionFinished for it.
                string invokeId = invokeFunctionIds[functionId];
                invokeFunctionIds.Remove(functionId);
                dtmEvents.OnInvokedFunctionFinished(invokeId, success);
            }
                catch (ExecutionEngineException)
                {
                    //throw away this exception
                }
                catch (Exception)
                {
                    //throw away all exceptions....this is risky business!!!
                }
            }
        }

        /// <summary>
        /// Method that computes the data exchanges the the Server to open a HMI in a specific dialog box. 
        /// </summary>
        /// <param name="ps3FunctionCall">The class/protocol dependent function to call, represented by a specified string stream.</param>
        /// <returns>A string containing the open screen service class/protocol dependent return value.</returns>
        private string OpenScreenModalDlg(string ps3FunctionCall)
        {
            string fdtFunctionCall = fdtDtmDataConvertor.FromPS3ToFdtDtm(FunctionsFormatId.OpenScreenInModalWindowArgs, ps3FunctionCall);
            string fdtRet;
            // Without IFdtActiveX2 the modal request cannot be made, and the caller receives null.
            if (fdtActiveX2 != null)
            {
                bool errorStatus = fdtActiveX2.OpenDialogActiveXControlRequest(systemTag, fdtFunctionCall);
                // The container's boolean is converted to PS3 format, so fdtRet holds the PS3
                // reply.
                fdtRet = fdtDtmDataConvertor.FromFdtDtmToPS3(FunctionsFormatId.OpenScreenInModalWindowRet, errorStatus.ToString());
            }
            else
            {
                fdtRet = null;
            }

            return fdtRet;
        }

        /// <summary>
        /// Method that computes the data exchanges the the Server to open a HMI in a available HMI area of the DTM. 
        /// (This method is obsolete since the new FDT/DTM specification).
        /// </summary>
        /// <param name="ps3FunctionCall">The class/protocol dependent function to call, represented by a specified string stream.</param>
        /// <returns>A string containing the open screen service class/protocol dependent return value.</returns>
        private string OpenScreenEmbeddedDlg(string ps3FunctionCall)
        {
            string fdtFunctionCall = fdtDtmDataConvertor.FromPS3ToFdtDtm(FunctionsFormatId.OpenScreenInEmbbeddedWindowArgs, ps3FunctionCall);
            bool errorStatus = fdtActiveX.OpenActiveXControlRequest(systemTag, fdtFunctionCall);

            return fdtDtmDataConvertor.FromFdtDtmToPS3(FunctionsFormatId.OpenScreenInEmbbeddedWindowRet, errorStatus.ToString());
        }

        /// <summary>
        /// Method that computes the data exchanges the the Server to open a HMI message in a specific dialog box. 
        /// </summary>
        /// <param name="ps3FunctionCall">The class/protocol dependent function to call, represented by a specified string stream.</param>
        /// <returns>A string containing the open screen message service class/protocol dependent return value.</returns>
        private string OpenScreenMessageDlg(string ps3FunctionCall)
        {
            string fdtFunctionCall = fdtDtmDataConvertor.FromPS3ToFdtDtm(FunctionsFormatId.OpenScreenMessageInModalWindowArgs, ps3FunctionCall);
            string buttonSelected = fdtDialog.UserDialog(systemTag, fdtFunctionCall);

            return fdtDtmDataConvertor.FromFdtDtmToPS3(FunctionsFormatId.OpenScreenMessageInModalWindowRet, buttonSelected);
        }

        /// <summary>
        /// Method to compute when loads an HMI screen to the FDT/DTM Kernel.
        /// </summary>
        /// <param name="functionId">The functionId of the HMI to load.</param>
        /// <returns>True if the HMI loading is successful.</returns>
        public bool LoadUseOfScreen(string functionId)
        {
            bool result = false;

            System.Text.StringBuilder ps3ServiceArgs = new System.Text.StringBuilder();
            System.Xml.XmlWriter xmlWriter = TechnologicalKernel.Shared.CommonTools.CreateXmlWriter(true, ps3ServiceArgs);
            xmlWriter.WriteStartDocument();
            xmlWriter.WriteStartElement("GetServiceIdArgs");
            xmlWriter.WriteAttributeString("functionId", functionId);
            xmlWriter.WriteEndElement();
            xmlWriter.WriteEndDocument();
            xmlWriter.Flush();
            xmlWriter.Close();

            string ps3ServiceRet = servicesProvider.ExecuteInternalService("GetServiceId", ps3ServiceArgs.ToString());
            if (!String.IsNullOrEmpty(ps3ServiceRet))
            {
                // Validation is not done with schema here
                XmlReader xmlReader = TechnologicalKernel.Shared.CommonTools.CreateXmlReader(filesManager, ps3ServiceRet, true, true, true);
                xmlReader.ReadToFollowing("GetServiceIdRet");
                // serviceId is null when the element or attribute is absent, and it is passed on
                // as is.
                string serviceId = xmlReader.GetAttribute("serviceId");
                result = servicesProvider.GetGraphicalServiceScreen(serviceId);
            }

            return result;
        }

        /// <summary>
        /// Method to compute when loads an HMI screen to the FDT/DTM Kernel.
        /// </summary>
        /// <param name="functionId">The functionId of the HMI to load.</param>
        /// <param name="controlSize">The returned control Size specified by the HMI.</param>
        /// <returns>True if the HMI loading is successful.</returns>
        public bool LoadUseOfScreen(string functionId, out System.Drawing.Size controlSize)
        {
            // The default size, returned unchanged when GetServiceId gives an empty reply.
            controlSize = new System.Drawing.Size(700, 500);

            bool result = false;
            string serviceId;

            System.Text.StringBuilder ps3ServiceArgs = new System.Text.StringBuilder();
            System.Xml.XmlWriter xmlWriter = TechnologicalKernel.Shared.CommonTools.CreateXmlWriter(true, ps3ServiceArgs);
            xmlWriter.WriteStartDocument();
            xmlWriter.WriteStartElement("GetServiceIdArgs");
            xmlWriter.WriteAttributeString("functionId", functionId);
            xmlWriter.WriteEndElement();
            xmlWriter.WriteEndDocument();
            xmlWriter.Flush();
            xmlWriter.Close();

            string ps3ServiceRet = servicesProvider.ExecuteInternalService("GetServiceId", ps3ServiceArgs.ToString());
            if (!String.IsNullOrEmpty(ps3ServiceRet))
            {
                // Validation is not done with schema here
                XmlReader xmlReader = TechnologicalKernel.Shared.CommonTools.CreateXmlReader(filesManager, ps3ServiceRet, true, true, true);
                xmlReader.ReadToFollowing("GetServiceIdRet");
                serviceId = xmlReader.GetAttribute("serviceId");
                result = servicesProvider.GetGraphicalServiceScreen(serviceId, out controlSize);
            }
            return result;
        }


        /// <summary>
        /// Close the HMI asynchronously.
        /// </summary>
        public bool CloseHMI(string invokeId)
        {
            Thread thr = new Thread(new ParameterizedThreadStart(CloseHMIAsync));
            thr.Start(invokeId);
            // Always returns false because the close runs on another thread. Callers such as
            // RequestToReleaseScreen therefore treat the release as not yet done.
            return false;
        }

        private void CloseHMIAsync(object args)
        {
            string id = args as string;
            if (!String.IsNullOrEmpty(id))
            {
                fdtActiveX.CloseActiveXControlRequest(id);
            }
        }

        public bool BeforeCloseHMI()
        {
            // Internal service request...
            bool result = false;
            string ps3Ret = servicesProvider.ExecuteInternalService("CloseDTMWindowService", string.Empty);
            if (!String.IsNullOrEmpty(ps3Ret))
            {
                // A notSupported reply is taken as permission to close. An empty or unparseable
                // reply gives false, which makes PrepareToRelease keep the HMI.
                if (ps3Ret.ToString().Equals(DefaultErrorTypeNotSupported))
                {
                    result = true;
                }
                else
                {
                    bool.TryParse(ps3Ret, out result);
                }
            }

            return result;
        }

        /// <summary>
        /// Notifies the container that the HMI has been released.
        /// </summary>
        public void OnHmiRelease(string invokeId)
        {
            // Exceptions thrown by the container are absorbed so that the HMI release can
            // continue.
            try
            {
                dtmEvents.OnApplicationClosed(invokeId);
            }
            catch (ExecutionEngineException)
            {
                //throw away this exception
            }
            catch (Exception)
            {
                //throw away all exceptions....this is risky business!!!
            }
        }

        /// <summary>
        /// Class/protocol dependent function used to execute an external service.
        /// </summary>
        /// <param name="serviceId">The specified external service, represented by a specified string stream.</param>
        /// <param name="serviceArgs">The specified external service arguments, represented by a specified string stream.</param>
        /// <returns>The external service return string stream value.</returns>
        public override string ExecuteExternalService(string serviceId, string serviceArgs)
        {
            string ret = null;

            if (serviceId.CompareTo("OpenScreenInModalWindow") == 0)
            {
                ret = OpenScreenModalDlg(serviceArgs);
            }

            else if (serviceId.CompareTo("OpenScreenMessageInModalWindow") == 0)
            {
                ret = OpenScreenMessageDlg(serviceArgs);
            }

            else if (serviceId.CompareTo("OpenScreenInEmbbeddedWindow") == 0)
            {
                ret = OpenScreenEmbeddedDlg(serviceArgs);
            }
            else
            {
                ret = null;
                // Unknown service ids only raise a warning, and the caller receives null.
                CoreManager._ThrowError(ErrorLevel.Warning, "Unknown service : " + serviceId.ToString());
            }

            return ret;
        }

        /// <summary>
        /// Class/protocol dependent function used to handle an event sent by the Server.
        /// </summary>
        /// <param name="eventId">The specified event.</param>
        /// <param name="eventArgs">The specified event arguments.</param>
        public override void OnEvent(string eventId, string eventArgs)
        {
            if (eventId.CompareTo("FunctionsListChanged") == 0)
            {
                NotifyAsynchronouslyFunctionsListChanged();
            }
            else if (eventId.CompareTo("FunctionFinished") == 0)
            {
                NotifyFunctionFinished(eventArgs);
            }
            else
            {
                // Unknown events only raise a warning and are otherwise ignored.
                CoreManager._ThrowError(ErrorLevel.Warning, "Unknow event : " + eventId.ToString());
            }
        }

        #region IScreenProvider Members


        /// <summary>
        /// Method that starts an Application as indicated in the DTM/FDT Specification (functional view).
        /// </summary>
        /// <param name="invokeId">Specifies the id of the Application.</param>
        /// <param name="functionCall">The function to invoke on the Server VM.</param>
        /// <returns>True if the Application is started.</returns>
        public bool StartApplication(string invokeId, string functionCall, string windowTitle)
        {
            object[] parameters = { invokeId, functionCall, windowTitle };
            // Returns true at once. The window is created on the new thread, and failures there
            // are not reported back.
            new Thread(new ParameterizedThreadStart(this.StartApplicationAsync)).Start(parameters);

            return true;
        }

        /// <summary>
        /// Method that computes the asynchronous Application Start that opens a HMI in a specific dialog box.
        /// </summary>
        /// <param name="parameters">An Object array containing the entry function parameters.</param>
        private void StartApplicationAsync(Object parameters)
        {
            object[] parametersArray = (object[])parameters;
            string invokeId = (string)parametersArray[0];
            string functionCall = (string)parametersArray[1];
            string windowTitle = (string)parametersArray[2];

            ApplicationForm newWindow = null;
            // Windows are keyed by invokeId. A second start with the same id brings the existing
            // window forward instead of opening another.
            lock (windows)
            {
                if (windows.ContainsKey(invokeId))
                {
                    windows[invokeId].BringToFront();
                }
                else
                {
                    newWindow = new ApplicationForm();
                    windows.Add(invokeId, newWindow);
                }
            }
            if (newWindow != null)
            {
                newWindow.Text = windowTitle;
                newWindow.FormClosed += new FormClosedEventHandler(OnWindowclosed);
                newWindow.Closing += new System.ComponentModel.CancelEventHandler(newWindow_Closing);
                HMIActiveX hmiActiveX = new HMIActiveX();
                hmiActiveX.Init(invokeId, functionCall, (IDtm)dtmWrapper);
                newWindow.invokeId = invokeId;
                // Recorded so that ExitApplication can join this thread, or skip the join when it
                // is already on it.
                newWindow.applicationThread = Thread.CurrentThread;
                newWindow.SetEmbeddedHMI(hmiActiveX);

                newWindow.Show();
                newWindow.BringToFront();
                // Each application window runs its own message loop on this thread. The thread
                // stays busy until the window closes, and ExitApplication waits for that with
                // Join.
                Application.Run(newWindow);
            }
        }

        public bool ExitApplication(string invokeId)
        {
            bool exited = false;
            ApplicationForm windowToClose = null;
            // The dictionary is only touched under this lock. The close itself runs outside it, so
            // handlers on the window's thread are not held up by it.
            lock (windows)
            {
                windows.TryGetValue(invokeId, out windowToClose);
            }
            if (windowToClose != null)
            {
                if (windowToClose.CanClose())
                {
                    windowToClose.CloseApplicationForm();
                    // Raised here directly so the container gets OnApplicationClosed as part of
                    // this call.
                    OnWindowclosed(windowToClose, null);
                    lock (windows)
                    {
                        windows.Remove(invokeId);
                    }
                    exited = true;
                    // The join is skipped when running on the window's own thread, since waiting
                    // for itself would never return. Otherwise the caller blocks until
                    // Application.Run in StartApplicationAsync ends.
                    if (windowToClose.applicationThread != Thread.CurrentThread)
                        windowToClose.applicationThread.Join();
                }
            }
            return exited;
        }

        /// <summary>
        /// Delegates for closing the HMI window
        /// Called when user clicks on the top right 'x' window close button
        /// </summary>
        private void newWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            ApplicationForm wnd = (ApplicationForm)sender;
            if (!wnd.closing)
            {
                // Only a close that has not already started (closing not set) goes through
                // ExitApplication. The close is cancelled when the window cannot close yet.
                e.Cancel = !ExitApplication(wnd.invokeId);
            }
        }


        /// <summary>
        /// Delegates for closing the HMI window
        /// Called when the process is ended and the application windows is closed
        /// </summary>
        private void OnWindowclosed(object sender, FormClosedEventArgs e)
        {
            ApplicationForm wnd = (ApplicationForm)sender;
            try
            {
                dtmEvents.OnApplicationClosed(wnd.invokeId);
            }
            catch (ExecutionEngineException)
            {
                //throw away this exception
            }
            catch (Exception)
            {
                //throw away all exceptions....this is risky business!!!
            }
        }

        #endregion
    }
}
