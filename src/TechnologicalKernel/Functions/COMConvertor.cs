/*
 * Two adapters for DTM user-interface traffic and one data holder. COMConvertor wraps an
 * IDtmUiMessaging object and registers itself as that object's callback receiver. Outgoing
 * requests are wrapped as UiComRequestMessage, and incoming byte payloads are rebuilt through
 * UiComResponseMessage.Deserialize into kernel message types. When the wrapped object also
 * implements INoComUIMessaging, kernel messages also pass through directly without conversion.
 * FunctionsDataConvertor fills the base class's two delegate tables, keyed by FunctionsFormatId,
 * with converters that each take a list of strings and return an XML string, using CommonTools
 * readers and writers.
 */
using System;
using System.Collections.Generic;
using System.Text;
using KernelInterfaces.Techno;
using CommonTools.IO;
using System.Xml;
using IDTMUIMessaging;
using UIMessagesLibrary.UISpecificMessages;

namespace TechnologicalKernel.Functions
{
    using CommonTools = TechnologicalKernel.Shared.CommonTools;

    /// <summary>
    /// Wraps one DTM messaging object for its whole lifetime. Callers use kernel message types, and
    /// this class turns them into COM messages and back. Events from either path are raised through
    /// DtmSpecificEventOccured.
    /// </summary>
    class COMConvertor : IAKUIMessaging, IDtmUICallbackMessaging, INoComUIMessaging, INoComUICallBackMessaging, IDisposable
    {
        #region WITH COM Attributes
        /// <summary>
        /// Assigned once in the constructor and used by every COM-path member.
        /// </summary>
        private readonly IDtmUiMessaging dtm = null;
        #endregion
        #region WITHOUT COM Attributes
        /// <summary>
        /// Set only when the wrapped object also implements INoComUIMessaging, and null otherwise.
        /// The no-COM members dereference it without a check, so they need that interface to be
        /// present.
        /// </summary>
        private readonly INoComUIMessaging noComdtm = null;
        #endregion
        /// <summary>
        /// Pending completion delegates, keyed by the string asyncState. BeginSendMessages adds an
        /// entry, and DtmAsynchronousResponseOccured removes it once its delegate has run.
        /// </summary>
        private readonly Dictionary<string, Delegate> callBackDico = null;
        /// <summary>
        /// Set by the constructor: false when the no-COM path is available, true when only COM
        /// messaging is possible.
        /// </summary>
        public bool IsMultiProc { get; set; }
        /// <summary>
        /// A new GUID per instance, in "D" format (32 hex digits with hyphens), so two convertors
        /// never share an Id.
        /// </summary>
        public string Id { get; private set; }

        /// <summary>
        /// Registration happens before callBackDico is created, so the dictionary exists only once
        /// both registrations have returned.
        /// </summary>
        public COMConvertor(IDtmUiMessaging dtm)
        {
            this.dtm = dtm;
            this.Id = Guid.NewGuid().ToString("D");
            // The type test decides the mode. A COM-only object leaves noComdtm null and sets
            // IsMultiProc to true.
            if(this.dtm is INoComUIMessaging)
            {
                this.noComdtm = this.dtm as INoComUIMessaging;
                this.noComdtm.RegisterNoComUICallbackMessaging(this);
                IsMultiProc = false;
            }
            else
            {
                IsMultiProc = true;
            }
            // The COM callback is registered in both modes, so COM events reach DtmEventOccured
            // even when the no-COM path exists.
            this.dtm.RegisterUICallbackMessaging(this);
            this.callBackDico = new Dictionary<string, Delegate>();
        }

        #region INoComUIMessaging Members

        /// <summary>
        /// The argument is ignored and this instance is registered instead, so the inner object
        /// always calls back into the convertor.
        /// </summary>
        public void RegisterNoComUICallbackMessaging(INoComUICallBackMessaging noComUICallBackMessaging)
        {
            this.noComdtm.RegisterNoComUICallbackMessaging(this);
        }

        /// <summary>
        /// Like registration, this unregisters the convertor itself, whatever receiver is passed
        /// in.
        /// </summary>
        public void UnregisterNoComUICallbackMessaging(INoComUICallBackMessaging noComUICallBackMessaging)
        {
            this.noComdtm.UnregisterNoComUICallbackMessaging(this);
        }

        #endregion

        #region IDTMUIMessaging Members

        /// <summary>
        /// A callback is recorded only when callbackSendComplete is non-null, and that case alone
        /// sets singleResult. A null asyncState is replaced by a new GUID string, and a non-null
        /// one must be a string or the cast throws. If the key is already pending, the first
        /// delegate is kept and the new one is silently dropped. The delegate itself is never
        /// handed to the COM call, which receives null. It is found later by the AsyncResponseId of
        /// the response event.
        /// </summary>
        public IAsyncResult BeginSendMessages(KernelInterfaces.Techno.UiRequestMessage[] requests, Delegate callbackSendComplete, object asyncState)
        {
            bool singleResult = false;
            UiComRequestMessage[] comRequests = new UiComRequestMessage[requests.Length];
            if(callbackSendComplete != null)
            {
                singleResult = true;
                if (asyncState == null)
                {
                    asyncState = Guid.NewGuid().ToString();
                }
                if(!this.callBackDico.ContainsKey((string)asyncState))
                {
                    this.callBackDico.Add((string)asyncState, callbackSendComplete);
                }
            }
            // Each kernel request is wrapped one-for-one, so request order is preserved in
            // comRequests.
            for(ushort i = 0; i < requests.Length; i++)
            {
                comRequests[i] = new UiComRequestMessage(requests[i]);
            }
            // The possibly replaced asyncState is passed on, so the key stored above travels with
            // the request.
            return this.dtm.BeginSendMessages(comRequests, null, singleResult, asyncState);
        }

        /// <summary>
        /// Cancellation has no COM counterpart here and always throws NotSupportedException.
        /// </summary>
        public void CancelSendMessages(IAsyncResult asyncResult)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Fetches the COM results through the out parameter, then rebuilds each one. Its
        /// serialised data must be a byte[], which is given to the UiComResponseMessage
        /// constructor. The deserialized object is cast to UiResponseMessage. Output order matches
        /// the order of the COM results.
        /// </summary>
        public KernelInterfaces.Techno.UiResponseMessage[] EndSendMessages(IAsyncResult asyncResult)
        {
            IUIComMessage[] results = null;
            this.dtm.EndSendMessages(asyncResult, out results);

            KernelInterfaces.Techno.UiResponseMessage[] normalResult = new KernelInterfaces.Techno.UiResponseMessage[results.Length];
            for (ushort i = 0; i < normalResult.Length; i++)
            {
                Object serialised = results[i].GetSerialisedData();
                // Activator.CreateInstance picks the UiComResponseMessage constructor that accepts
                // the byte[] argument.
                UiComResponseMessage comMessage = (UiComResponseMessage)Activator.CreateInstance(
                                                                                typeof(UiComResponseMessage),
                                                                                (byte[])serialised);
                normalResult[i] = (KernelInterfaces.Techno.UiResponseMessage)comMessage.Deserialize();
            }
            return normalResult;
        }
        #endregion
        #region INoComUIMessaging Members
        /// <summary>
        /// No-COM requests already use kernel types, so they are forwarded unchanged to noComdtm.
        /// </summary>
        public IAsyncResult BeginSendNoComMessages(KernelInterfaces.Techno.UiRequestMessage[] requests)
        {
            return this.noComdtm.BeginSendNoComMessages(requests);
        }

        /// <summary>
        /// Returns noComdtm's responses as they are, without any deserialization step.
        /// </summary>
        public KernelInterfaces.Techno.UiResponseMessage[] EndSendNoComMessages(IAsyncResult asyncResult)
        {
            return this.noComdtm.EndSendNoComMessages(asyncResult);
        }
        #endregion
        #region IDtmUICallbackMessaging Members

        /// <summary>
        /// Raised with an array of kernel event messages, from either the COM or the no-COM
        /// callback path.
        /// </summary>
        public event DtmEventOccuredEventHandler DtmSpecificEventOccured;

        /// <summary>
        /// COM event batch: each item is rebuilt from its byte payload, exactly as in
        /// EndSendMessages, but cast to UiEventMessage. The whole batch is raised as one array.
        /// With no subscriber, the conversion still runs and the result is discarded.
        /// </summary>
        public void DtmEventOccured(IUIComMessage[] eventComMessages)
        {
            KernelInterfaces.Techno.UiEventMessage[] events = new KernelInterfaces.Techno.UiEventMessage[eventComMessages.Length];
            for (ushort i = 0; i < events.Length; i++)
            {
                Object serialised = eventComMessages[i].GetSerialisedData();
                UiComResponseMessage comMessage = (UiComResponseMessage)Activator.CreateInstance(
                                                                                typeof(UiComResponseMessage),
                                                                                (byte[])serialised);
                events[i] = (KernelInterfaces.Techno.UiEventMessage)comMessage.Deserialize();
            }
            if (this.DtmSpecificEventOccured != null)
            {
                this.DtmSpecificEventOccured(events);
            }
        }

        /// <summary>
        /// Only an event whose runtime type is exactly UIDtmAsyncResponseEvent is handled, because
        /// the GetType comparison does not match subclasses. Any other event is deserialized and
        /// then ignored.
        /// </summary>
        public void DtmAsynchronousResponseOccured(IUIComMessage eventComMessages)
        {
            Object serialised = eventComMessages.GetSerialisedData();
            KernelInterfaces.Techno.UiEventMessage ev = (KernelInterfaces.Techno.UiEventMessage)((UiComResponseMessage)Activator.CreateInstance(typeof(UiComResponseMessage),
                                                                                      (byte[])serialised)).Deserialize();
            if(ev.GetType() == typeof(UIDtmAsyncResponseEvent))
            {
                UIDtmAsyncResponseEvent result = (UIDtmAsyncResponseEvent)ev;
                // DynamicInvoke takes its arguments as an object array, so Responses becomes the
                // single argument. The stored delegate must therefore accept exactly one parameter
                // compatible with it.
                Object[] resultsObj = new Object[] { result.Responses };
                try
                {
                    // An unknown AsyncResponseId, such as a send made without a callback, falls
                    // through with no effect.
                    if (this.callBackDico.ContainsKey(result.AsyncResponseId))
                    {
                        Delegate saved = this.callBackDico[result.AsyncResponseId];
                        if (saved != null)
                        {
                            // The entry is removed only after the invocation returns. If the
                            // delegate throws, the entry stays pending and the exception is
                            // wrapped below.
                            saved.DynamicInvoke(resultsObj);
                            this.callBackDico.Remove(result.AsyncResponseId);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure, including a TargetInvocationException from DynamicInvoke, is
                    // rethrown with this message and the original as its inner exception.
                    throw new Exception("DtmAsynchronousResponseOccured.Execute failed", ex);
                }
            }
        }
        #endregion
        #region IDisposable Members

        /// <summary>
        /// Undoes both registrations made by the constructor, skipping any interface that is
        /// absent. Pending entries in callBackDico are left in place.
        /// </summary>
        public void Dispose()
        {
            if (this.dtm != null)
            {
                this.dtm.UnRegisterUICallbackMessaging(this);
            }
            if (this.noComdtm != null)
            {
                this.noComdtm.UnregisterNoComUICallbackMessaging(this);
            }
        }

        #endregion
        #region INoComCallBack Members

        /// <summary>
        /// No-COM events already arrive as kernel messages and are raised without conversion. A
        /// null batch is ignored.
        /// </summary>
        public void DtmNoComEventOccured(KernelInterfaces.Techno.UiEventMessage[] eventMessages)
        {
            if(eventMessages != null)
            {
                if (this.DtmSpecificEventOccured != null)
                {
                    this.DtmSpecificEventOccured(eventMessages);
                }
            }
        }

        #endregion
    }

    /// <summary>
    /// Carries a function id and an operation phase as two public fields, set together by the
    /// constructor.
    /// </summary>
    public class HMIFunctionCall
    {
        #region Public data
        public string functionId;
        public string operationPhase;
        #endregion
        
        #region Public methods
        public HMIFunctionCall(string functionId, string operationPhase)
        {
            this.functionId = functionId;
            this.operationPhase = operationPhase;
        }
        #endregion
    }

    /// <summary>
    /// Adds function and screen formats to the base FdtDtmDataConvertor. The constructor registers
    /// one converter per FunctionsFormatId in each direction. Every converter receives its inputs
    /// as a list of strings and returns a single XML string.
    /// </summary>
    class FunctionsDataConvertor : FdtDtmDataConvertor
    {
        #region constructor
        public FunctionsDataConvertor(FilesManager filesManager, string systemTag) :
            base(filesManager, systemTag)
        {
            // Dictionary.Add throws if a key is already present, so each format id may be
            // registered only once per table.
            ps3FormatsToDelegates.Add(FunctionsFormatId.OpenScreenInModalWindowArgs, FromPS3ToFdtOpenModal);

            ps3FormatsToDelegates.Add(FunctionsFormatId.OpenScreenInEmbbeddedWindowArgs, FromPS3ToFdtOpenEmb);

            ps3FormatsToDelegates.Add(FunctionsFormatId.OpenScreenMessageInModalWindowArgs,
                                     FromPS3ToFdtOpenMessageBox);

            // GetFunctionsRet turns the function-list reply into the FDT functions document built
            // by FromPS3ToFdtFunction.
            ps3FormatsToDelegates.Add(FunctionsFormatId.GetFunctionsRet, FromPS3ToFdtFunction);


            // These entries go into the other table, fdtFormatsToDelegates, and handle the
            // opposite direction.
            fdtFormatsToDelegates.Add(FunctionsFormatId.SetSystemGuiLabelArgs,
                                      FromFdtDtmSystemGUILabel);

            fdtFormatsToDelegates.Add(FunctionsFormatId.OpenScreenInEmbbeddedWindowRet,
                                      FromFdtOpenEmbRet);

            fdtFormatsToDelegates.Add(FunctionsFormatId.OpenScreenInModalWindowRet,
                                      FromFdtOpenWinRet);

            fdtFormatsToDelegates.Add(FunctionsFormatId.OpenScreenMessageInModalWindowRet,
                                      FromFdtToPS3OpenMessageBoxRet);

            fdtFormatsToDelegates.Add(FunctionsFormatId.InvokeFunctionRequestArgs,
                                      FromFdtInvokeFunction);

            fdtFormatsToDelegates.Add(FunctionsFormatId.GetFunctionsArgs,
                                      FromFdtGetFunctionsArg);

            fdtFormatsToDelegates.Add(FunctionsFormatId.EnablePrivateDialogArgs,
                                      FromFdtPrivateDialogEnabledArg);
                                      
        }
        #endregion

        #region private constant
        /// <summary>
        /// Prefixes and schema namespaces for the generated FDT XML. A namespace URI passed to
        /// XmlWriter is resolved to whatever prefix is declared for it in scope.
        /// </summary>
        private const string NS_FDT_PREFIX = "fdt";
        private const string NS_FUNCTION_PREFIX = "func";
        private const string NS_APPLICATION_ID_PREFIX = "appId";
        private const string NS_OPERATION_PHASE_PREFIX = "ops";
        private const string NS_FUNCTION_NAMESPACE = "x-schema:DTMFunctionsSchema.xml";
        private const string APP_ID_PREFIX = "appId";
        private const string NS_APPLICATION_ID_NAMESPACE = "x-schema:FDTApplicationIdSchema.xml";
        private const string NS_OPERATION_PHASE_NAMESPACE = "x-schema:FDTOperationPhaseSchema.xml";
        #endregion
        #region private generic methods
        /// <summary>
        /// Prepends the "fdt" prefix text, so an input of "abc" gives "fdtabc". A null input gives
        /// just "fdt", because string concatenation treats null as empty.
        /// </summary>
        private string ConvertApplicationId(string appId)
        {
            
            return NS_FDT_PREFIX + appId;
        }
        /// <summary>
        /// Writes appId:ApplicationId with the value copied unchanged, unlike WriteApplicationId,
        /// which adds the prefix.
        /// </summary>
        private static void AddAppIdNode(XmlWriter writer, string appIdValue)
        {
            writer.WriteStartElement(NS_APPLICATION_ID_PREFIX, "ApplicationId", NS_APPLICATION_ID_NAMESPACE);
            writer.WriteAttributeString("applicationId", appIdValue);
            writer.WriteEndElement();
        }
        #endregion

        #region FDT -> PS3 converter (for DTM services)
        #region From the old STOP/GO/RESUME format to the new formats :
        /// <summary>
        /// Expects exactly one string, the modal open-screen request. Any other count goes to
        /// _ThrowError, and convertedData stays null on that branch.
        /// </summary>
        private string FromPS3ToFdtOpenModal(IList<string> inputData)
        {
            string convertedData = null;
            if (inputData.Count != 1)
            {
                CoreManager._ThrowError(ErrorLevel.SaveAndUnload, "Wrong inputData for the conversion of OpenScreenInModalWindowArgs.");
            }
            else
            {
                convertedData = GetFdtOpenScreenRequest(inputData[0], false);
            }
            return convertedData;
        }
        /// <summary>
        /// Same check as the modal case, but builds the request with isEmbedded set to true.
        /// </summary>
        private string FromPS3ToFdtOpenEmb(IList<string> inputData)
        {
            string convertedData = null;
            if (inputData.Count != 1)
            {
                CoreManager._ThrowError(ErrorLevel.SaveAndUnload, "Wrong inputData for the conversion of OpenScreenInModalWindowArgs.");
            }
            else
            {
                convertedData = GetFdtOpenScreenRequest(inputData[0], true);
            }
            return convertedData;
        }
        /// <summary>
        /// Expects exactly one string, the message-box request, and hands it to
        /// GetFdtOpenScreenMessageRequest.
        /// </summary>
        private string FromPS3ToFdtOpenMessageBox(IList<string> inputData)
        {
            string convertedData = null;
            if (inputData.Count != 1)
            {
                CoreManager._ThrowError(ErrorLevel.SaveAndUnload, "Wrong inputData for the conversion of OpenScreenMessageArgs.");
            }
            else
            {
                convertedData = GetFdtOpenScreenMessageRequest(inputData[0]);
            }
            return convertedData;
        }
        /// <summary>
        /// The isEmbedded flag chooses only the validating XSD and the element name to search for.
        /// Both kinds produce the same FDTFunctionCall output.
        /// </summary>
        private string GetFdtOpenScreenRequest(string ps3OpenScreenrequest, bool isEmbedded)
        {
            XmlReader inputReader;
            string elemName;
            if (isEmbedded)
            {
                // The reader is created with the embedded-window schema path, built under the
                // files manager's data folder.
                inputReader = CommonTools.CreateXmlReader(this.filesManager,
                                                              ps3OpenScreenrequest, true, true, true,
                                                              new string[] { System.IO.Path.Combine(this.filesManager.DataFolderAbsolutePath, "./data/Schemas/DtmFmk/Interface_DD_TL/DDTechnoInt/Services/External/HMI/OpenScreenInEmbbeddedWindowArgs.xsd") });
                elemName = FunctionsFormatId.OpenScreenInEmbbeddedWindowArgs.ToString();
            }
            else
            {
                inputReader = CommonTools.CreateXmlReader(this.filesManager, ps3OpenScreenrequest, true, true, true,
                                                              new string[] { System.IO.Path.Combine(this.filesManager.DataFolderAbsolutePath, "./data/Schemas/DtmFmk/Interface_DD_TL/DDTechnoInt/Services/External/HMI/OpenScreenInModalWindowArgs.xsd") });
                elemName = FunctionsFormatId.OpenScreenInModalWindowArgs.ToString();
            }


            // Output is built in memory and returned as a string, not written to a file.
            StringBuilder soutputBuilder = new StringBuilder();
            XmlWriter outputWriter = CommonTools.CreateXmlWriter(true, soutputBuilder);

            //Creation of the namespaces :
            Dictionary<string, string> namespaces = new Dictionary<string, string>();
            // Declares func, appId and ops on the root, so later attributes and elements in these
            // namespaces resolve to those prefixes.
            namespaces.Add(NS_FUNCTION_PREFIX, NS_FUNCTION_NAMESPACE);
            namespaces.Add(NS_APPLICATION_ID_PREFIX, NS_APPLICATION_ID_NAMESPACE);
            namespaces.Add(NS_OPERATION_PHASE_PREFIX, NS_OPERATION_PHASE_NAMESPACE);
            CommonTools.StartBuffer(outputWriter, "FDT",
                "x-schema:DTMFunctionCallSchema.xml", namespaces);

            outputWriter.WriteStartElement("FDTFunctionCall");
            // Positions the reader on the first matching element. GetAttribute returns null when
            // an attribute is absent.
            inputReader.ReadToFollowing(elemName);
            string fctId = inputReader.GetAttribute("functionId");
            // functionId is always written. operationPhase and the ApplicationId child are emitted
            // only when present in the input.
            outputWriter.WriteAttributeString("functionId",
                                              NS_FUNCTION_NAMESPACE, fctId);

            string operationPhase = inputReader.GetAttribute("operationPhase");
            if (operationPhase != null)
            {
                outputWriter.WriteAttributeString("operationPhase",
                                                  NS_OPERATION_PHASE_NAMESPACE, operationPhase);
            }
            // MoveToAttribute leaves the reader on the attribute so that Value can be read.
            // MoveToElement then returns it to the element.
            if (inputReader.MoveToAttribute("applicationId"))
            {
                AddAppIdNode(outputWriter, inputReader.Value);
                inputReader.MoveToElement();
            }

            // Closes FDTFunctionCall before CloseBuffer closes the root opened by StartBuffer.
            // This order keeps the nesting balanced.
            outputWriter.WriteEndElement();

            inputReader.Close();

            CommonTools.CloseBuffer(outputWriter);

            outputWriter.Close();

            return soutputBuilder.ToString();
        }
        /// <summary>
        /// Maps the message-box arguments onto FDTUserMessage by prefixing each value. For example,
        /// iconType "Warning" becomes messageType "messageWarning", and a buttonsList value "X"
        /// becomes "buttonsX".
        /// </summary>
        private string GetFdtOpenScreenMessageRequest(string ps3OpenScreenMessage)
        {
            XmlReader inputReader = CommonTools.CreateXmlReader(this.filesManager,
                                                              ps3OpenScreenMessage, true, true, true,
                                                              new string[] { System.IO.Path.Combine(this.filesManager.DataFolderAbsolutePath, "./data/Schemas/DtmFmk/Interface_DD_TL/DDTechnoInt/Services/External/HMI/OpenScreenMessageInModalWindowArgs.xsd") });
            string elemName = FunctionsFormatId.OpenScreenMessageInModalWindowArgs.ToString();

            StringBuilder soutputBuilder = new StringBuilder();
            XmlWriter outputWriter = CommonTools.CreateXmlWriter(true, soutputBuilder);
            // Only the fdt prefix is declared here. It is bound to the base class's FDT datatypes
            // namespace and used by the TextLine attributes.
            KeyValuePair<string, string> ns = new KeyValuePair<string, string>(NS_FDT_PREFIX, _NS_FDT_DATATYPES_SCHEMA);
            CommonTools.StartBuffer(outputWriter, "FDT",
                "x-schema:FDTUserMessageSchema.xml", new KeyValuePair<string, string>[] { ns });

            outputWriter.WriteStartElement("FDTUserMessage");
            inputReader.ReadToFollowing(elemName);
            string msgType = inputReader.GetAttribute("iconType");
            outputWriter.WriteAttributeString("messageType",
                                              "message" + msgType);

            string msgButtons = inputReader.GetAttribute("buttonsList");
            outputWriter.WriteAttributeString("messageButtons",
                                              "buttons" + msgButtons);

            string msgDefault = inputReader.GetAttribute("defaultButton");
            outputWriter.WriteAttributeString("messageDefault",
                                              "button" + msgDefault);

            string msgTitle = inputReader.GetAttribute("title");
            outputWriter.WriteAttributeString("title", msgTitle);

            // Every later TextLine element is copied in order, each as a TextLine with one
            // fdt:string attribute. With no TextLine elements, the message has no lines.
            while (inputReader.ReadToFollowing("TextLine"))
            {
                outputWriter.WriteStartElement("TextLine");
                string value = inputReader.GetAttribute("value");
                // A null namespace makes the writer resolve the "fdt" prefix from the declaration
                // made by StartBuffer.
                outputWriter.WriteAttributeString(NS_FDT_PREFIX, "string", null, value);
                outputWriter.WriteEndElement();
            }
            outputWriter.WriteEndElement();

            inputReader.Close();

            CommonTools.CloseBuffer(outputWriter);

            outputWriter.Close();

            return soutputBuilder.ToString();
        }
        #endregion
        #endregion

        #region PS3 -> FDT converter
        #region Setting the GUI Label
        /// <summary>
        /// Takes one FDT string and produces a flat SetSystemGuiLabelArgs element. The label comes
        /// from the systemGuiLabel attribute in the FDT datatypes namespace on the first
        /// SystemGuiLabel element. The empty schema list means the input is parsed without XSD
        /// validation.
        /// </summary>
        private static string FromFdtDtmSystemGUILabel(IList<string> inputData)
        {
            string convertedData = null;
            if (inputData.Count != 1)
            {
                CoreManager._ThrowError(ErrorLevel.SaveAndUnload, "The inputData must only contain the SystemGUILabel.");
            }
            else
            {
                // XML Buffer
                StringBuilder sout = new StringBuilder();

                // Writer
                XmlWriter outFct = CommonTools.CreateXmlWriter(true, sout);

                outFct.WriteStartElement("SetSystemGuiLabelArgs");

                // Reader for input
                XmlReader inGUILabel = CommonTools.CreateXmlReader(inputData[0], true, true, true, new string[0]);
                inGUILabel.ReadToFollowing("SystemGuiLabel");
                // The namespace-qualified lookup matches the attribute by namespace URI, whatever
                // prefix the input uses.
                String label = inGUILabel.GetAttribute("systemGuiLabel", _NS_FDT_DATATYPES_SCHEMA);
                inGUILabel.Close();
                outFct.WriteAttributeString("label", label);
                outFct.WriteEndElement();

                outFct.Close();
                convertedData = sout.ToString();
            }
            return convertedData;
        }
        #endregion
        #region Converting the avialable function list
        /// <summary>
        /// Converts the function-list reply into an FDT functions document. The input is validated
        /// against GetFunctionsRet.xsd, and defaultFunctionId is copied onto the root when present.
        /// The loop then scans the remaining nodes and hands each one named Functions to
        /// WriteFunctions as a subtree reader.
        /// </summary>
        private string FromPS3ToFdtFunction(IList<string> inputData)
        {
            KeyValuePair<string, string> nsFdt = new KeyValuePair<string, string>(NS_FDT_PREFIX, _NS_FDT_DATATYPES_SCHEMA);
            KeyValuePair<string, string> nsAppId = new KeyValuePair<string, string>(NS_APPLICATION_ID_PREFIX, NS_APPLICATION_ID_NAMESPACE);

            string outputData = null;
            if (inputData.Count != 1)
            {
                CoreManager._ThrowError(ErrorLevel.SaveAndUnload, "The inputData must contain one argument : the functions in the ps3 format.");
            }
            else
            {
                XmlReader ps3Reader = CommonTools.CreateXmlReader(this.filesManager, inputData[0], true, true, true,
                                                                  new string[] { System.IO.Path.Combine(this.filesManager.DataFolderAbsolutePath, "./data/Schemas/DtmFmk/Interface_DD_TL/DDTechnoInt/Services/Internal/App/GetFunctionsRet.xsd") });
                ps3Reader.ReadToFollowing("ProvidedFunctions");

                StringBuilder soutputBuilder = new StringBuilder();
                XmlWriter outputWriter = CommonTools.CreateXmlWriter(true, soutputBuilder);
                // Here the root's schema is the function namespace itself, with fdt and appId
                // declared for the nested attributes and elements.
                CommonTools.StartBuffer(outputWriter, "FDT", NS_FUNCTION_NAMESPACE, new KeyValuePair<string, string>[] { nsFdt, nsAppId });
                CommonTools.CopyAnAttributeIfExists(ps3Reader, outputWriter, "defaultFunctionId", "defaultFunctionId");
                while (ps3Reader.Read())
                {
                    if (ps3Reader.Name == "Functions")
                    {
                        WriteFunctions(ps3Reader.ReadSubtree(), outputWriter);
                    }
                }
                // The root opened by StartBuffer is closed with a plain WriteEndElement rather
                // than CloseBuffer.
                outputWriter.WriteEndElement();
                ps3Reader.Close();

                outputWriter.Close();
                outputData = soutputBuilder.ToString();
            }
            return outputData;
        }
        /// <summary>
        /// Recursive writer for a Functions group. The first Read moves the subtree reader onto the
        /// group element itself. label and help are copied through _CopyAttributes, and name is
        /// written in the FDT datatypes namespace. Child elements are then dispatched by name in
        /// document order. A nested Functions or StandardFunctions starts another level of
        /// recursion, and unknown children are skipped.
        /// </summary>
        private void WriteFunctions(XmlReader inputReader, XmlWriter outputWriter)
        {
            string[,] attsFctsMust = {
                {"label", "label"}, 
                {"help", "help"}
                };
            inputReader.Read();
            outputWriter.WriteStartElement("Functions");

            _CopyAttributes(inputReader, outputWriter, attsFctsMust);

            string fctsName = inputReader.GetAttribute("name");
            outputWriter.WriteAttributeString("name", _NS_FDT_DATATYPES_SCHEMA, fctsName);

            while (inputReader.Read())
            {
                if (inputReader.IsStartElement())
                {
                    switch (inputReader.Name)
                    {
                        case "Status":
                            WriteStatus(inputReader.ReadSubtree(), outputWriter);
                            break;
                        case "Function":
                            WriteFunction(inputReader.ReadSubtree(), outputWriter);
                            break;
                        case "StandardFunction":
                            WriteStdFunction(inputReader.ReadSubtree(), outputWriter);
                            break;
                        case "Functions":
                            WriteFunctions(inputReader.ReadSubtree(), outputWriter);
                            break;
                        case "StandardFunctions":
                            WriteStdFunctions(inputReader.ReadSubtree(), outputWriter);
                            break;
                    }
                }
            }
            outputWriter.WriteEndElement();
        }
        /// <summary>
        /// Copies the four status flags, then writes toggle as a boolean derived from the enabled
        /// value. So enabled feeds both the enabled and the toggle attributes.
        /// </summary>
        private static void WriteStatus(XmlReader reader, XmlWriter writer)
        {
            string[,] attsStatusMust = { {"checked", "checked"}, 
                                         {"enabled", "enabled"}, 
                                         {"hidden", "hidden"}, 
                                         {"separator", "separator"}};
            reader.Read();
            writer.WriteStartElement("Status");
            _CopyAttributes(reader, writer, attsStatusMust);
            string statusStr = reader.GetAttribute("enabled");
            CommonTools.WriteAsBooleanAttribute(writer, statusStr, "toggle");
            writer.WriteEndElement();
        }
        /// <summary>
        /// label, help and functionId go through _CopyAttributes, while hasGUI, printable and
        /// resizable are copied only if present. Icon children become FDT Icon elements carrying
        /// their path, and Status children are converted by WriteStatus.
        /// </summary>
        private static void WriteFunction(XmlReader reader, XmlWriter writer)
        {
            string[,] attFct = { {"label", "label"}, 
                                 {"help", "help"}, 
                                 {"functionId", "functionId"} };
            string[,] attsOpt = { { "hasGUI", "hasGUI" }, 
                                  {"printable", "printable"}, 
                                  {"resizable", "resizable"} };
            reader.Read();
            writer.WriteStartElement("Function");
            _CopyAttributes(reader, writer, attFct);
            string fctName = reader.GetAttribute("name");
            writer.WriteAttributeString("name", _NS_FDT_DATATYPES_SCHEMA, fctName);
            _CopyAttributesIfExist(reader, writer, attsOpt);

            while (reader.Read())
            {
                if (reader.IsStartElement())
                {
                    switch (reader.Name)
                    {
                        case "Icon":
                            string iconPath = reader.GetAttribute("path");
                            WriteFdtIconElt(writer, iconPath);
                            break;
                        case "Status":
                            WriteStatus(reader.ReadSubtree(), writer);
                            break;
                    }
                }
            }
            writer.WriteEndElement();
        }
        /// <summary>
        /// Differs from WriteFunction in four ways. No label is copied, printable and resizable are
        /// renamed with a StandardFunction suffix, name gets an explicit "fdt" prefix, and
        /// ApplicationId children are converted as well.
        /// </summary>
        private void WriteStdFunction(XmlReader reader, XmlWriter writer)
        {
            // remove label :
            string[,] attFct = { {"help", "help"}, 
                                 {"functionId", "functionId"}};
            string[,] attsOpt = { { "hasGUI", "hasGUI" }, 
                                  {"printable", "printableStandardFunction"}, 
                                  {"resizable", "resizableStandardFunction"}};
            reader.Read();
            writer.WriteStartElement("StandardFunction");
            _CopyAttributes(reader, writer, attFct);
            string stdfctName = reader.GetAttribute("name");
            writer.WriteAttributeString("fdt", "name", _NS_FDT_DATATYPES_SCHEMA, stdfctName);
            _CopyAttributesIfExist(reader, writer, attsOpt);

            while (reader.Read())
            {
                if (reader.IsStartElement())
                {
                    switch (reader.Name)
                    {
                        case "Icon":
                            string iconPath = reader.GetAttribute("path");
                            WriteFdtIconElt(writer, iconPath);
                            break;
                        case "Status":
                            WriteStatus(reader.ReadSubtree(), writer);
                            break;
                        case "ApplicationId":
                            WriteApplicationId(reader.ReadSubtree(), writer);
                            break;
                    }
                }
            }
            writer.WriteEndElement();
        }
        /// <summary>
        /// Writes one Icon element whose path attribute is copied verbatim.
        /// </summary>
        private static void WriteFdtIconElt(XmlWriter writer, string iconPath)
        {
            writer.WriteStartElement("Icon");
            writer.WriteAttributeString("path", iconPath);
            writer.WriteEndElement();
        }
        /// <summary>
        /// Reads applicationId from the subtree root and prefixes it through ConvertApplicationId.
        /// For example, "abc" is written as appId:ApplicationId with applicationId="fdtabc".
        /// </summary>
        private void WriteApplicationId(XmlReader reader, XmlWriter writer)
        {
            reader.Read();
            string appId = reader.GetAttribute("applicationId");
            appId = ConvertApplicationId(appId);
            writer.WriteStartElement(NS_APPLICATION_ID_PREFIX, "ApplicationId",
                                     NS_APPLICATION_ID_NAMESPACE);
            writer.WriteAttributeString("applicationId", appId);
            writer.WriteEndElement();
        }
        /// <summary>
        /// Standard group: only help is copied through _CopyAttributes. Children named
        /// ApplicationId, Status, Function or Functions are converted, and any other child,
        /// including StandardFunction, is skipped.
        /// </summary>
        private void WriteStdFunctions(XmlReader inputReader, XmlWriter outputWriter)
        {
            string[,] attsFctsMust = {
                {"help", "help"}
                };
            inputReader.Read();

            outputWriter.WriteStartElement("StandardFunctions");
            _CopyAttributes(inputReader, outputWriter, attsFctsMust);

            string fctsName = inputReader.GetAttribute("name");
            outputWriter.WriteAttributeString("name", _NS_FDT_DATATYPES_SCHEMA, fctsName);

            while (inputReader.Read())
            {
                if (inputReader.IsStartElement())
                {
                    switch (inputReader.Name)
                    {
                        case "ApplicationId":
                            WriteApplicationId(inputReader.ReadSubtree(), outputWriter);
                            break;
                        case "Status":
                            WriteStatus(inputReader.ReadSubtree(), outputWriter);
                            break;
                        case "Function":
                            WriteFunction(inputReader.ReadSubtree(), outputWriter);
                            break;
                        case "Functions":
                            WriteFunctions(inputReader.ReadSubtree(), outputWriter);
                            break;
                    }
                }
            }
            outputWriter.WriteEndElement();
        }
        #endregion
        #region FDT -> PS3 (for the DTM services)
        /// <summary>
        /// Takes one boolean string and wraps it in the embedded-window return element. bool.Parse
        /// accepts "true" or "false" in any case and throws FormatException on anything else. The
        /// value is written back via ToString, so "true" becomes success="True".
        /// </summary>
        private static string FromFdtOpenEmbRet(IList<string> inputData)
        {
            string convertedData = null;
            if (inputData.Count != 1)
            {
                CoreManager._ThrowError(ErrorLevel.SaveAndUnload, "");
            }
            else
            {
                bool ret = bool.Parse(inputData[0]);

                // Ps3 buffer
                StringBuilder outPs3Str = new StringBuilder();
                XmlWriter outPs3 = CommonTools.CreateXmlWriter(true, outPs3Str);
                outPs3.WriteStartElement(FunctionsFormatId.OpenScreenInEmbbeddedWindowRet.ToString());
                outPs3.WriteAttributeString("success", ret.ToString());
                outPs3.WriteEndElement();
                outPs3.Close();
                convertedData = outPs3Str.ToString();
            }
            return convertedData;
        }
        /// <summary>
        /// Same as the embedded return converter, but emits the modal-window return element name.
        /// </summary>
        private static string FromFdtOpenWinRet(IList<string> inputData)
        {
            string convertedData = null;
            if (inputData.Count != 1)
            {
                CoreManager._ThrowError(ErrorLevel.SaveAndUnload, "");
            }
            else
            {
                bool ret = bool.Parse(inputData[0]);

                // Ps3 buffer
                StringBuilder outPs3Str = new StringBuilder();
                XmlWriter outPs3 = CommonTools.CreateXmlWriter(true, outPs3Str);
                outPs3.WriteStartElement(FunctionsFormatId.OpenScreenInModalWindowRet.ToString());
                outPs3.WriteAttributeString("success", ret.ToString());
                outPs3.WriteEndElement();
                outPs3.Close();
                convertedData = outPs3Str.ToString();
            }
            return convertedData;
        }
        /// <summary>
        /// No count check here, so inputData must hold at least one item or the indexer throws.
        /// resultMessage and resultStatus from the first FDTUserMessage become result and status,
        /// passed through verbatim.
        /// </summary>
        private static string FromFdtToPS3OpenMessageBoxRet(IList<string> inputData)
        {
            StringBuilder outPs3Str = new StringBuilder();
            XmlWriter outPs3 = CommonTools.CreateXmlWriter(true, outPs3Str);
            outPs3.WriteStartElement(FunctionsFormatId.OpenScreenMessageInModalWindowRet.ToString());
            XmlReader inFdt = CommonTools.CreateXmlReader(inputData[0], true, true, true, new string[0]);

            // ResultMessage
            inFdt.ReadToFollowing("FDTUserMessage");
            string resultMsg = inFdt.GetAttribute("resultMessage");
            outPs3.WriteAttributeString("result", resultMsg);
            // ResultStatus
            string resultStatus = inFdt.GetAttribute("resultStatus");
            outPs3.WriteAttributeString("status", resultStatus);
            inFdt.Close();
            outPs3.WriteEndElement();
            outPs3.Close();
            return outPs3Str.ToString();
        }
        #endregion
        #region FDT -> PS3 (while in main control agent)
        /// <summary>
        /// GetAttribute with "func:functionId" matches the literal qualified name. The input must
        /// therefore use the func and ops prefixes for these attributes to be found, otherwise
        /// functionId is written empty.
        /// </summary>
        private static string FromFdtInvokeFunction(IList<string> inputData)
        {
            StringBuilder outPs3Str = new StringBuilder();
            XmlWriter outPs3 = CommonTools.CreateXmlWriter(true, outPs3Str);
            outPs3.WriteStartElement("InvokeFunctionArgs");
            XmlReader inFdt = CommonTools.CreateXmlReader(inputData[0], true, true, true, new string[0]);
            inFdt.ReadToFollowing("FDTFunctionCall");
            string funcId = inFdt.GetAttribute("func:functionId");
            outPs3.WriteAttributeString("functionId", funcId);
            CommonTools.CopyAnAttributeIfExists(inFdt, outPs3, "ops:operationPhase", "operationPhase");
            inFdt.Close();
            outPs3.WriteEndElement();
            outPs3.Close();
            return outPs3Str.ToString();
        }
        /// <summary>
        /// Reads the unqualified operationPhase attribute from the first FDT element and writes it
        /// onto a GetFunctionsArgs element.
        /// </summary>
        private static string FromFdtGetFunctionsArg(IList<string> inputData)
        {
            string funcReq = null;
            if (inputData.Count != 1)
            {
                CoreManager._ThrowError(ErrorLevel.SaveAndUnload, "inputData is not in the correct format.");
            }
            else
            {
                StringBuilder outDTMStr = new StringBuilder();
                XmlWriter outDTM = CommonTools.CreateXmlWriter(true, outDTMStr);
                outDTM.WriteStartElement(FunctionsFormatId.GetFunctionsArgs.ToString());
                XmlReader inGetFuncArgs = CommonTools.CreateXmlReader(inputData[0], true, true, true, new string[0]);
                inGetFuncArgs.ReadToFollowing("FDT");
                string opPhase = inGetFuncArgs.GetAttribute("operationPhase");
                inGetFuncArgs.Close();
                outDTM.WriteAttributeString("operationPhase", opPhase);
                outDTM.WriteEndElement();
                outDTM.Close();
                funcReq = outDTMStr.ToString();
            }
            return funcReq;
        }
        #endregion

        #region EnablePrivateDialog
        /// <summary>
        /// The single input string is written verbatim as the enabled attribute, with no parsing or
        /// validation.
        /// </summary>
        private static string FromFdtPrivateDialogEnabledArg(IList<string> inputData)
        {
            string funcReq = null;
            if (inputData.Count != 1)
            {
                CoreManager._ThrowError(ErrorLevel.SaveAndUnload, "inputData is not in the correct format.");
            }
            else
            {
                StringBuilder outDTMStr = new StringBuilder();
                XmlWriter outDTM = CommonTools.CreateXmlWriter(true, outDTMStr);
                outDTM.WriteStartElement(FunctionsFormatId.EnablePrivateDialogArgs.ToString());
                outDTM.WriteAttributeString("enabled", inputData[0]);
                outDTM.WriteEndElement();
                outDTM.Close();
                funcReq = outDTMStr.ToString();
            }
            return funcReq;
        }
        #endregion
        #endregion
    }
}
