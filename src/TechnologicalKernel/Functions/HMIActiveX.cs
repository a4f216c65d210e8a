/*
 * Hosts an HMI screen in a user control that ActiveX hosts can embed. The public Init takes the
 * screen provider and UI messaging from the DTM, then the private Init decodes the FDT function
 * call, loads the HMI manager assembly by reflection, asks it for a screen control, docks it and
 * calls Display. Release runs in stages: PrepareToRelease (with an optional veto from the
 * provider), then ReleaseScreen on the screen's thread, then OnReadyToRelease, which frees the
 * manager, the help filter and the messaging convertor; Dispose runs PrepareToRelease if it has
 * not run yet. CET property and subscription calls are forwarded to the DTM, and presenter events
 * for known keys are pushed to the screen.
 */
using System;
using System.Collections.Generic;
using ZallanexElectric.Cet.FrameDtm;
using System.Windows.Forms;
using System.Xml;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using TechnologicalKernel.Shared;
using TechnologicalKernel.DtmCore;
using Jigfdt.Fdt100;
using KernelInterfaces.Architecture;
using KernelInterfaces.Techno;
using System.Reflection;
using KernelInterfaces;
using IDTMUIMessaging;



namespace TechnologicalKernel.Functions
{
    [ComVisible(true), Guid("6d3e8f52-4b1a-4c7e-9f0d-2a5c7b9e4d13")]
    public partial class HMIActiveX : UserControl, IDtmActiveXControl, IScreenContainer, ICetDtmActiveX, ICetPropertyServer, ICetEventable
    {
        #region Properties.

            /// <summary>
            /// "ShowArea" is read once as a presenter property, and "ButtonPressed" is subscribed
            /// as a presenter event.
            /// </summary>
            const string SHOW_AREA_PROPERTY         = "ShowArea";
            const string WIZARD_BUTTON_PRESSED_EVENT = "ButtonPressed";
            /// <summary>
            /// Maps each presenter key to how it is handled. "PROPERTY" keys are read through
            /// GetProperty; any other value is subscribed. Event() forwards changes only for keys
            /// found in this map.
            /// </summary>
            Dictionary<string, string>      activeXPresenterProperties = new Dictionary<string, string>() { { WIZARD_BUTTON_PRESSED_EVENT, "EVENT" }, { SHOW_AREA_PROPERTY, "PROPERTY" } };
            /// <summary>
            /// True only while this instance owns the help filter it installed. OnReadyToRelease
            /// uses it to decide whether to remove the filter and clear the wrapper's flag.
            /// </summary>
            bool                            isBaseDtmView   = false;
            HMIFunctionCall                 hmiFunctionCall;
            /// <summary>
            /// PrepareToRelease sets this on entry and leaves it true only if the release
            /// succeeded. Dispose skips PrepareToRelease when it is true.
            /// </summary>
            bool                            _prepareToReleaseCalled = false;    // Return the status of the PrepareToRelease method
            //if the disposeCalled is true, it means the application is killed by the user. No confirm message is shown.
            private bool disposeCalled = false;

        #endregion Properties.

        #region Members.

            /// <summary>
            /// The control returned by the HMI manager, also used through IScreen. It is null
            /// before Init, after ReleaseScreen and after OnReadyToRelease.
            /// </summary>
            Control             embeddedScreen;
            /// <summary>
            /// Makes concurrent PrepareToRelease calls run one at a time.
            /// </summary>
            object              prepareReleaseSyncObject    = new object();
            IDtm                dtmDevice;
            /// <summary>
            /// Set by SubscribeActiveXPresenterCETProperties through the CET frame.
            /// PrepareToRelease unsubscribes it and sets it to null.
            /// </summary>
            ICetFrameActiveXPresenter activeXPresenter;
            IScreenProvider     screenProvider;
            /// <summary>
            /// Holds the value of InvokeId, set by the private Init.
            /// </summary>
            string              internalInvokeId;
            IDtmUiMessaging     dtmUIMessaging;             // Pointer to the class composed with all the services available   
            IPanelLoader        iHmiManager;
            IAKUIMessaging      akuiMessaging;
            
            /// <summary>
            /// Static defaults copied into Size and MinimumSize by every later constructor call, so
            /// changing them affects only controls created afterwards.
            /// </summary>
            public static int   width   = 500;
            public static int   height  = 500;

            public HMIActiveX()
            {
                // InitializeComponent sets a 150x150 minimum and a 50x50 size; the next lines
                // override both with width and height (500x500 by default).
                InitializeComponent();
                Dock    = DockStyle.Fill;
                Size    = new Size(width, height);
                MinimumSize = new Size(width, height);
            }

            /// <summary>
            /// Takes the simple name before the first comma of the requested name (for example
            /// "HMIManager" from "HMIManager, Version=..."), appends ".dll" in a fixed folder and
            /// loads that file if it exists. Otherwise it returns null, so the runtime goes on with
            /// its normal resolution failure.
            /// </summary>
            Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
            {
                Assembly result = null;
                if (!string.IsNullOrEmpty(args.Name) && args.Name.Split(',').Length > 0)
                {
                    string dllPath = @"d:\Temp\Nano3Dtm\" + args.Name.Split(',')[0] + ".dll";
                    if (File.Exists(dllPath))
                    {
                        result = Assembly.LoadFrom(dllPath);
                    }
                }

                return result;
            }

            /// Methods.
            private void InitializeComponent()
            {
                this.SuspendLayout();

                // HMIActiveX
                this.MinimumSize = new System.Drawing.Size(150, 150);
                this.Name = "HMIActiveX";
                this.Size = new System.Drawing.Size(50, 50);
                this.ResumeLayout(false);
            }

        #endregion Members.

        #region IDtmActiveXControl Members

            /// <summary>
            /// Null until Init has run.
            /// </summary>
            public string InvokeId { get { return internalInvokeId; } }

            /// <summary>
            /// 
            /// Initializes an application.
            /// Application are Mono instances management HMI, wizards or registration that permits Users to interact with device's data.
            /// 
            /// </summary>
            /// <param name="invokeId">Specifies the ID to use to identify the application.</param>
            /// <param name="functionCall">Specified the function that will be computed by the application.</param>
            /// <param name="dtm">Specified the device that provides the screens.</param>
            /// <returns>True if the application started.</returns>
            public bool Init(string invokeId, string functionCall, IDtm dtm)
            {
                // Returns false when dtm is null. The dtm must implement IHMIEntryPoint and
                // IDtmUiMessaging. A failed cast or any exception from the private Init is caught
                // and gives false, and ResumeLayout is called so layout does not stay suspended.
                bool result     = false;
                if (dtm != null)
                {
                    IScreenProvider provider = null;

                    try
                    {
                        dtmDevice       = dtm;
                        provider        = ((IHMIEntryPoint)dtm).GetScreenProvider();
                        dtmUIMessaging  = (IDtmUiMessaging)dtm;
                        // Clearing the minimum sizes lets the hosting container shrink the control
                        // below the constructor's defaults.
                        MinimumSize     = new Size(0, 0);
                        AutoScrollMinSize = new Size(0, 0);
                        result          = Init(invokeId, functionCall, provider);
                    }
                    catch (Exception)
                    {
                        ResumeLayout(false);
                    }
                }
                return result;
            }

            private bool Init(string invokeId, string functionCall, IScreenProvider provider)
            {
                bool result                 = false;

                SuspendLayout();
                internalInvokeId            = invokeId;
                // Decoded first because hmiFunctionCall is later used for the presenter
                // subscription, Display and the release veto check.
                hmiFunctionCall             = DecodeFunctionCall(functionCall);

                screenProvider              = provider;

                Control IHMIScreen          = null;

                // Needs dtmUIMessaging, which the public Init assigns before calling this
                // overload.
                akuiMessaging       = new COMConvertor(dtmUIMessaging);
                string AssemblyToLoad       = ResolveNameToLoad();
                string fullName             = "";

                // Assembly.Load throws rather than returning null when the assembly cannot be
                // found; the exception reaches the catch in the public Init.
                Assembly AssemblyHMIManager = Assembly.Load(AssemblyToLoad);
                if (AssemblyHMIManager != null)
                {
                    fullName = AssemblyHMIManager.GetType("HMIManager.Manager.HMIManager").FullName;
                    // Creates the manager with the messaging convertor as its only constructor
                    // argument.
                    iHmiManager = (IPanelLoader)AssemblyHMIManager.CreateInstance(fullName, false, BindingFlags.Default, null, new IAKUIMessaging[] { akuiMessaging }, null, null);
                    // The help filter is installed once per DtmWrapper. The wrapper's flag stops a
                    // second control on the same DTM from installing it again, and isBaseDtmView
                    // marks this instance as the one that must remove it.
                    if (!((DtmWrapper)dtmDevice).HelpFilterSet && !isBaseDtmView)
                    {
                        iHmiManager.SetHelpFilter();
                        isBaseDtmView = true;
                        ((DtmWrapper)dtmDevice).HelpFilterSet = true;
                    }
                    // The screen is requested with the raw FDT function call, not the decoded one.
                    IHMIScreen = (Control)iHmiManager.RetreiveUseOfScreen(functionCall);
                }

                // If no screen is returned, result stays false but layout is still resumed below.
                if (IHMIScreen != null)
                {
                    // The control takes the screen's size before the screen is docked to fill it.
                    Size            = IHMIScreen.Size;
                    embeddedScreen = IHMIScreen;
                    // Runs after embeddedScreen is set, so the PROPERTY_READ values reach the
                    // screen. It also runs before Display.
                    SubscribeActiveXPresenterCETProperties(hmiFunctionCall.functionId);
                    Control parent  = embeddedScreen;
                    parent.Dock     = DockStyle.Fill;
                    Controls.Add(parent);

                    // parent and embeddedScreen are the same control. Display gets this control as
                    // its container and the decoded operation phase.
                    parent.SuspendLayout();
                    ((IScreen)embeddedScreen).Display(this, hmiFunctionCall.operationPhase);
                    embeddedScreen.ResumeLayout();
                    parent.PerformLayout();
                    
                    result          = true;
                }
                ResumeLayout(false);
                PerformLayout();

                return result;
            }
            /// <summary>
            /// Builds a load name for the HMI manager from its resolved full name. If that name has
            /// four ", " parts, the version part is replaced by the executing assembly's version:
            /// for example "HMIManager, Version=A, Culture=neutral, PublicKeyToken=T", with this
            /// assembly at version B, becomes "HMIManager, Version=B, Culture=neutral,
            /// PublicKeyToken=T". Any other shape is returned unchanged.
            /// </summary>
            private string ResolveNameToLoad()
            {
                Type type                           = Type.GetType("HMIManager.Manager.HMIManager, HMIManager");
                string nameToLoad                   = type.Assembly.FullName;       // This load the latest build.
                string[] nameToLoadparts            = nameToLoad.Split(new string[] { ", " }, StringSplitOptions.None);
                if (nameToLoadparts.Length == 4)    // Four part name
                {
                    nameToLoad                      = "";
                    nameToLoad                      += nameToLoadparts[0] + ", ";
                    string versionFromLibrary       = (System.Reflection.Assembly.GetExecutingAssembly().FullName).Split(new string[] { ", " }, StringSplitOptions.None)[1];
                    nameToLoad                      += versionFromLibrary + ", ";
                    nameToLoad                      += nameToLoadparts[2] + ", ";
                    nameToLoad                      += nameToLoadparts[3];
                }
                return nameToLoad;
            }

            /// Decodes the specified functionCall as a <see cref="HMIFunctionCall"/>.
            public HMIFunctionCall DecodeFunctionCall(string fdtFunctionCall)
            {
                // Parses without a schema and stops at the first FDTFunctionCall element, reading
                // both attributes by namespace. If that element is missing, the result holds two
                // nulls.
                XmlReader reader                    = TechnologicalKernel.Shared.CommonTools.CreateXmlReader(fdtFunctionCall, true, true, true);
                string functionId                   = null;
                string operationPhase               = null;

                while (reader.Read())
                {
                     if (reader.Name == "FDTFunctionCall")
                     {
                        functionId                  = reader.GetAttribute("functionId", FunctionsManager.NS_FUNCTION_NAMESPACE);
                        operationPhase              = reader.GetAttribute("operationPhase", FunctionsManager.NS_OPERATION_PHASE_NAMESPACE);
                        break;
                     }
                }
                                
                return new HMIFunctionCall(functionId, operationPhase);
            }

            /// <summary>
            /// The release pass. An optional provider veto comes first, then the screen is released
            /// on its own thread, then the presenter event is unsubscribed. The result is stored in
            /// _prepareToReleaseCalled so that a failed release can be retried by Dispose.
            /// </summary>
            public bool PrepareToRelease()
            {
                bool result                             = false;

                lock (prepareReleaseSyncObject)
                {
                    _prepareToReleaseCalled             = true;
                    try
                    {
                        // Only function id "0" asks the provider, and not during Dispose, so no
                        // confirmation is requested when the user kills the application. A false
                        // answer returns immediately and keeps the screen;
                        // FunctionsManager.BeforeCloseHMI answers true when the server replies
                        // notSupported.
                        if (screenProvider != null && hmiFunctionCall != null && hmiFunctionCall.functionId == "0" && !disposeCalled)
                        {
                            result                      = screenProvider.BeforeCloseHMI();
                            if (result == false)
                            {
                                _prepareToReleaseCalled = result;
                                return result;      // Release screen return False. Function mustn't be stopped.
                            }
                        }

                        // The screen must be removed on the thread that created it; Invoke runs
                        // ReleaseScreen there and waits for its result.
                        if (embeddedScreen != null && embeddedScreen.InvokeRequired)
                        {
                            ReleasingDelegate del   = ReleaseScreen;
                            result                  = (bool)embeddedScreen.Invoke(del);
                        }
                        else
                        {
                            result                  = ReleaseScreen();
                        }

                        // Only the ButtonPressed event is unsubscribed. Failures are ignored, and
                        // the presenter is dropped either way.
                        if (activeXPresenter != null)
                        {
                            ICetDtmCore dtm         = (ICetDtmCore)dtmDevice;
                            if (dtm != null)
                            {
                                try
                                {
                                    activeXPresenter.Unsubscribe(dtm.GetDtmID(), WIZARD_BUTTON_PRESSED_EVENT);
                                }
                                catch
                                {
                                }
                            }
                        }
                        activeXPresenter            = null;

                    }
                    catch (Exception)
                    {
                        // Any failure in the steps above reports the release as not done.
                        result                      = false;
                    }

                    _prepareToReleaseCalled         = result;
                    return result;
                }
            }

            private delegate bool ReleasingDelegate();

            /// <summary>
            /// Releases the embedded screen.
            /// </summary>
            /// <returns>true if the screen is released.</returns>
            private bool ReleaseScreen()
            {
                // Also returns true when there is no screen to release, so repeated calls succeed.
                if (embeddedScreen != null)
                {
                    Controls.Remove(embeddedScreen);
                    embeddedScreen.Dispose();
                    embeddedScreen = null;
                }
                return embeddedScreen == null;
            }

            /// <summary>
            /// Needs Init to have created the HMI manager. The help filter is removed before
            /// dtmDevice is cleared because the wrapper flag is reset through that reference. With
            /// FunctionsManager as the provider, OnHmiRelease raises OnApplicationClosed for this
            /// invoke id.
            /// </summary>
            public void OnReadyToRelease()
            {
                iHmiManager.Release();
                this.Controls.Clear();
                
                if (screenProvider != null)
                {
                    screenProvider.OnHmiRelease(internalInvokeId);
                    embeddedScreen                      = null;
                }
                if (isBaseDtmView)
                {
                    iHmiManager.RemoveHelpFilter();
                    isBaseDtmView = false;
                    ((DtmWrapper)dtmDevice).HelpFilterSet = false;
                }
                dtmDevice                       = null;
                if (akuiMessaging != null)
                {
                    ((COMConvertor)akuiMessaging).Dispose();
                    akuiMessaging               = null;
                }
                
            }

            /// <summary>
            /// Request to release the screen. Called by the Release Dtm.
            /// </summary>
            /// <returns>true if the screen is destroyed, retry the release if false.</returns>
            public bool RequestToReleaseScreen()
            {
                // With a provider, closing goes through it; FunctionsManager.CloseHMI starts a
                // thread and returns false, so the caller retries. Without a provider, the screen
                // is released directly.
                if (screenProvider != null)
                {
                    return screenProvider.CloseHMI(InvokeId);
                }
                else
                {
                    return ReleaseScreen();
                }
            }

            protected override void Dispose(bool disposing)
            {
                // Set first so that the PrepareToRelease call below skips the provider's close
                // confirmation.
                disposeCalled = true;
                if (disposing && !_prepareToReleaseCalled)
                {
                    PrepareToRelease();
                }
                screenProvider = null;

                base.Dispose(disposing);
            }


            /// <summary>
            /// The function called when the ActiveX component is registered (by the regasm.exe utility). Writes
            /// the appropriate registry settings for the component to be hostable (cf. "How to Host an ActiveX 
            /// Control" in MSDN).
            /// </summary>
            [ComRegisterFunction]
            public static void ComRegister(Type t)
            {
                // The key name is CLSID followed by the class GUID in braces.
                string path = @"CLSID\" + t.GUID.ToString("B");

                using (RegistryKey rk = Registry.ClassesRoot.OpenSubKey(path, true))
                {
                    // The "Control" subkey lists the class as an ActiveX control for hosts;
                    // MiscStatus is given a fixed flag value.
                    rk.CreateSubKey("Control").Close();

                    using (RegistryKey subRk = rk.CreateSubKey("MiscStatus"))
                    {
                        subRk.SetValue("", "131457");
                    }

                    using (RegistryKey subRk = rk.CreateSubKey("TypeLib"))
                    {
                        // Links the control to the type library exported for its assembly.
                        Guid libGuid = Marshal.GetTypeLibGuidForAssembly(t.Assembly);
                        subRk.SetValue("", libGuid.ToString("B"));
                    }

                    using (RegistryKey subRk = rk.CreateSubKey("Version"))
                    {
                        Version v = t.Assembly.GetName().Version;
                        string versionText = String.Format("{0}.{1}", v.Major, v.Minor);

                        // A 0.0 version is registered as "1.0".
                        if (versionText == "0.0")
                        {
                            versionText = "1.0";
                        }

                        subRk.SetValue("", versionText);
                    }
                }
            }

            /// <summary>
            /// The function called when the ActiveX component is unregistered (by the regasm.exe utility). Removes
            /// the settings written (cf. <see cref="ComRegisterFunctionAttribute"/>).
            /// </summary>
            [ComUnregisterFunction]
            public static void ComUnregister(Type t)
            {
                string path = @"CLSID\" + t.GUID.ToString("B");
                // Removes the whole CLSID tree, including the entries written during registration.
                Registry.ClassesRoot.DeleteSubKeyTree(path);
            }

            /// <summary>
            /// Gets the presenter from the CET frame by DTM id and function id, then handles each
            /// key in activeXPresenterProperties. errID starts nonzero so that a failed or skipped
            /// lookup is treated as an error, and the keys are handled only after
            /// GetProperty("PropertyList") succeeds.
            /// </summary>
            private void SubscribeActiveXPresenterCETProperties(String functionId)
            {
                ICetDtmCore dtm = (ICetDtmCore)dtmDevice;
                bool retreive = false;
	            int errID = 7;

                if (dtm != null)
                {
                    ICetFrame frame = dtm.GetCetFrame();
                    if (frame != null)
                    {
                        String activeXURI = null;
                        try
                        {
                            errID = frame.GetActiveXPresenter(dtm.GetDtmID(), functionId, this, out activeXURI, out activeXPresenter);
                            retreive = true;
                        }
                        catch (Exception)
                        {
                            retreive = false;
                        }

                        
                        if ( (retreive) && (errID == 0) && (activeXPresenter != null))
                        {
                            String propList = null;

                            //get the property list
                            errID = activeXPresenter.GetProperty("PropertyList", out propList);

                            if (errID == 0) //if Ok  subscribe
                            {
                                String retValue = null;
                                foreach (var property in activeXPresenterProperties)
                                {
                                    // PROPERTY keys are read once and pushed to the screen. Other
                                    // keys are subscribed with this control as the target and
                                    // reported as "true" when the subscription succeeds. An
                                    // exception on one key does not stop the others.
                                    if (property.Value == "PROPERTY")
                                    {
                                        errID = activeXPresenter.GetProperty(property.Key, out retValue);
                                        if (errID == 0)
                                        {
                                            if (embeddedScreen != null)
                                                ((IScreen)embeddedScreen).SetPresenterProperty("PROPERTY_READ", property.Key, retValue);
                                        }
                                    }
                                    else
                                    {
                                        try 
                                        {
                                            errID = activeXPresenter.Subscribe(dtm.GetDtmID(), property.Key, this);
                                            retValue = "true";
                                            if (errID == 0)
                                            {
                                                if (embeddedScreen != null)
                                                    ((IScreen)embeddedScreen).SetPresenterProperty("PROPERTY_READ", property.Key, retValue);
                                            }
                                        }
                                        catch { }
                                    }
                                }
                            }
                        }

                        // Clears only local references.
                        frame = null;
                    }
                    dtm = null;
                }
            }

            // Implement the interface CET Property Server

            public int GetProperty(string propID, out string value)
            {
                // Forwarded to the DTM when it implements ICetDtmCore; otherwise value stays null
                // and the fixed code 4 is returned.
                value = null;
                ICetDtmCore dtm = dtmDevice as ICetDtmCore;
                if (dtm != null)
                {
                    return dtm.GetProperty(propID, out value);
                } 
                else
                {
                    return 4;
                }
            }
            // Implement the interface CET Eventable
            public int Subscribe(string targetID, string propID, ICetEventable target)
            {
                // Same forwarding rule as GetProperty, with the same fallback code 4 when the DTM
                // lacks ICetDtmCore.
                ICetDtmCore dtm = dtmDevice as ICetDtmCore;
                if (dtm != null)
                {
                    return dtm.Subscribe(targetID, propID, target);
                } 
                else
                {
                    return 4;
                }
            }

            public int Unsubscribe(string targetID, string propID)
            {
                // Same forwarding rule and fallback code as Subscribe.
                ICetDtmCore dtm = dtmDevice as ICetDtmCore;
                if (dtm != null)
                {
                    return dtm.Unsubscribe(targetID, propID);
                } 
                else
                {
                    return 4;
                }
            }
           
            /// <summary>
            /// sourceID is ignored. Only the mapped keys reach the screen, as PROPERTY_CHANGED, and
            /// 0 is always returned, even when nothing is forwarded.
            /// </summary>
            public int Event(string sourceID, string eventID, string value)
            {
                if (activeXPresenterProperties.ContainsKey(eventID))
                {
                     if (embeddedScreen != null)
                        ((IScreen)embeddedScreen).SetPresenterProperty("PROPERTY_CHANGED", eventID, value);
                }
                return 0;
            }

        #endregion IDtmActiveXControl Members

        protected override Point ScrollToControl(Control activeControl)
        {
            // Returning the current location prevents the panel from
            // scrolling to the active control when the panel loses and regains focus
            return this.DisplayRectangle.Location;
        }
    }
}
