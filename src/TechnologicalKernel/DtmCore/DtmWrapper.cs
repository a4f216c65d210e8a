/*
 * Implements a COM-visible device-type-manager object that a frame container drives through many
 * FDT interfaces. Most calls are checked against a state table for the current state, handed to
 * one of four manager objects or to an architecture layer loaded by reflection, and then advance
 * the state. The container calls InitNew or Load first, then Environment or Environment2.
 * Environment reads the config file, builds the managers, creates and initialises the layer, and
 * passes the layer's service, information and UI-messaging providers to the managers. A second
 * table tracks the data-set state that GetParameters reports. Parameter-change notifications go
 * out on worker threads and are held back while uploading, translating, loading or building a
 * parameter buffer.
 */
using Jigfdt.COMInterop;
using Jigfdt.Fdt100;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Schema;
using TechnologicalKernel.Communication;
using TechnologicalKernel.Functions;
using TechnologicalKernel.Information;
using TechnologicalKernel.Shared;
using Tools.Collection;
using UIMessagesLibrary;
using UIMessagesLibrary.UISpecificMessages;
using KernelInterfaces.Architecture;
using ZallanexElectric.Cet.FrameDtm;
using KernelInterfaces.Techno;
using ZallanexPrivateControlInterface.Interop;

namespace TechnologicalKernel.DtmCore
{
    /// <summary>
    /// This class is the main class used by all FDT container.
    /// </summary>
    [ComVisible(true), Guid("29594E14-E4B7-4988-8FA3-11EB42C5101A"), ClassInterface(ClassInterfaceType.AutoDual)]
    abstract public class DtmWrapper : IDtm, IDtm2, IDtmActiveXInformation, IDtmInformation, IDtmInformation2, IHMIEntryPoint, ITechnoLayer, UCOMIPersistPropertyBag, UCOMIPersist, ICetDtmCore, ICetPropertyServer, ICetEventable, IDtmChannel, IFdtEvents, IDtmOnlineParameter, IDtmParameter, IDtmDiagnosis, IDtmOnlineDiagnosis, IDtmImportExport, IDtmDocumentation, IDtmApplication, IDtmSingleDeviceDataAccess, IDtmSingleInstanceDataAccess, IComparableDtm, IFdtCommunicationEvents, IDTMUIMessaging.IDtmUiMessaging, INoComUIMessaging, ICetControlDtmCore, ICetControlDtmCore2, ICetControlDtmInformation
    {
        /// <summary>
        /// True once Load has read a non-empty saved string. SetEnvironment then calls InitFromData
        /// with dataToLoad instead of Initialize, SetLanguage hands that data to the layer again,
        /// and ImportStd refuses to import. InitNew() resets it to false.
        /// </summary>
        private bool isLoaded;
        /// <summary>
        /// Relative to the bin folder. LoadConfigFile throws FileNotFoundException when the file is
        /// absent, and that stops Environment before any manager is built.
        /// </summary>
        private const string _CONFIG_FILE_PATH = "./TechnoLayer.config.xml";        
        /// <summary>
        /// Format name used when the domain gives no format. Import and Export compare against it
        /// to choose between the architecture-layer path and the coreManager path.
        /// </summary>
        private const string DEFAULT_IMPORT_EXPORT_FORMAT = "DefaultFormat";
        /// <summary>
        /// User level that blocks SetParameters, ImportStd and ExportStd. A null userLevel, when
        /// Config was never called or carried no attribute, blocks them as well.
        /// </summary>
        private const string USER_LEVEL_OBSERVER = "observer";
       
        /// <summary>
        /// Transition table indexed by [current DtmState, DtmFunctions]. Each cell holds the state
        /// the call leads to, and DtmState.Null marks a call that is refused in that state.
        /// </summary>
        private DtmState[,] allowedDtmFunctions = null;
        /// <summary>
        /// Same layout for the data-set state, [DataSetState, DtmFunctions]. DataSetState.Null
        /// means the function leaves the data-set state unchanged.
        /// </summary>
        private DataSetState[,] dataSetStateAutomaton = null;
        /// <summary>
        /// Maps a (state, event id) pair to the state after the event. A pair that is not listed
        /// makes OnEvent reject the event with a SaveAndUnload error.
        /// </summary>
        private DoubleDictionnary<DtmState, string, DtmState> allowedEvents;
        /// <summary>
        /// Maps a (state, service id) pair to the state after the service. A pair that is not
        /// listed makes ExecuteExternalService refuse the call.
        /// </summary>
        private DoubleDictionnary<DtmState, string, DtmState> allowedExtServices;
        /// <summary>
        /// The constructor overwrites this with Up, so Null is never the live starting state.
        /// </summary>
        private DtmState currentState = DtmState.Null;
        private DataSetState currentDataSetState = DataSetState.Null;
        private StorageState currentStorageState = StorageState.Transient;
        /// <summary>
        /// Text that GetParameters writes into the dataSetState attribute. A state without an entry
        /// here makes the lookup throw, and GetParameters then falls back to its last cached
        /// buffer.
        /// </summary>
        private Dictionary<DataSetState, string> dataSetStateToString = new Dictionary<DataSetState, string>()
        { {DataSetState.Default, "default"}, 
          {DataSetState.ValidModified, "validModified"}, 
          {DataSetState.InvalidModified, "invalidModified"}, 
          {DataSetState.AllDataLoaded, "allDataLoaded"}
        };
        /// <summary>
        /// Text for the storageState attribute in GetParameters. The value is Transient after
        /// construction and after SetParameters, and Persistent after Load and Save.
        /// </summary>
        private Dictionary<StorageState, string> storageStateToString = new Dictionary<StorageState, string>()
        {
          {StorageState.Transient, "transient"}, 
          {StorageState.Persistent, "persistent"}
        };
        /// <summary>
        /// Filled by InstanciateManagers in the order information, core, function, communication.
        /// SetEnvironment walks this list to hand out the shared providers, and PrepareToRelease
        /// walks it to clear them.
        /// </summary>
        private IList<FdtDtmInterfaceManager> managers;
        private CoreManager coreManager;
        private FunctionsManager functionManager;
        private CommunicationManager communicationManager;
        private InformationManager informationManager;
        private IAKUIMessaging uiMessenger;
        /// <summary>
        /// Saved configuration string read by Load. It is passed to the architecture layer in
        /// SetEnvironment and again after SetLanguage.
        /// </summary>
        private string dataToLoad;
        /// <summary>
        /// Property-bag key under which Save writes the configuration and Load reads it back.
        /// </summary>
        private const string _SAVED_DATA_NAME = "DtmConfiguration";
        private IArchiLayer archiLayer = null;
        private IInformationsProvider informationsProvider = null;
        private IInternalServicesProvider servicesProvider = null;
        /// <summary>
        /// Built by InitEventsServiceExecutor once the managers exist. Each map routes a service or
        /// event id to the manager that handles it.
        /// </summary>
        private Dictionary<string, FdtDtmInterfaceManager> extServiceExecutors;
        private Dictionary<string, FdtDtmInterfaceManager> eventExecutors;
        /// <summary>
        /// Registered COM callback messengers keyed by their Id. OnEventMessagesOccured and
        /// NotifyWhenAsyncMessageExecutionFinish broadcast to every entry.
        /// </summary>
        private readonly System.Collections.Generic.IDictionary<string, IDTMUIMessaging.IDtmUICallbackMessaging> uiCallbackMessengerList = new System.Collections.Concurrent.ConcurrentDictionary<string, IDTMUIMessaging.IDtmUICallbackMessaging>();
        /// <summary>
        /// Non-COM callback receivers. OnEventMessagesOccured uses them only when converting or
        /// broadcasting to the COM messengers throws.
        /// </summary>
        private readonly System.Collections.Generic.IDictionary<string, KernelInterfaces.Techno.INoComUICallBackMessaging> uiCallbackNoComMessengerList = new System.Collections.Concurrent.ConcurrentDictionary<string, KernelInterfaces.Techno.INoComUICallBackMessaging>();

        /// <summary>
        /// Absolute path of the architecture-layer assembly, taken from AKLayerToLoad in the config
        /// file and combined with the bin folder. LoadAKByReflection instantiates the layer from
        /// it.
        /// </summary>
        private string archiLayerPath;
        private string supportedFdtDtmVersion;
        /// <summary>
        /// Raw outer XML of the VersionInformation element, handed unchanged to coreManager.
        /// </summary>
        private string softwareVersion;
        private IMessageExecutor akMessenger;
        protected CommonTools.IO.FilesManager filesManager;
        private const string IMPORT_EXPORT_FORMAT = "ImportExportFormat";
        /// <summary>
        /// dtmEvents and dtmEvents2 are the container cast with "as", so each is null when the
        /// container lacks that interface. NotifyOnStateChanged checks dtmEvents2 before each use,
        /// and calls on dtmEvents sit inside try blocks that swallow exceptions.
        /// </summary>
        private IDtmEvents dtmEvents;
        private IFdtContainer fdtContainer;
        private IDtmEvents2 dtmEvents2;
        /// <summary>
        /// Tag the container assigns in Environment. It is passed back on every callback to the
        /// container.
        /// </summary>
        private string systemTag;
        /// <summary>
        /// Set by FunctionAskToSave. When it holds UploadRequest, Save unlocks the container's data
        /// set and resets it to NoDtmFunction.
        /// </summary>
        private DtmFunctions currentDtmFunctionForSaving;
        /// <summary>
        /// While true, CallOnParameterChanged only marks the notification as pending, and
        /// FlushOnParameterChanged sends it later. It is set from outside this class.
        /// </summary>
        public bool uploading;
        public bool saveRequestNeeded;
        /// <summary>
        /// Read from the userLevel attribute of FDTUserInformation in Config.
        /// </summary>
        private string userLevel;
        /// <summary>
        /// Lock that makes concurrent PrepareToRelease calls run one at a time.
        /// </summary>
        private object releaseDTMInProgressLocker = new object();

        abstract public string GetActiveXGuid();
        abstract public string GetActiveXProgId();

        /// <summary>
        /// Starts in Up with a Default data set and transient storage. It builds the four lookup
        /// tables here, but not the executor maps, because those need the managers that Environment
        /// creates later.
        /// </summary>
        protected DtmWrapper()
        {
            pendingOnParameterChanged = false;
            // Timestamp taken at construction and exposed through StartingDTMTime.
            startingDTMTime = DateTime.Now;
            this.currentState = DtmState.Up;
            this.currentDataSetState = DataSetState.Default;
            this.CurrentStorageState = StorageState.Transient;
            this.isLoaded = false;
            InitAllowedEvents();
            InitAllowedExtServices();
            InitAllowedFunctions();
            InitAllowedFunctionsToChangeDataSetState();
        }

        #region "DTM Infrastructure

        private DateTime startingDTMTime;
        public DateTime StartingDTMTime
        {
            get { return startingDTMTime; }
        }

        #endregion

        #region Automatons init

        private void InitAllowedFunctions()
        {
            // The table's dimensions come from the enum member counts, while cells are addressed
            // by each enum's integer value. Every value therefore fits only while each enum's
            // values run from zero without gaps.
            int nbState = Enum.GetValues(typeof(DtmState)).Length;
            int nbFunction = Enum.GetValues(typeof(DtmFunctions)).Length;
            
            this.allowedDtmFunctions = new DtmState[nbState, nbFunction];

            // Every cell starts as Null, so any (state, function) pair not listed below is
            // refused.
            for (int i = 0; i < allowedDtmFunctions.GetLength(0); i++)
            {
                for (int j = 0; j < allowedDtmFunctions.GetLength(1); j++)
                {
                    this.allowedDtmFunctions[i, j] = DtmState.Null;
                }
            }

            //new created
            this.allowedDtmFunctions[(int)DtmState.Up, (int)DtmFunctions.ComInitNew] = DtmState.NewCreated;
            // A saved project follows Up --ComLoad--> ExistingCreated --Environment--> Running
            // --SetCommunication--> Configured --SetData--> CommunicationSet --Connecting-->
            // GoingOnline --ConnectSucceeded--> Online. A new instance instead goes Up
            // --ComInitNew--> NewCreated --Environment--> NewEnabled --InitNew--> Running.
            this.allowedDtmFunctions[(int)DtmState.Up, (int)DtmFunctions.ComLoad] = DtmState.ExistingCreated;

            this.allowedDtmFunctions[(int)DtmState.NewCreated, (int)DtmFunctions.Environment] = DtmState.NewEnabled;
            this.allowedDtmFunctions[(int)DtmState.NewCreated, (int)DtmFunctions.Environment2] = DtmState.NewEnabled;
            this.allowedDtmFunctions[(int)DtmState.NewCreated, (int)DtmFunctions.PrivateDialogEnabled] = DtmState.NewEnabled;

            this.allowedDtmFunctions[(int)DtmState.NewEnabled, (int)DtmFunctions.InitNew] = DtmState.Running;
            this.allowedDtmFunctions[(int)DtmState.NewEnabled, (int)DtmFunctions.PrepareToRelease] = DtmState.Zombie;
            this.allowedDtmFunctions[(int)DtmState.NewEnabled, (int)DtmFunctions.InvokeFunctionRequest] = DtmState.NewEnabled;
            this.allowedDtmFunctions[(int)DtmState.NewEnabled, (int)DtmFunctions.GetFunctions] = DtmState.NewEnabled;
            this.allowedDtmFunctions[(int)DtmState.NewEnabled, (int)DtmFunctions.SetLanguage] = DtmState.NewEnabled;
            this.allowedDtmFunctions[(int)DtmState.NewEnabled, (int)DtmFunctions.SetSystemGuiLabel] = DtmState.NewEnabled;
            this.allowedDtmFunctions[(int)DtmState.NewEnabled, (int)DtmFunctions.PrivateDialogEnabled] = DtmState.NewEnabled;
            this.allowedDtmFunctions[(int)DtmState.NewEnabled, (int)DtmFunctions.Config] = DtmState.NewEnabled;
            
            // An existing instance skips NewEnabled. Environment takes it straight to Running
            // because its data comes from Load rather than from InitNew(deviceType).
            this.allowedDtmFunctions[(int)DtmState.ExistingCreated, (int)DtmFunctions.Environment] = DtmState.Running;
            this.allowedDtmFunctions[(int)DtmState.ExistingCreated, (int)DtmFunctions.Environment2] = DtmState.Running;
            this.allowedDtmFunctions[(int)DtmState.ExistingCreated, (int)DtmFunctions.PrivateDialogEnabled] = DtmState.Running;

            //running
            this.allowedDtmFunctions[(int)DtmState.Running, (int)DtmFunctions.SetCommunication] = DtmState.Configured;
            // A cell that maps a state to itself only permits the call.
            // ApplyNewStateFromDtmFunction reports no change for it and no container notification
            // follows.
            this.allowedDtmFunctions[(int)DtmState.Running, (int)DtmFunctions.GetInformation] = DtmState.Running;
            this.allowedDtmFunctions[(int)DtmState.Running, (int)DtmFunctions.InvokeFunctionRequest] = DtmState.Running;
            this.allowedDtmFunctions[(int)DtmState.Running, (int)DtmFunctions.GetActiveXGuid] = DtmState.Running;
            this.allowedDtmFunctions[(int)DtmState.Running, (int)DtmFunctions.GetActiveXProgId] = DtmState.Running;
            this.allowedDtmFunctions[(int)DtmState.Running, (int)DtmFunctions.GetFunctions] = DtmState.Running;
            this.allowedDtmFunctions[(int)DtmState.Running, (int)DtmFunctions.SetLanguage] = DtmState.Running;
            this.allowedDtmFunctions[(int)DtmState.Running, (int)DtmFunctions.SetSystemGuiLabel] = DtmState.Running;
            this.allowedDtmFunctions[(int)DtmState.Running, (int)DtmFunctions.PrivateDialogEnabled] = DtmState.Running;
            this.allowedDtmFunctions[(int)DtmState.Running, (int)DtmFunctions.Config] = DtmState.Running;
            this.allowedDtmFunctions[(int)DtmState.Running, (int)DtmFunctions.CancelAction] = DtmState.Running;

            //configured
            this.allowedDtmFunctions[(int)DtmState.Configured, (int)DtmFunctions.SetCommunication] = DtmState.Configured;
            this.allowedDtmFunctions[(int)DtmState.Configured, (int)DtmFunctions.ComSave] = DtmState.Configured;
            // Configured is the only state with a PrepareToDelete cell. From any other state,
            // PrepareToDelete skips coreManager and its transition leaves the state as it is.
            this.allowedDtmFunctions[(int)DtmState.Configured, (int)DtmFunctions.PrepareToDelete] = DtmState.Destroyed;
            this.allowedDtmFunctions[(int)DtmState.Configured, (int)DtmFunctions.PrepareToRelease] = DtmState.Zombie;
            this.allowedDtmFunctions[(int)DtmState.Configured, (int)DtmFunctions.PrepareToReleaseCommunication] = DtmState.Configured;
            this.allowedDtmFunctions[(int)DtmState.Configured, (int)DtmFunctions.ReleaseCommunication] = DtmState.Configured;
            this.allowedDtmFunctions[(int)DtmState.Configured, (int)DtmFunctions.GetInformation] = DtmState.Configured;
            this.allowedDtmFunctions[(int)DtmState.Configured, (int)DtmFunctions.InvokeFunctionRequest] = DtmState.Configured;
            this.allowedDtmFunctions[(int)DtmState.Configured, (int)DtmFunctions.GetActiveXGuid] = DtmState.Configured;
            this.allowedDtmFunctions[(int)DtmState.Configured, (int)DtmFunctions.GetActiveXProgId] = DtmState.Configured;
            this.allowedDtmFunctions[(int)DtmState.Configured, (int)DtmFunctions.GetFunctions] = DtmState.Configured;
            this.allowedDtmFunctions[(int)DtmState.Configured, (int)DtmFunctions.SetLanguage] = DtmState.Configured;
            this.allowedDtmFunctions[(int)DtmState.Configured, (int)DtmFunctions.GetParameters] = DtmState.Configured;
            this.allowedDtmFunctions[(int)DtmState.Configured, (int)DtmFunctions.GetDocumentation] = DtmState.Configured;
            // SetParameters applies SetData after a successful write, which moves Configured to
            // CommunicationSet.
            this.allowedDtmFunctions[(int)DtmState.Configured, (int)DtmFunctions.SetData] = DtmState.CommunicationSet;
            this.allowedDtmFunctions[(int)DtmState.Configured, (int)DtmFunctions.SetSystemGuiLabel] = DtmState.Configured;
            this.allowedDtmFunctions[(int)DtmState.Configured, (int)DtmFunctions.GetChannels] = DtmState.Configured;
            this.allowedDtmFunctions[(int)DtmState.Configured, (int)DtmFunctions.Config] = DtmState.Configured;
            this.allowedDtmFunctions[(int)DtmState.Configured, (int)DtmFunctions.CancelAction] = DtmState.Configured;
            this.allowedDtmFunctions[(int)DtmState.Configured, (int)DtmFunctions.SetParameters] = DtmState.Configured;

            //going offline
            this.allowedDtmFunctions[(int)DtmState.GoingOffline, (int)DtmFunctions.ComSave] = DtmState.GoingOffline;
            this.allowedDtmFunctions[(int)DtmState.GoingOffline, (int)DtmFunctions.PrepareToReleaseCommunication] = DtmState.GoingOffline;
            this.allowedDtmFunctions[(int)DtmState.GoingOffline, (int)DtmFunctions.ReleaseCommunication] = DtmState.GoingOffline;
            this.allowedDtmFunctions[(int)DtmState.GoingOffline, (int)DtmFunctions.GetInformation] = DtmState.GoingOffline;
            this.allowedDtmFunctions[(int)DtmState.GoingOffline, (int)DtmFunctions.InvokeFunctionRequest] = DtmState.GoingOffline;
            this.allowedDtmFunctions[(int)DtmState.GoingOffline, (int)DtmFunctions.GetActiveXGuid] = DtmState.GoingOffline;
            this.allowedDtmFunctions[(int)DtmState.GoingOffline, (int)DtmFunctions.GetActiveXProgId] = DtmState.GoingOffline;
            this.allowedDtmFunctions[(int)DtmState.GoingOffline, (int)DtmFunctions.GetFunctions] = DtmState.GoingOffline;
            this.allowedDtmFunctions[(int)DtmState.GoingOffline, (int)DtmFunctions.SetLanguage] = DtmState.GoingOffline;
            this.allowedDtmFunctions[(int)DtmState.GoingOffline, (int)DtmFunctions.GetParameters] = DtmState.GoingOffline;
            this.allowedDtmFunctions[(int)DtmState.GoingOffline, (int)DtmFunctions.GetDocumentation] = DtmState.GoingOffline;
            this.allowedDtmFunctions[(int)DtmState.GoingOffline, (int)DtmFunctions.CancelQueuedCommunications] = DtmState.GoingOffline;
            this.allowedDtmFunctions[(int)DtmState.GoingOffline, (int)DtmFunctions.SetSystemGuiLabel] = DtmState.GoingOffline;
            this.allowedDtmFunctions[(int)DtmState.GoingOffline, (int)DtmFunctions.GetChannels] = DtmState.GoingOffline;
            // Three calls bring GoingOffline back to CommunicationSet: a successful disconnect, an
            // abort and a timeout.
            this.allowedDtmFunctions[(int)DtmState.GoingOffline, (int)DtmFunctions.DisconnectSucceeded] = DtmState.CommunicationSet;
            this.allowedDtmFunctions[(int)DtmState.GoingOffline, (int)DtmFunctions.OnAbort] = DtmState.CommunicationSet;
            this.allowedDtmFunctions[(int)DtmState.GoingOffline, (int)DtmFunctions.SetTimeout] = DtmState.CommunicationSet;
            this.allowedDtmFunctions[(int)DtmState.GoingOffline, (int)DtmFunctions.CancelAction] = DtmState.GoingOffline;
            this.allowedDtmFunctions[(int)DtmState.GoingOffline, (int)DtmFunctions.SetParameters] = DtmState.GoingOffline;

            //online
            this.allowedDtmFunctions[(int)DtmState.Online, (int)DtmFunctions.ComSave] = DtmState.Online;
            this.allowedDtmFunctions[(int)DtmState.Online, (int)DtmFunctions.PrepareToReleaseCommunication] = DtmState.Online;
            this.allowedDtmFunctions[(int)DtmState.Online, (int)DtmFunctions.ReleaseCommunication] = DtmState.Online;
            this.allowedDtmFunctions[(int)DtmState.Online, (int)DtmFunctions.GetInformation] = DtmState.Online;
            this.allowedDtmFunctions[(int)DtmState.Online, (int)DtmFunctions.InvokeFunctionRequest] = DtmState.Online;
            this.allowedDtmFunctions[(int)DtmState.Online, (int)DtmFunctions.GetActiveXGuid] = DtmState.Online;
            this.allowedDtmFunctions[(int)DtmState.Online, (int)DtmFunctions.GetActiveXProgId] = DtmState.Online;
            this.allowedDtmFunctions[(int)DtmState.Online, (int)DtmFunctions.GetFunctions] = DtmState.Online;
            this.allowedDtmFunctions[(int)DtmState.Online, (int)DtmFunctions.SetLanguage] = DtmState.Online;
            this.allowedDtmFunctions[(int)DtmState.Online, (int)DtmFunctions.GetParameters] = DtmState.Online;
            this.allowedDtmFunctions[(int)DtmState.Online, (int)DtmFunctions.GetDocumentation] = DtmState.Online;
            this.allowedDtmFunctions[(int)DtmState.Online, (int)DtmFunctions.CancelQueuedCommunications] = DtmState.Online;
            this.allowedDtmFunctions[(int)DtmState.Online, (int)DtmFunctions.SetSystemGuiLabel] = DtmState.Online;
            this.allowedDtmFunctions[(int)DtmState.Online, (int)DtmFunctions.GetChannels] = DtmState.Online;
            this.allowedDtmFunctions[(int)DtmState.Online, (int)DtmFunctions.DownloadRequest] = DtmState.Online;
            this.allowedDtmFunctions[(int)DtmState.Online, (int)DtmFunctions.UploadRequest] = DtmState.Online;
            this.allowedDtmFunctions[(int)DtmState.Online, (int)DtmFunctions.GetDeviceIdentificationInformation] = DtmState.Online;
            // Leaving Online starts with Disconnecting, which leads to GoingOffline. SetTimeout
            // drops straight to CommunicationSet instead.
            this.allowedDtmFunctions[(int)DtmState.Online, (int)DtmFunctions.Disconnecting] = DtmState.GoingOffline;
            this.allowedDtmFunctions[(int)DtmState.Online, (int)DtmFunctions.SetTimeout] = DtmState.CommunicationSet;
            this.allowedDtmFunctions[(int)DtmState.Online, (int)DtmFunctions.CancelAction] = DtmState.Online;
            this.allowedDtmFunctions[(int)DtmState.Online, (int)DtmFunctions.SetParameters] = DtmState.Online;

            //going online
            this.allowedDtmFunctions[(int)DtmState.GoingOnline, (int)DtmFunctions.ComSave] = DtmState.GoingOnline;
            this.allowedDtmFunctions[(int)DtmState.GoingOnline, (int)DtmFunctions.PrepareToReleaseCommunication] = DtmState.GoingOnline;
            this.allowedDtmFunctions[(int)DtmState.GoingOnline, (int)DtmFunctions.ReleaseCommunication] = DtmState.GoingOnline;
            this.allowedDtmFunctions[(int)DtmState.GoingOnline, (int)DtmFunctions.GetInformation] = DtmState.GoingOnline;
            this.allowedDtmFunctions[(int)DtmState.GoingOnline, (int)DtmFunctions.InvokeFunctionRequest] = DtmState.GoingOnline;
            this.allowedDtmFunctions[(int)DtmState.GoingOnline, (int)DtmFunctions.GetActiveXGuid] = DtmState.GoingOnline;
            this.allowedDtmFunctions[(int)DtmState.GoingOnline, (int)DtmFunctions.GetActiveXProgId] = DtmState.GoingOnline;
            this.allowedDtmFunctions[(int)DtmState.GoingOnline, (int)DtmFunctions.GetFunctions] = DtmState.GoingOnline;
            this.allowedDtmFunctions[(int)DtmState.GoingOnline, (int)DtmFunctions.SetLanguage] = DtmState.GoingOnline;
            this.allowedDtmFunctions[(int)DtmState.GoingOnline, (int)DtmFunctions.GetParameters] = DtmState.GoingOnline;
            this.allowedDtmFunctions[(int)DtmState.GoingOnline, (int)DtmFunctions.GetDocumentation] = DtmState.GoingOnline;
            this.allowedDtmFunctions[(int)DtmState.GoingOnline, (int)DtmFunctions.CancelQueuedCommunications] = DtmState.GoingOnline;
            this.allowedDtmFunctions[(int)DtmState.GoingOnline, (int)DtmFunctions.SetSystemGuiLabel] = DtmState.GoingOnline;
            this.allowedDtmFunctions[(int)DtmState.GoingOnline, (int)DtmFunctions.GetChannels] = DtmState.GoingOnline;
            this.allowedDtmFunctions[(int)DtmState.GoingOnline, (int)DtmFunctions.GetDeviceIdentificationInformation] = DtmState.GoingOnline;
            this.allowedDtmFunctions[(int)DtmState.GoingOnline, (int)DtmFunctions.DownloadRequest] = DtmState.GoingOnline;
            this.allowedDtmFunctions[(int)DtmState.GoingOnline, (int)DtmFunctions.UploadRequest] = DtmState.GoingOnline;
            // Outcome of a connect: success gives Online and failure returns to CommunicationSet.
            // NotifyOnStateChanged reports both outcomes to the container.
            this.allowedDtmFunctions[(int)DtmState.GoingOnline, (int)DtmFunctions.ConnectSucceeded] = DtmState.Online; 
            this.allowedDtmFunctions[(int)DtmState.GoingOnline, (int)DtmFunctions.ConnectFailed] = DtmState.CommunicationSet;
            this.allowedDtmFunctions[(int)DtmState.GoingOnline, (int)DtmFunctions.SetTimeout] = DtmState.CommunicationSet;
            this.allowedDtmFunctions[(int)DtmState.GoingOnline, (int)DtmFunctions.CancelAction] = DtmState.GoingOnline;
            this.allowedDtmFunctions[(int)DtmState.GoingOnline, (int)DtmFunctions.SetParameters] = DtmState.GoingOnline;

            //zombie
            this.allowedDtmFunctions[(int)DtmState.Zombie, (int)DtmFunctions.PrepareToRelease] = DtmState.Zombie;

            //CommunicationSet
            this.allowedDtmFunctions[(int)DtmState.CommunicationSet, (int)DtmFunctions.ComSave] = DtmState.CommunicationSet;
            this.allowedDtmFunctions[(int)DtmState.CommunicationSet, (int)DtmFunctions.PrepareToReleaseCommunication] = DtmState.CommunicationSet;
            this.allowedDtmFunctions[(int)DtmState.CommunicationSet, (int)DtmFunctions.ReleaseCommunication] = DtmState.CommunicationSet;
            this.allowedDtmFunctions[(int)DtmState.CommunicationSet, (int)DtmFunctions.GetInformation] = DtmState.CommunicationSet;
            this.allowedDtmFunctions[(int)DtmState.CommunicationSet, (int)DtmFunctions.InvokeFunctionRequest] = DtmState.CommunicationSet;
            this.allowedDtmFunctions[(int)DtmState.CommunicationSet, (int)DtmFunctions.GetActiveXGuid] = DtmState.CommunicationSet;
            this.allowedDtmFunctions[(int)DtmState.CommunicationSet, (int)DtmFunctions.GetActiveXProgId] = DtmState.CommunicationSet;
            this.allowedDtmFunctions[(int)DtmState.CommunicationSet, (int)DtmFunctions.GetFunctions] = DtmState.CommunicationSet;
            this.allowedDtmFunctions[(int)DtmState.CommunicationSet, (int)DtmFunctions.SetLanguage] = DtmState.CommunicationSet;
            this.allowedDtmFunctions[(int)DtmState.CommunicationSet, (int)DtmFunctions.GetParameters] = DtmState.CommunicationSet;
            this.allowedDtmFunctions[(int)DtmState.CommunicationSet, (int)DtmFunctions.GetDocumentation] = DtmState.CommunicationSet;
            // ReleaseCommunication also applies DisconnectRequest, so releasing communication
            // moves CommunicationSet back to Configured.
            this.allowedDtmFunctions[(int)DtmState.CommunicationSet, (int)DtmFunctions.DisconnectRequest] = DtmState.Configured;
            this.allowedDtmFunctions[(int)DtmState.CommunicationSet, (int)DtmFunctions.CancelQueuedCommunications] = DtmState.CommunicationSet;
            this.allowedDtmFunctions[(int)DtmState.CommunicationSet, (int)DtmFunctions.SetSystemGuiLabel] = DtmState.CommunicationSet;
            this.allowedDtmFunctions[(int)DtmState.CommunicationSet, (int)DtmFunctions.GetChannels] = DtmState.CommunicationSet;
            this.allowedDtmFunctions[(int)DtmState.CommunicationSet, (int)DtmFunctions.GetDeviceIdentificationInformation] = DtmState.CommunicationSet;
            this.allowedDtmFunctions[(int)DtmState.CommunicationSet, (int)DtmFunctions.DownloadRequest] = DtmState.CommunicationSet;
            this.allowedDtmFunctions[(int)DtmState.CommunicationSet, (int)DtmFunctions.UploadRequest] = DtmState.CommunicationSet;
            this.allowedDtmFunctions[(int)DtmState.CommunicationSet, (int)DtmFunctions.Config] = DtmState.CommunicationSet;
            // Connecting starts GoingOnline, which is the first of the states that
            // NotifyOnStateChanged reports.
            this.allowedDtmFunctions[(int)DtmState.CommunicationSet, (int)DtmFunctions.Connecting] = DtmState.GoingOnline;
            this.allowedDtmFunctions[(int)DtmState.CommunicationSet, (int)DtmFunctions.SetTimeout] = DtmState.CommunicationSet;
            this.allowedDtmFunctions[(int)DtmState.CommunicationSet, (int)DtmFunctions.CancelAction] = DtmState.CommunicationSet;
            this.allowedDtmFunctions[(int)DtmState.CommunicationSet, (int)DtmFunctions.SetParameters] = DtmState.CommunicationSet;
            this.allowedDtmFunctions[(int)DtmState.CommunicationSet, (int)DtmFunctions.SetData] = DtmState.CommunicationSet;

            //destroyed
            this.allowedDtmFunctions[(int)DtmState.Destroyed, (int)DtmFunctions.ComInitNew] = DtmState.NewCreated;
            this.allowedDtmFunctions[(int)DtmState.Destroyed, (int)DtmFunctions.ComLoad] = DtmState.ExistingCreated; 
        }

        private void InitAllowedEvents()
        {
            // Every entry in this table maps a state to itself, so it works only as a filter.
            // OnEvent rejects events that have no entry for the current state.
            this.allowedEvents = new DoubleDictionnary<DtmState, string, DtmState>();
           
            this.allowedEvents[DtmState.Running, "FunctionFinished"] = DtmState.Running;            
            this.allowedEvents[DtmState.Configured, "FunctionFinished"] = DtmState.Configured;
            this.allowedEvents[DtmState.GoingOffline, "FunctionFinished"] = DtmState.GoingOffline;
            this.allowedEvents[DtmState.Online, "FunctionFinished"] = DtmState.Online;
            this.allowedEvents[DtmState.GoingOnline, "FunctionFinished"] = DtmState.GoingOnline;
            this.allowedEvents[DtmState.CommunicationSet, "FunctionFinished"] = DtmState.CommunicationSet;

            this.allowedEvents[DtmState.Running, "FunctionsListChanged"] = DtmState.Running;
            this.allowedEvents[DtmState.Configured, "FunctionsListChanged"] = DtmState.Configured;
            this.allowedEvents[DtmState.GoingOffline, "FunctionsListChanged"] = DtmState.GoingOffline;
            this.allowedEvents[DtmState.Online, "FunctionsListChanged"] = DtmState.Online;
            this.allowedEvents[DtmState.GoingOnline, "FunctionsListChanged"] = DtmState.GoingOnline;
            this.allowedEvents[DtmState.CommunicationSet, "FunctionsListChanged"] = DtmState.CommunicationSet;

            this.allowedEvents[DtmState.GoingOffline, "OnReadyToReleaseProtocol"] = DtmState.GoingOffline;
            this.allowedEvents[DtmState.Online, "OnReadyToReleaseProtocol"] = DtmState.Online;
            this.allowedEvents[DtmState.GoingOnline, "OnReadyToReleaseProtocol"] = DtmState.GoingOnline;
            this.allowedEvents[DtmState.CommunicationSet, "OnReadyToReleaseProtocol"] = DtmState.CommunicationSet;

            //onkierror
            this.allowedEvents[DtmState.CommunicationSet, "KI_ErrorOccured"] = DtmState.CommunicationSet;
            this.allowedEvents[DtmState.Configured, "KI_ErrorOccured"] = DtmState.Configured;
            this.allowedEvents[DtmState.Destroyed, "KI_ErrorOccured"] = DtmState.Destroyed;
            this.allowedEvents[DtmState.ExistingCreated, "KI_ErrorOccured"] = DtmState.ExistingCreated;
            this.allowedEvents[DtmState.GoingOffline, "KI_ErrorOccured"] = DtmState.GoingOffline;
            this.allowedEvents[DtmState.GoingOnline, "KI_ErrorOccured"] = DtmState.GoingOnline;
            this.allowedEvents[DtmState.NewCreated, "KI_ErrorOccured"] = DtmState.NewCreated;
            this.allowedEvents[DtmState.NewEnabled, "KI_ErrorOccured"] = DtmState.NewEnabled;
            this.allowedEvents[DtmState.Null, "KI_ErrorOccured"] = DtmState.Null;
            this.allowedEvents[DtmState.Online, "KI_ErrorOccured"] = DtmState.Online;
            this.allowedEvents[DtmState.Running, "KI_ErrorOccured"] = DtmState.Running;
            this.allowedEvents[DtmState.Up, "KI_ErrorOccured"] = DtmState.Up;
            this.allowedEvents[DtmState.Zombie, "KI_ErrorOccured"] = DtmState.Zombie;

            //onuploadfinished
            this.allowedEvents[DtmState.CommunicationSet, "OnUploadFinished"] = DtmState.CommunicationSet;
            this.allowedEvents[DtmState.Configured, "OnUploadFinished"] = DtmState.Configured;
            this.allowedEvents[DtmState.Destroyed, "OnUploadFinished"] = DtmState.Destroyed;
            this.allowedEvents[DtmState.ExistingCreated, "OnUploadFinished"] = DtmState.ExistingCreated;
            this.allowedEvents[DtmState.GoingOffline, "OnUploadFinished"] = DtmState.GoingOffline;
            this.allowedEvents[DtmState.GoingOnline, "OnUploadFinished"] = DtmState.GoingOnline;
            this.allowedEvents[DtmState.NewCreated, "OnUploadFinished"] = DtmState.NewCreated;
            this.allowedEvents[DtmState.NewEnabled, "OnUploadFinished"] = DtmState.NewEnabled;
            this.allowedEvents[DtmState.Null, "OnUploadFinished"] = DtmState.Null;
            this.allowedEvents[DtmState.Online, "OnUploadFinished"] = DtmState.Online;
            this.allowedEvents[DtmState.Running, "OnUploadFinished"] = DtmState.Running;
            this.allowedEvents[DtmState.Up, "OnUploadFinished"] = DtmState.Up;
            this.allowedEvents[DtmState.Zombie, "OnUploadFinished"] = DtmState.Zombie;

            //ondownloadfinished
            this.allowedEvents[DtmState.CommunicationSet, "OnDownloadFinished"] = DtmState.CommunicationSet;
            this.allowedEvents[DtmState.Configured, "OnDownloadFinished"] = DtmState.Configured;
            this.allowedEvents[DtmState.Destroyed, "OnDownloadFinished"] = DtmState.Destroyed;
            this.allowedEvents[DtmState.ExistingCreated, "OnDownloadFinished"] = DtmState.ExistingCreated;
            this.allowedEvents[DtmState.GoingOffline, "OnDownloadFinished"] = DtmState.GoingOffline;
            this.allowedEvents[DtmState.GoingOnline, "OnDownloadFinished"] = DtmState.GoingOnline;
            this.allowedEvents[DtmState.NewCreated, "OnDownloadFinished"] = DtmState.NewCreated;
            this.allowedEvents[DtmState.NewEnabled, "OnDownloadFinished"] = DtmState.NewEnabled;
            this.allowedEvents[DtmState.Null, "OnDownloadFinished"] = DtmState.Null;
            this.allowedEvents[DtmState.Online, "OnDownloadFinished"] = DtmState.Online;
            this.allowedEvents[DtmState.Running, "OnDownloadFinished"] = DtmState.Running;
            this.allowedEvents[DtmState.Up, "OnDownloadFinished"] = DtmState.Up;
            this.allowedEvents[DtmState.Zombie, "OnDownloadFinished"] = DtmState.Zombie;

            //onProgress
            this.allowedEvents[DtmState.Configured, "OnProgress"] = DtmState.Configured;
            this.allowedEvents[DtmState.GoingOffline, "OnProgress"] = DtmState.GoingOffline;
            this.allowedEvents[DtmState.Online, "OnProgress"] = DtmState.Online;
            this.allowedEvents[DtmState.GoingOnline, "OnProgress"] = DtmState.GoingOnline;
            this.allowedEvents[DtmState.CommunicationSet, "OnProgress"] = DtmState.CommunicationSet;

            //onSaveRequest
            this.allowedEvents[DtmState.Running, "SaveRequest"] = DtmState.Running;
            this.allowedEvents[DtmState.Configured, "SaveRequest"] = DtmState.Configured;
            this.allowedEvents[DtmState.GoingOffline, "SaveRequest"] = DtmState.GoingOffline;
            this.allowedEvents[DtmState.Online, "SaveRequest"] = DtmState.Online;
            this.allowedEvents[DtmState.GoingOnline, "SaveRequest"] = DtmState.GoingOnline;
            this.allowedEvents[DtmState.CommunicationSet, "SaveRequest"] = DtmState.CommunicationSet;

            this.allowedEvents[DtmState.Running, "OnParameterChanged"] = DtmState.Running;
            this.allowedEvents[DtmState.Configured, "OnParameterChanged"] = DtmState.Configured;
            this.allowedEvents[DtmState.GoingOffline, "OnParameterChanged"] = DtmState.GoingOffline;
            this.allowedEvents[DtmState.Online, "OnParameterChanged"] = DtmState.Online;
            this.allowedEvents[DtmState.GoingOnline, "OnParameterChanged"] = DtmState.GoingOnline;
            this.allowedEvents[DtmState.CommunicationSet, "OnParameterChanged"] = DtmState.CommunicationSet; 
        }

        private void InitAllowedExtServices()
        {
            // Plays the same filter role as allowedEvents. Screen services are allowed from
            // Running onwards, while ComRequest is allowed only in CommunicationSet, GoingOnline,
            // Online and GoingOffline.
            this.allowedExtServices = new DoubleDictionnary<DtmState, string, DtmState>();           

            this.allowedExtServices[DtmState.Running, "OpenScreenInModalWindow"] = DtmState.Running;
            this.allowedExtServices[DtmState.Configured, "OpenScreenInModalWindow"] = DtmState.Configured;
            this.allowedExtServices[DtmState.GoingOffline, "OpenScreenInModalWindow"] = DtmState.GoingOffline;
            this.allowedExtServices[DtmState.Online, "OpenScreenInModalWindow"] = DtmState.Online;
            this.allowedExtServices[DtmState.GoingOnline, "OpenScreenInModalWindow"] = DtmState.GoingOnline;
            this.allowedExtServices[DtmState.CommunicationSet, "OpenScreenInModalWindow"] = DtmState.CommunicationSet;

            this.allowedExtServices[DtmState.Running, "OpenScreenInEmbbeddedWindow"] = DtmState.Running;
            this.allowedExtServices[DtmState.Configured, "OpenScreenInEmbbeddedWindow"] = DtmState.Configured;
            this.allowedExtServices[DtmState.GoingOffline, "OpenScreenInEmbbeddedWindow"] = DtmState.GoingOffline;
            this.allowedExtServices[DtmState.Online, "OpenScreenInEmbbeddedWindow"] = DtmState.Online;
            this.allowedExtServices[DtmState.GoingOnline, "OpenScreenInEmbbeddedWindow"] = DtmState.GoingOnline;
            this.allowedExtServices[DtmState.CommunicationSet, "OpenScreenInEmbbeddedWindow"] = DtmState.CommunicationSet;

            this.allowedExtServices[DtmState.Running, "OpenScreenMessageInModalWindow"] = DtmState.Running;
            this.allowedExtServices[DtmState.Configured, "OpenScreenMessageInModalWindow"] = DtmState.Configured;
            this.allowedExtServices[DtmState.GoingOffline, "OpenScreenMessageInModalWindow"] = DtmState.GoingOffline;
            this.allowedExtServices[DtmState.Online, "OpenScreenMessageInModalWindow"] = DtmState.Online;
            this.allowedExtServices[DtmState.GoingOnline, "OpenScreenMessageInModalWindow"] = DtmState.GoingOnline;
            this.allowedExtServices[DtmState.CommunicationSet, "OpenScreenMessageInModalWindow"] = DtmState.CommunicationSet;

            this.allowedExtServices[DtmState.GoingOffline, "ComRequest"] = DtmState.GoingOffline;
            this.allowedExtServices[DtmState.Online, "ComRequest"] = DtmState.Online;
            this.allowedExtServices[DtmState.GoingOnline, "ComRequest"] = DtmState.GoingOnline;
            this.allowedExtServices[DtmState.CommunicationSet, "ComRequest"] = DtmState.CommunicationSet;

        }

        /// <summary>
        /// Must run after the managers are created, otherwise the maps would hold null executors.
        /// Dictionary.Add throws on a duplicate key, so each id can appear only once in each map.
        /// </summary>
        private void InitEventsServiceExecutor()
        {
            this.extServiceExecutors = new Dictionary<string, FdtDtmInterfaceManager>();
            this.eventExecutors = new Dictionary<string, FdtDtmInterfaceManager>();

            //init serviceExecutors
            extServiceExecutors.Add("OpenScreenInEmbbeddedWindow", this.functionManager);
            extServiceExecutors.Add("OpenScreenInModalWindow", this.functionManager);
            extServiceExecutors.Add("OpenScreenMessageInModalWindow", this.functionManager);
            extServiceExecutors.Add("ComRequest", this.communicationManager);

            // init eventExecutors
            this.eventExecutors.Add("KI_ErrorOccured", this.coreManager);
            this.eventExecutors.Add("FunctionFinished", this.functionManager);
            this.eventExecutors.Add("FunctionsListChanged", this.functionManager);
            this.eventExecutors.Add("OnUploadFinished", this.communicationManager);
            this.eventExecutors.Add("OnDownloadFinished", this.communicationManager);
            this.eventExecutors.Add("OnReadyToReleaseProtocol", this.communicationManager);
            this.eventExecutors.Add("OnTopologyChanged", this.communicationManager);            
            this.eventExecutors.Add("OnProgress", this.coreManager);
            this.eventExecutors.Add("SaveRequest", this.coreManager);
            this.eventExecutors.Add("OnParameterChanged", this.coreManager);
        }

        private void InitAllowedFunctionsToChangeDataSetState()
        {
            // Uses the same sizing rule as InitAllowedFunctions. Unlisted pairs stay Null, and
            // ApplyNewDataSetStateFromFunction then leaves the data-set state alone.
            int nbState = Enum.GetValues(typeof(DataSetState)).Length;
            int nbFunction = Enum.GetValues(typeof(DtmFunctions)).Length;

            this.dataSetStateAutomaton = new DataSetState[nbState, nbFunction];

            for (int i = 0; i < dataSetStateAutomaton.GetLength(0); i++)
            {
                for (int j = 0; j < dataSetStateAutomaton.GetLength(1); j++)
                {
                    this.dataSetStateAutomaton[i, j] = DataSetState.Null;
                }
            }
            // Example: from Default, SetParameters gives ValidModified, a later UploadRequest
            // gives AllDataLoaded, and a further SetParameters returns to ValidModified.
            // PrepareToDelete moves each listed state to Zombie.
            this.dataSetStateAutomaton[(int)DataSetState.Default, (int)DtmFunctions.PrepareToDelete] = DataSetState.Zombie;
            this.dataSetStateAutomaton[(int)DataSetState.Default, (int)DtmFunctions.DownloadRequest] = DataSetState.AllDataLoaded;
            this.dataSetStateAutomaton[(int)DataSetState.Default, (int)DtmFunctions.SetParameters] = DataSetState.ValidModified;
            this.dataSetStateAutomaton[(int)DataSetState.Default, (int)DtmFunctions.ComLoad] = DataSetState.AllDataLoaded;

            this.dataSetStateAutomaton[(int)DataSetState.ValidModified, (int)DtmFunctions.PrepareToDelete] = DataSetState.Zombie;
            this.dataSetStateAutomaton[(int)DataSetState.ValidModified, (int)DtmFunctions.UploadRequest] = DataSetState.AllDataLoaded;
            this.dataSetStateAutomaton[(int)DataSetState.ValidModified, (int)DtmFunctions.DownloadRequest] = DataSetState.AllDataLoaded;
            this.dataSetStateAutomaton[(int)DataSetState.ValidModified, (int)DtmFunctions.SetParameters] = DataSetState.ValidModified;

            this.dataSetStateAutomaton[(int)DataSetState.InvalidModified, (int)DtmFunctions.PrepareToDelete] = DataSetState.Zombie;
            this.dataSetStateAutomaton[(int)DataSetState.InvalidModified, (int)DtmFunctions.SetParameters] = DataSetState.ValidModified;

            this.dataSetStateAutomaton[(int)DataSetState.AllDataLoaded, (int)DtmFunctions.PrepareToDelete] = DataSetState.Zombie;
            this.dataSetStateAutomaton[(int)DataSetState.AllDataLoaded, (int)DtmFunctions.UploadRequest] = DataSetState.AllDataLoaded;
            this.dataSetStateAutomaton[(int)DataSetState.AllDataLoaded, (int)DtmFunctions.SetParameters] = DataSetState.ValidModified;
        }

        #endregion

        #region Registration

        /// <summary>
        /// Runs during COM registration with the registered type. It adds two category subkeys
        /// under the class's Implemented Categories key and the same two under Component
        /// Categories. When a parent key is missing, OpenSubKey returns null and that part is
        /// skipped. Any exception is reported as a FatalError through CoreManager._ThrowError.
        /// </summary>
        [ComRegisterFunction()]
        public static void _RegisterComObject(Type type)
        {
            // The key name is built from the Guid attribute of the concrete registered type, in
            // the form CLSID\{guid}\Implemented Categories.
            String keyName = "CLSID\\{" + type.GUID.ToString() + "}\\Implemented Categories";
            
            try
            {
                Microsoft.Win32.RegistryKey regKey = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(keyName, true);

                if (regKey != null)
                {
                    regKey.CreateSubKey("{036D1491-387B-11D4-86E1-00E0987270B9}");
                    regKey.CreateSubKey("{036D1490-387B-11D4-86E1-00E0987270B9}");
                    regKey.Close();
                }

                regKey = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey("Component Categories", true);

                if (regKey != null)
                {
                    regKey.CreateSubKey("{036D1490-387B-11D4-86E1-00E0987270B9}");
                    regKey.CreateSubKey("{036D1491-387B-11D4-86E1-00E0987270B9}");
                    regKey.Close();
                }
                
            }
            catch (System.Exception)
            {
                CoreManager._ThrowError(ErrorLevel.FatalError, "Cannot register the Dtm !");
            }
        }

        /// <summary>
        /// Removes only the two subkeys under the class's Implemented Categories key and leaves the
        /// Component Categories entries in place. DeleteSubKey throws when a subkey is absent, and
        /// that lands in the catch as a FatalError.
        /// </summary>
        [ComUnregisterFunction]
        public static void _UnregisterComObject(Type type)
        {
            String keyName = "CLSID\\{" + type.GUID.ToString() + "}\\Implemented Categories";
            try
            {
                Microsoft.Win32.RegistryKey regKey = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(keyName, true);

                if (regKey != null)
                {
                    regKey.DeleteSubKey("{036D1491-387B-11D4-86E1-00E0987270B9}");
                    regKey.DeleteSubKey("{036D1490-387B-11D4-86E1-00E0987270B9}");
                    regKey.Close();
                }
            }
            catch (Exception)
            {
                CoreManager._ThrowError(ErrorLevel.FatalError, "Cannot unregister the Dtm !");
            }

        }

        #endregion

        # region Config file access

        /// <summary>
        /// Reads the config file.
        /// </summary>
        private void LoadConfigFile()
        {
            string schemaUri = Path.Combine(filesManager.DataFolderAbsolutePath, "./data/Schemas/DtmFmk/TechnoKernel/TechnoKernel/ConfigFile.xsd");
            // The config file sits in the bin folder. SetEnvironment calls this method before
            // InstanciateManagers and LoadAKByReflection, because both read the fields set here.
            string path = Path.Combine(filesManager.BinFolderAbsolutePath, _CONFIG_FILE_PATH);
            
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("Unable to get the config file from the following location: '" + path);
            }

            XmlReader reader;
            XmlReaderSettings settings = new XmlReaderSettings();
            {
                settings.IgnoreComments = true;
                settings.IgnoreWhitespace = true;
            }
            // The reader skips comments and whitespace, so the loop sees only element and text
            // nodes.
            reader = XmlReader.Create(path, settings);

            // Scans every element in document order. A repeated element overwrites the earlier
            // value, unknown elements are ignored, and a missing element leaves its field at its
            // previous value, which is null on the first load.
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    switch (reader.Name)
                    {
                        case "AKLayerToLoad": 
                            // GetAttribute returns null when the attribute is missing, and
                            // Path.Combine then throws ArgumentNullException.
                            archiLayerPath = reader.GetAttribute("path");
                            //path to full path
                            archiLayerPath = Path.Combine(filesManager.BinFolderAbsolutePath, archiLayerPath).ToString();
                           break; 
                        case "FdtDtmSupportedVersion":                             
                            supportedFdtDtmVersion = reader.GetAttribute("version");
                            break;
                        case "VersionInformation" :
                            // ReadOuterXml returns the element with its children and moves the
                            // reader past it, so the next Read continues after the element.
                            softwareVersion = reader.ReadOuterXml();
                            break;
                    }
                }
            }
            reader.Close();
        }

        //load dtm version from config file.
        private string GetSupportedFdtDtmVersion()
        {
            return supportedFdtDtmVersion;
        }

        /// <summary>
        /// Creates the architecture layer as an IArchiLayer from the assembly at archiLayerPath.
        /// SetEnvironment calls this once per environment setup.
        /// </summary>
        private IArchiLayer LoadAKByReflection()
        {
            return (IArchiLayer)TechnologicalKernel.Shared.CommonTools.InstanciateByReflection(archiLayerPath, typeof(IArchiLayer));
        }
        #endregion

        #region ConfigFile Checker

        /// <summary>
        /// Validation callback that turns any schema error into an XmlSchemaException carrying the
        /// original exception's text.
        /// </summary>
        private void ErrorInXsd(object sender, ValidationEventArgs e)
        {
            throw new XmlSchemaException(e.Exception.ToString());
        }
        #endregion

        # region automatons functions

        /// <summary>
        /// Determine if you can apply a function.
        /// </summary>
        private bool CanLaunchFunction(Enum function)
        {
            // Reads the cell for the current state and the given function. An int-backed enum's
            // GetHashCode is its integer value, so it indexes the column directly. Example: in
            // Configured, GetParameters maps to Configured and the result is true; in Running it
            // maps to Null and the result is false.
            return (this.allowedDtmFunctions[(int)currentState, function.GetHashCode()] != DtmState.Null);
        }
                   
        /// <summary>
        /// Dtm State have to be accesed by the distinct managers and must therefore be public.
        /// The state automatons must be private. The managers are declared friend by the dtm.
        /// as a consequence, in order to apply a new state, the managers can use this method    
        /// </summary>
        public bool ApplyNewStateFromDtmFunction(Enum transitionFunction)
        {
            bool hasStateChanged = false;
            // Returns true only when the table gives a state that is both different and not Null.
            // Example: Running with SetCommunication gives Configured and true; Configured with
            // GetParameters gives Configured and false; Running with GetParameters gives Null,
            // traces a wrong transition, keeps the state and returns false.
            DtmState state = this.allowedDtmFunctions[(int)currentState, transitionFunction.GetHashCode()];
            
            // These trace lines record each attempted transition with its source and target state.
            Trace.Write(
               " SC  ** STATE : Transition : " + Enum.GetName(typeof(DtmFunctions), transitionFunction));
            Trace.Write(" SC from : " + Enum.GetName(typeof(DtmState), currentState));
            Trace.WriteLine("SC to : " + Enum.GetName(typeof(DtmState), state));
            
            if (state != currentState)
            {
                if (state != DtmState.Null)
                {
                    hasStateChanged = true;
                    this.currentState = state;
                    
                }
                else
                {
                    Trace.WriteLine("SC Wrong Transition !");
                }
            }
            return hasStateChanged;
        }

        public bool ApplyNewDataSetStateFromFunction(Enum transitionFunction)
        {
            bool hasStateChanged = false;
            // Follows the same rule as the DTM state: a Null cell or an unchanged state leaves
            // currentDataSetState as it is and returns false.
            DataSetState state = this.dataSetStateAutomaton[(int)currentDataSetState, transitionFunction.GetHashCode()];
            if ((state != currentDataSetState) && (state != DataSetState.Null))
            {
                hasStateChanged = true;
                currentDataSetState = state;
            }
            return hasStateChanged;
        }

        public void NotifyOnlineStateChanged(Enum transitionFunction, string errorMessage)
        {
            // The old state is captured before the transition so the container can be told both
            // ends. Nothing is sent when the state stays the same.
            DtmState previousState = this.currentState;
            if (ApplyNewStateFromDtmFunction(transitionFunction))
            {
                DtmState newState = currentState;
                NotifyOnStateChanged(previousState, newState, errorMessage);
               
            }
        }

        /// <summary>
        /// Reports only four target states: GoingOnline, Online, GoingOffline and CommunicationSet.
        /// Each sends an XML transition buffer through IDtmEvents2 when the container offers that
        /// interface, and Online and CommunicationSet also send OnOnlineStateChanged true or false
        /// through IDtmEvents. Example: a failed connect sends previous goingonline, current
        /// communicationset, then online false. Container exceptions are swallowed, and the state
        /// was already changed before this runs.
        /// </summary>
        private void NotifyOnStateChanged(DtmState previousState, DtmState newState, string errorMessage)
        {
            string dtmStateBuffer = null;

            try // I use a try catch because COM is an external layer
            {
                switch (newState)
                {
                    case DtmState.GoingOnline:
                        if (this.dtmEvents2 != null)
                        {
                            dtmStateBuffer = CreateDtmStateBuffer(previousState, newState, errorMessage);
                            this.dtmEvents2.OnStateChanged(systemTag, dtmStateBuffer);
                        }
                        break;

                    case DtmState.Online:
                        if (this.dtmEvents2 != null)
                        {
                            dtmStateBuffer = CreateDtmStateBuffer(previousState, newState, errorMessage);
                            this.dtmEvents2.OnStateChanged(systemTag, dtmStateBuffer);
                        }
                        this.dtmEvents.OnOnlineStateChanged(systemTag, true);
                        break;

                    case DtmState.GoingOffline:
                        if (this.dtmEvents2 != null)
                        {
                            dtmStateBuffer = CreateDtmStateBuffer(previousState, newState, errorMessage);
                            this.dtmEvents2.OnStateChanged(systemTag, dtmStateBuffer);
                        }
                        break;

                    case DtmState.CommunicationSet:
                        if (this.dtmEvents2 != null)
                        {
                            dtmStateBuffer = CreateDtmStateBuffer(previousState, newState, errorMessage);
                            this.dtmEvents2.OnStateChanged(systemTag, dtmStateBuffer);
                        }
                        this.dtmEvents.OnOnlineStateChanged(systemTag, false);
                        break;

                    case DtmState.NewEnabled:

                        break;
                    default:
                        break;
                }
            }
            catch (System.ExecutionEngineException)
            {
                // External layer exception
            }
            catch (Exception)
            {
                // External layer exception
            }
        }

        public void FunctionAskToSave(DtmFunctions function)
        {
            // The function is stored before the container is asked to save, so the Save call that
            // follows can see why it was requested.
            this.currentDtmFunctionForSaving = function;
            this.fdtContainer.SaveRequest(systemTag);
        }

        private string CreateDtmStateBuffer(DtmState previousState, DtmState newState, string errorMessage)
        {
            // Builds an FDT DtmStateTransition document with lowercased state names, so
            // GoingOnline becomes goingonline. A non-empty errorMessage is read as XML and its
            // first CommunicationError element in the FDT data types namespace is copied in. If
            // reading that message throws, NotifyOnStateChanged's catch drops the whole
            // notification.
            StringBuilder buffer = new StringBuilder();
            XmlWriter xmlWriter = TechnologicalKernel.Shared.CommonTools.CreateXmlWriter(true, buffer);

            KeyValuePair<string, string> fdtDataTypesSchemaNamespace = new KeyValuePair<string, string>("fdt", "x-schema:FDTDataTypesSchema.xml");
            TechnologicalKernel.Shared.CommonTools.StartBuffer(xmlWriter, "FDT", "x-schema:DTMStateSchema.xml", new KeyValuePair<string, string>[] { fdtDataTypesSchemaNamespace });
            xmlWriter.WriteStartElement("DtmStateTransition");

            xmlWriter.WriteStartElement("PreviousState");
            xmlWriter.WriteAttributeString("dtmStateMachine", "x-schema:FDTDataTypesSchema.xml", Enum.GetName(typeof(DtmState), previousState).ToLower());
            xmlWriter.WriteEndElement();

            xmlWriter.WriteStartElement("CurrentState");
            xmlWriter.WriteAttributeString("dtmStateMachine", "x-schema:FDTDataTypesSchema.xml", Enum.GetName(typeof(DtmState), newState).ToLower());
            xmlWriter.WriteEndElement();

            if (!String.IsNullOrEmpty(errorMessage))
            {
                XmlReader errorBufferReader = TechnologicalKernel.Shared.CommonTools.CreateXmlReader(errorMessage, true, true, true, new string[0]);
                // When no CommunicationError element exists, ReadToFollowing leaves the reader at
                // the end of the input and WriteNode copies nothing.
                errorBufferReader.ReadToFollowing("CommunicationError", "x-schema:FDTDataTypesSchema.xml");
                xmlWriter.WriteNode(errorBufferReader, false);
            }

            xmlWriter.WriteEndElement();
            TechnologicalKernel.Shared.CommonTools.CloseBuffer(xmlWriter);

            return buffer.ToString();
        }

        private bool CanLaunchExternalService(string extService)
        {
            // Only whether the pair is listed matters here. The target state is applied after the
            // service has run.
            return this.allowedExtServices.ContainsKeys(currentState, extService);
        }

        private bool CanThrowEvent(string technoEvent)
        {
            return this.allowedEvents.ContainsKeys(currentState, technoEvent);
        }

        private bool ApplyNewStateFromEvent(string technoEvent)
        {
            // With the entries built in InitAllowedEvents, every event maps a state to itself, so
            // this returns false and leaves the state unchanged.
            bool hasStateChanged = false;
            if (allowedEvents.ContainsKeys(currentState, technoEvent))
            {
                DtmState state = allowedEvents[currentState, technoEvent];
                if (state != currentState)
                {
                    hasStateChanged = true;

                    currentState = state;
                }
            }
            return hasStateChanged;
        }

        private bool ApplyNewStateFromExtService(string extService)
        {
            bool hasStateChanged = false;
            // A pair that is not listed keeps the current state. Each listed service maps a state
            // to itself, so no change results from the entries built here.
            DtmState state = currentState;
            if (allowedExtServices.ContainsKeys(currentState, extService))
            {
                state = allowedExtServices[currentState, extService];
            }
            if (state != currentState)
            {
                hasStateChanged = true;

                currentState = state;
            }
            return hasStateChanged;
        }

        #endregion

        public void NotifyError(ErrorLevel errorLevel, string errorMessage)
        {
            // Forwards to coreManager, which exists only after Environment has run.
            coreManager.NotifyError(errorLevel, errorMessage);
        }

        private FdtDtmInterfaceManager GetExtServiceExecutor(string serviceId)
        {
            // Throws KeyNotFoundException for an unknown id. ExecuteExternalService turns that
            // into a SaveAndUnload error.
            FdtDtmInterfaceManager executor = null;
            if (this.extServiceExecutors.ContainsKey(serviceId))
            {
                executor = extServiceExecutors[serviceId];
            }
            else
            {
                throw new System.Collections.Generic.KeyNotFoundException("Cannot find the serviceId '"
                    + serviceId + "'.");
            }
            return executor;
        }

        private FdtDtmInterfaceManager GetEventExecutor(string eventId)
        {
            FdtDtmInterfaceManager executor;
            if (this.eventExecutors.ContainsKey(eventId))
            {
                executor = eventExecutors[eventId];
            }
            else
            {
                throw new System.Collections.Generic.KeyNotFoundException("Cannot find eventId '"
                    + eventId + "'.");
            }
            return executor;
        }

        public bool Config(string userInfo)
        {
            // Runs only in NewEnabled, Running, Configured and CommunicationSet. The user level
            // comes from the first FDTUserInformation element and gates SetParameters, import and
            // export; when that element is missing, the previous value stays. Every Config cell
            // maps a state to itself, so the transition never changes the state.
            bool configOk = CanLaunchFunction(DtmFunctions.Config);
            if (configOk)
            {
                XmlReader reader =  XmlReader.Create(new StringReader(userInfo));
                if (reader.ReadToFollowing("FDTUserInformation"))
                {
                    this.userLevel = reader.GetAttribute("userLevel");
                }

                configOk = this.coreManager.Config(userInfo);
                ApplyNewStateFromDtmFunction(DtmFunctions.Config);
            }
            return configOk;
        }       

        protected abstract string GetAppId();

        protected abstract object [] GetArchiveList();

        private void InstanciateManagers(string systemTag, IFdtContainer container, FdtDtmVersion fdtVersion)
        {
            // coreManager is created first and given the version values that LoadConfigFile read,
            // so that method must run before this one. The list order decides the order in which
            // the providers are set and cleared. InitEventsServiceExecutor runs last so the maps
            // hold the new instances. informationManager, unlike the other three, gets no
            // reference back to this object.
            this.coreManager = new CoreManager(container, systemTag, fdtVersion, this.filesManager, this);
            string supportedFdtDtmVersion = this.GetSupportedFdtDtmVersion();
            this.coreManager.SetSupportedFdtDtmVersion(supportedFdtDtmVersion);
            this.coreManager.SetSoftwareVersion(this.softwareVersion);
            
            this.functionManager = new FunctionsManager(container, systemTag, fdtVersion, this.filesManager, this);
            this.communicationManager = new CommunicationManager(container, systemTag, fdtVersion, this.filesManager, this);
            this.informationManager = new InformationManager(container, systemTag, fdtVersion, this.filesManager);

            this.managers = new List<FdtDtmInterfaceManager>();
            this.managers.Add(this.informationManager);
            this.managers.Add(this.coreManager);
            this.managers.Add(this.functionManager);
            this.managers.Add(this.communicationManager);
            this.InitEventsServiceExecutor();
        }

        public bool Environment(string systemTag, IFdtContainer container)
        {
            // Used by frames that call the first environment entry. The version is fixed at
            // 1.2.0.0.
            return this.SetEnvironment(DtmFunctions.Environment, systemTag, container, new FdtDtmVersion(1, 2, 0, 0));
        }

        public bool Environment2(string systemTag, IFdtContainer container, string frameInfo)
        {
            // The version is parsed from frameInfo. When frameInfo has no version element the
            // result is 0.0.0.0.
            return this.SetEnvironment(DtmFunctions.Environment2, systemTag, container, this.GetFdtVersionFromDTMEnvironmentSchema(frameInfo));
        }

        private bool SetEnvironment(DtmFunctions function, string systemTag, IFdtContainer container, FdtDtmVersion fdtVersion)
        {
            // Allowed from NewCreated, which leads to NewEnabled, and from ExistingCreated, which
            // leads to Running. The steps must stay in this order: container interfaces, config
            // file, managers, architecture layer, then the providers handed to the managers. An
            // instance created by Load initialises the layer from dataToLoad, and a new one
            // initialises it from scratch.
            bool environmentSet = CanLaunchFunction(function);
            if (environmentSet)
            {
                this.systemTag = systemTag;
                this.fdtContainer = container;
                this.dtmEvents = container as IDtmEvents;
                this.dtmEvents2 = container as IDtmEvents2;

                this.LoadConfigFile();
                this.InstanciateManagers(systemTag, container, fdtVersion);
                this.archiLayer = this.LoadAKByReflection();
                if (this.isLoaded)
                {
                    environmentSet = this.archiLayer.InitFromData(this, this.informationManager, this.dataToLoad, this.archiLayerPath);
                }
                else
                {
                    environmentSet = this.archiLayer.Initialize(this, this.informationManager, this.archiLayerPath);
                }
                // The handler is attached after initialisation, so updates raised during
                // Initialize or InitFromData do not reach OnArchitectureUpdated. PrepareToRelease
                // detaches it.
                this.archiLayer.ArchitectureUpdated += this.OnArchitectureUpdated;

                this.servicesProvider = this.archiLayer.GetServiceProvider();
                this.informationsProvider = this.archiLayer.GetInformationProvider();
                this.uiMessenger = this.archiLayer.GetUIMessengerProvider();
                // The same provider seen through IMessageExecutor. It is null when the provider
                // does not implement that interface.
                this.akMessenger = this.uiMessenger as IMessageExecutor;
                foreach (FdtDtmInterfaceManager manager in this.managers)
                {
                    manager.SetIntServicesProvider(this.servicesProvider);
                    manager.SetAKMessenger(this.akMessenger);
                }
                this.informationManager.SetInformationProvider(this.informationsProvider);

                ApplyNewStateFromDtmFunction(function);
            }
            return environmentSet;
        }

        // techno layer implementation ... 
        // also called by the ak since this method is exposed by techno layer interface        
        public void OnArchitectureUpdated()
        {
            // While load is true, layer updates are not reported. Load sets it, and SetLanguage
            // and PrepareToRelease clear it. Otherwise a parameter-changed notification starts on
            // a worker thread.
            if (!this.load)
            {
                CallOnParameterChanged();
            }
        }

        public string GetFunctions(string operationState)
        {
            string functions;
            // When the call is not allowed, an empty FDT element is returned, so the caller always
            // receives XML.
            if (this.CanLaunchFunction(DtmFunctions.GetFunctions))
            {
                functions = functionManager.GetFunctions(operationState);
            }
            else
            {
                functions = "<FDT/>";
            }

            return functions;
        }

        public bool InitNew(string deviceType)
        {
            // Allowed only in NewEnabled. The state moves to Running only when coreManager
            // succeeds, so a failed call can be repeated.
            bool okToConfig = CanLaunchFunction(DtmFunctions.InitNew);
            if (okToConfig)
            {
                okToConfig = this.coreManager.InitNew(deviceType);
                if (okToConfig)
                {
                    this.ApplyNewStateFromDtmFunction(DtmFunctions.InitNew);
                }
            }

            return okToConfig;
        }

        public bool InvokeFunctionRequest(string invokeId, string functionCall)
        {
            // There is no transition here, because every InvokeFunctionRequest cell maps a state
            // to itself.
            bool requestedScreen = this.CanLaunchFunction(DtmFunctions.InvokeFunctionRequest);
            if (requestedScreen)
            {
                requestedScreen = functionManager.InvokeFunctionRequest(invokeId, functionCall);
            }

            return requestedScreen;
        }

        public bool PrepareToDelete()
        {
            // coreManager is called only when the call is allowed, but both transitions are
            // attempted either way. From Configured the DTM goes to Destroyed and the data set to
            // Zombie; from other states the transitions change nothing.
            bool puttedInReadyToDelete = CanLaunchFunction(DtmFunctions.PrepareToDelete);
            if (puttedInReadyToDelete)
            {
                puttedInReadyToDelete = coreManager.PrepareToDelete();
            }
            ApplyNewStateFromDtmFunction(DtmFunctions.PrepareToDelete);
            ApplyNewDataSetStateFromFunction(DtmFunctions.PrepareToDelete);
            return puttedInReadyToDelete;
        }

        public bool PrepareToRelease()
        {
            lock (releaseDTMInProgressLocker)
            {
                // Inside the lock, it clears load, asks the container to save when unsaved changes
                // are flagged, releases and detaches the architecture layer, clears the providers
                // from every manager, and finally releases coreManager. The save is requested
                // before the layer is dropped, so a Save that runs during that request can still
                // read the layer's data.
                bool isRelease = CanLaunchFunction(DtmFunctions.PrepareToRelease);
                if (isRelease)
                {
                    this.load = false;

                    if (this.coreManager.SaveBeforeRelease)
                    {
                        this.fdtContainer.SaveRequest(systemTag);
                        // Clearing the flag keeps a later release from asking the container to
                        // save again.
                        this.coreManager.SaveBeforeRelease = false;
                    }

                    this.archiLayer.PrepareToRelease();
                    this.archiLayer.ArchitectureUpdated -= this.OnArchitectureUpdated;
                    this.archiLayer = null;
                    foreach (FdtDtmInterfaceManager manager in this.managers)
                    {
                        manager.SetIntServicesProvider(null);
                        manager.SetAKMessenger(null);


                    }

                    coreManager.PrepareToRelease();
                }
                // Moves NewEnabled or Configured to Zombie. In other states the release body was
                // skipped and the state stays.
                ApplyNewStateFromDtmFunction(DtmFunctions.PrepareToRelease);
                return isRelease;
            }
        }

        private bool isInPrepareToReleaseCommunication = false;
        public bool PrepareToReleaseCommunication()
        {
            // Allowed in Configured, CommunicationSet, GoingOnline, Online and GoingOffline, each
            // of which maps to itself. Exceptions are swallowed. If the manager call throws,
            // isPrepared keeps the true from the state check and that value is returned.
            bool isPrepared = CanLaunchFunction(DtmFunctions.PrepareToReleaseCommunication);
            try
            {
                if (isPrepared)
                {
                    isInPrepareToReleaseCommunication = true;
                    isPrepared = this.communicationManager.PrepareToReleaseCommunication();
                }
                if (isPrepared)
                {
                    ApplyNewStateFromDtmFunction(DtmFunctions.PrepareToReleaseCommunication);
                }
            }
            catch (Exception)
            {
                // if an exception came here, it is due to a closed or disposed connection to the KI
                // since we forcedly call a DisconnectMessage that the KI may not answer and this
                // throws an exception                
            }

            return isPrepared;
        }

        public bool IsInPrepareToReleaseCommunication
        {
            get{ return isInPrepareToReleaseCommunication; }
        }

        public StorageState CurrentStorageState
        {
            // Transient until Load or Save makes it Persistent. SetParameters returns it to
            // Transient, and while it is Transient OnParameterChanged sets SaveBeforeRelease.
            get
            {
                return currentStorageState;
            }
            set
            {
                currentStorageState = value;
            }
        }

        public bool HelpFilterSet
        {
            get; set;
        }

        public bool PrivateDialogEnabled(bool enabled)
        {
            // Allowed in NewCreated, NewEnabled, ExistingCreated and Running. The transition is
            // attempted whatever functionManager returned. From NewCreated it leads to NewEnabled
            // and from ExistingCreated to Running, just as Environment does.
            bool privateDialogEnabled = CanLaunchFunction(DtmFunctions.PrivateDialogEnabled);
            if (privateDialogEnabled)
            {
                privateDialogEnabled = this.functionManager.PrivateDialogEnabled(enabled);
            }
            ApplyNewStateFromDtmFunction(DtmFunctions.PrivateDialogEnabled);
            return privateDialogEnabled;
        }

        public bool ReleaseCommunication()
        {
            // On success two transitions run. ReleaseCommunication keeps the state, then
            // DisconnectRequest moves CommunicationSet to Configured. Online, GoingOnline and
            // GoingOffline have no DisconnectRequest cell, so they stay where they are.
            bool communicationReleased = CanLaunchFunction(DtmFunctions.ReleaseCommunication);
            if (communicationReleased)
            {
                communicationReleased = communicationManager.ReleaseCommunication();
            }
            if (communicationReleased)
            {
                ApplyNewStateFromDtmFunction(DtmFunctions.ReleaseCommunication);
                ApplyNewStateFromDtmFunction(DtmFunctions.DisconnectRequest);
            }

            return communicationReleased;
        }

        public bool SetCommunication(IFdtCommunication communication)
        {
            // Moves Running to Configured and leaves Configured as it is. The transition runs only
            // when the communication manager accepted the object.
            bool setCommunication = CanLaunchFunction(DtmFunctions.SetCommunication);
            if (setCommunication)
            {
                setCommunication = communicationManager.SetCommunication(communication);
                Trace.WriteLine("SC SetCommunication called and its result is " + setCommunication.ToString());
            }
            if (setCommunication)
            {
                ApplyNewStateFromDtmFunction(DtmFunctions.SetCommunication);
            }

            return setCommunication;
        }

        public bool SetLanguage(int languageId)
        {
            // translating is raised around the core call, so parameter changes raised while
            // retranslating are only marked as pending. Afterwards an instance created by Load
            // hands dataToLoad to the layer again, and load is cleared so later layer updates are
            // reported.
            bool languageSet = CanLaunchFunction(DtmFunctions.SetLanguage);
            if (languageSet)
            {
                translating = true;
                languageSet = coreManager.SetLanguage(languageId);
                translating = false;
                if (isLoaded)
                {
                    this.archiLayer.SetDataToLoad(dataToLoad);
                }
                load = false;
            }

            return languageSet;
        }

        private FdtDtmVersion GetFdtVersionFromDTMEnvironmentSchema(string frameInfo)
        {
            // Validates frameInfo against the DTMEnvironmentSchema in the data folder. Without an
            // fdtvers:FDTVersion element the version is 0.0.0.0. With one, all four attributes
            // must be present and numeric or int.Parse throws. Example: major="1" minor="2"
            // release="1" build="0" gives 1.2.1.0.
            string schemaPath = Path.Combine(filesManager.DataFolderAbsolutePath, "./Schemas/Interface_FDT_DTM/FdtDtmSpecification/DTMEnvironmentSchema.xsd");

            XmlReader reader = TechnologicalKernel.Shared.CommonTools.CreateXmlReader(true, frameInfo, true, true, true, schemaPath);

            // default version
            int major = 0;
            int minor = 0;
            int release = 0;
            int build = 0;

            if (reader.ReadToFollowing("fdtvers:FDTVersion"))
            {
                major = int.Parse(reader.GetAttribute("major"));
                minor = int.Parse(reader.GetAttribute("minor"));
                release = int.Parse(reader.GetAttribute("release"));
                build = int.Parse(reader.GetAttribute("build"));
            }

            return new FdtDtmVersion(major, minor, release, build);
        }

        public bool SetSystemGuiLabel(string systemGuiLabel)
        {
            // The transition is attempted whatever the label call returned. All SetSystemGuiLabel
            // cells map a state to itself.
            bool systemGuiLabelSet = CanLaunchFunction(DtmFunctions.SetSystemGuiLabel);
            if (systemGuiLabelSet)
            {
                systemGuiLabelSet = functionManager.SetSystemGuiLabel(systemGuiLabel);
            }
            ApplyNewStateFromDtmFunction(DtmFunctions.SetSystemGuiLabel);

            return systemGuiLabelSet;
        }

        public string GetActiveXGuid(string functionCall)
        {
            // Returns the subclass's ActiveX GUID only when the screen named in the function call
            // can be used. Otherwise, or when the call is not allowed, it returns an empty string.
            string activeXGuid = string.Empty;

            if (this.CanLaunchFunction(DtmFunctions.GetActiveXGuid))
            {
                HMIFunctionCall hmiFunctionCall = this.DecodeFunctionCall(functionCall);
                if (this.functionManager.LoadUseOfScreen(hmiFunctionCall.functionId))
                {
                    activeXGuid = this.GetActiveXGuid();
                }
            }
            return activeXGuid;
        }

        public string GetActiveXProgId(string functionCall)
        {
            // Works like GetActiveXGuid, except that this LoadUseOfScreen overload also reports a
            // UI size. That size is stored in HMIActiveX even when the screen could not be used.
            string activeXProgId = string.Empty;

            if (this.CanLaunchFunction(DtmFunctions.GetActiveXProgId))
            {
                HMIFunctionCall hmiFunctionCall = this.DecodeFunctionCall(functionCall);

                Size finalUiSize;
                if (this.functionManager.LoadUseOfScreen(hmiFunctionCall.functionId, out finalUiSize))
                {
                    activeXProgId = this.GetActiveXProgId();
                }

                HMIActiveX.height = finalUiSize.Height;
                HMIActiveX.width = finalUiSize.Width;

            }

            return activeXProgId;
        }

        public HMIFunctionCall DecodeFunctionCall(string fdtFunctionCall)
        {
            // Validates the call against DTMFunctionCallSchema and takes functionId and
            // operationPhase from the first FDTFunctionCall node, each looked up in its own
            // namespace. When no such node exists, or an attribute is absent, the matching field
            // is null.
            string fdtFunctionSchemaPath = Path.Combine(filesManager.DataFolderAbsolutePath, "./Schemas/Interface_FDT_DTM/FdtDtmSpecification/DTMFunctionCallSchema.xsd");
            XmlReader functionCallReader = TechnologicalKernel.Shared.CommonTools.CreateXmlReader(true, fdtFunctionCall, true, true, true, fdtFunctionSchemaPath);

            string functionId = null;
            string operationPhase = null;

            while (functionCallReader.Read())
            {
                if (functionCallReader.Name == "FDTFunctionCall")
                {                              
                    functionId = functionCallReader.GetAttribute("functionId", "x-schema:DTMFunctionsSchema.xml");
                    operationPhase = functionCallReader.GetAttribute("operationPhase", "x-schema:FDTOperationPhaseSchema.xml");
                    break;
                }
            }

            return new HMIFunctionCall(functionId, operationPhase);
        }

        public string GetDocumentation(string functionCall)
        {
            string documentation;   
            if (this.CanLaunchFunction(DtmFunctions.GetDocumentation))
            {
                // When informationManager has no DTM id, a fixed title is used so coreManager
                // always receives a non-null id.
                string dtmId = this.GetDtmID();
                if (dtmId == null) // I use this for debug, DtmId is NULL when I invoke the manager directly
                {
                    dtmId = "My title";
                }

                documentation = this.coreManager.GetDocumentation(dtmId);
                    
            }
            else
            {
                documentation = string.Empty;
            }

            return documentation;
        }

        public string GetInformation()
        {
            string information;
            // Allowed in Running, Configured, CommunicationSet, GoingOnline, Online and
            // GoingOffline. Other states get an empty string.
            if (CanLaunchFunction(DtmFunctions.GetInformation))
            {                
                information = coreManager.GetInformation();
            }
            else
            {
                information = string.Empty;
            }
            return information;
        }

        public string GetDeviceIdentificationInformation(string request, string protocolId)
        {
            string deviceResponse;
            // Allowed only in CommunicationSet, GoingOnline and Online. GoingOffline has no cell
            // for it.
            if (CanLaunchFunction(DtmFunctions.GetDeviceIdentificationInformation))
            {
                deviceResponse = this.communicationManager.GetDeviceIdentificationInformation(request, protocolId);
            }
            else
            {
                deviceResponse = string.Empty;
            }
            return deviceResponse;
        }

        public void GetClassID(out Guid pClassID)
        {
            // Reports a fixed class id, which is a different value from the Guid attribute on this
            // class.
            pClassID = new Guid("3f360919-92e6-4601-9223-d29c26683124");
        }

        public void InitNew()
        {
            //copy/empty working data folder and extract archive
            string appId = GetAppId();
            // The files manager is created before the state check because Environment later reads
            // its folders. When the subclass returns no archive list, a two-element default is
            // used: false, then "data.zip".
            object[] archiveList = GetArchiveList();
            if (archiveList == null)
            {
                archiveList = new object[2];
                archiveList[0] = false;
                archiveList[1] = "data.zip";
            }
            filesManager = new CommonTools.IO.FilesManager(appId, archiveList);


            // Up or Destroyed moves to NewCreated. isLoaded is cleared so Environment initialises
            // the layer without saved data.
            if (CanLaunchFunction(DtmFunctions.ComInitNew))
            {
                this.isLoaded = false;
                ApplyNewStateFromDtmFunction(DtmFunctions.ComInitNew);
            }
        }

        public void Load(UCOMIPropertyBag pPropBag, UCOMIErrorLog pErrorLog)
        {
            // load is set first, so architecture updates during loading are not reported. Unlike
            // InitNew(), a null archive list gets no default here.
            load = true;
            object objProp = null;
            string appId = GetAppId();
            object[] archiveList = GetArchiveList();
            filesManager = new CommonTools.IO.FilesManager(appId, archiveList);

            if (CanLaunchFunction(DtmFunctions.ComLoad))
            {
                pPropBag.Read(_SAVED_DATA_NAME, out objProp, pErrorLog);

                // Only a non-empty string is kept for Environment. Anything else reports a
                // FatalError, but the transitions below still run.
                if (!string.IsNullOrEmpty((string)objProp) && (objProp.GetType() == typeof(string)))
                {
                    this.dataToLoad = (string)objProp;
                    this.isLoaded = true;
                }
                else
                {
                    CoreManager._ThrowError(ErrorLevel.FatalError, "Unable to get saved data.");
                }

                // Up or Destroyed moves to ExistingCreated, the data set goes from Default to
                // AllDataLoaded, and storage becomes Persistent.
                ApplyNewStateFromDtmFunction(DtmFunctions.ComLoad);
                ApplyNewDataSetStateFromFunction(DtmFunctions.ComLoad);
                CurrentStorageState = StorageState.Persistent;
            }
        }

        /// <summary>
        /// Save the data in the property bag given in param. 
        /// </summary>
        /// <param name="pPropBag">Property bag used to store data. Can be null if fClearDirty param. is true.</param>
        /// <param name="fClearDirty">If true, set your object in Clean mode otherwise, leave it as is.</param>
        /// <param name="fSaveAllProperties">Used to know if properties you save must be all saved or not.</param>
        public void Save(UCOMIPropertyBag pPropBag, bool fClearDirty, bool fSaveAllProperties)
        {
            // Allowed in Configured, CommunicationSet, GoingOnline, Online and GoingOffline. It
            // writes the layer's data under DtmConfiguration, marks storage Persistent, and clears
            // SaveBeforeRelease so PrepareToRelease no longer asks for a save. fClearDirty and
            // fSaveAllProperties do not affect what is written.
            if (CanLaunchFunction(DtmFunctions.ComSave))
            {
                object objProp = archiLayer.GetDataToSave();

                pPropBag.Write(_SAVED_DATA_NAME, ref objProp);

                ApplyNewStateFromDtmFunction(DtmFunctions.ComSave);
                CurrentStorageState = StorageState.Persistent;
                coreManager.SaveBeforeRelease = false;
                // A save that FunctionAskToSave requested for an upload also unlocks the
                // container's data set. The request is then forgotten, so a later save does not
                // unlock again.
                if (this.currentDtmFunctionForSaving == DtmFunctions.UploadRequest)
                {
                    fdtContainer.UnlockDataSet(systemTag);
                    this.currentDtmFunctionForSaving = DtmFunctions.NoDtmFunction;
                }
            }
        }

        public string ExecuteExternalService(string serviceId, string arguments)
        {
            // get serviceExecutor
            FdtDtmInterfaceManager serviceExecutor = null;
            try
            {
                // The first of two checks: the id must have an executor. An unknown id reports
                // SaveAndUnload and returns an empty string before the state is looked at.
                serviceExecutor = GetExtServiceExecutor(serviceId);
            }
            catch (KeyNotFoundException)
            {
                CoreManager._ThrowError(ErrorLevel.SaveAndUnload, "Cannot get serviceExecutor for'" + serviceId + "' in the current state.");
                return "";
            }

            string serviceReturn;
            try // I use the try catch in order to pass external layer boudaries
            {
                // The second check: the current state must list the service. A successful call
                // applies the service's target state after it runs.
                if (CanLaunchExternalService(serviceId))
                {
                    serviceReturn = serviceExecutor.ExecuteExternalService(serviceId, arguments);
                    ApplyNewStateFromExtService(serviceId);
                }
                else
                {
                    CoreManager._ThrowError(ErrorLevel.SaveAndUnload, "Cannot launch service'" + serviceId + "' in the current state.");
                    serviceReturn = "";
                }
            }
            catch (IndexOutOfRangeException)
            {
                // An index error raised while running the service is reported the same way and
                // yields an empty string.
                serviceReturn = "";
                CoreManager._ThrowError(ErrorLevel.SaveAndUnload, "Cannot get the service or the service executor.");
            }

            return serviceReturn;
        }

        public void OnEvent(string eventId, string eventsArgs)
        {
            try
            {
                // The state is checked before the executor. An id allowed in the state but missing
                // from eventExecutors throws KeyNotFoundException, which is reported as
                // unsupported. The state update follows the handler, and any other exception
                // propagates to the caller.
                if (CanThrowEvent(eventId))
                {
                    GetEventExecutor(eventId).OnEvent(eventId, eventsArgs);
                    this.ApplyNewStateFromEvent(eventId);
                }
                else
                {
                    CoreManager._ThrowError(ErrorLevel.SaveAndUnload, "Cannot throw event :'" + eventId + "'");
                }
            }
            catch (KeyNotFoundException)
            {
                CoreManager._ThrowError(ErrorLevel.SaveAndUnload, "The event '" + eventId + "' is not supported.");
            }
        }

        public int SetFrameCallback(string DtmID, ICetFrame frameCallback)
        {
           // After storing the callback, it reads the PropertyList property and discards the
           // value. The returned code is that of SetFrameCallback alone.
           int result = informationManager.SetFrameCallback(DtmID, frameCallback);
           string dummy;
           informationManager.GetProperty("PropertyList", out dummy);
           return result;
        }

        public string GetDtmID()
        {
            // This and the property and subscription calls below forward straight to
            // informationManager without any state check.
            return informationManager.GetDtmID();
        }

        public ICetFrame GetCetFrame()
        {
            return informationManager.GetCetFrame();
        }

        public int GetProperty(string propID, out string value)
        {
            return informationManager.GetProperty(propID, out value);
        }

        public int Subscribe(string targetID, string propID, ICetEventable target)
        {
            return informationManager.Subscribe(targetID, propID, target);
        }

        public int Unsubscribe(string targetID, string propID)
        {
            return informationManager.Unsubscribe(targetID, propID);
        }

        public int Event(string sourceID, string eventID, string value)
        {
            return informationManager.Event(sourceID, eventID, value);
        }

        #region PackagerAccess

        public IScreenProvider GetScreenProvider()
        {
            // The function manager also serves as the screen provider.
            return functionManager;          
        }

        public CommonTools.IO.IFilesManager GetFilesManager()
        {
            return this.filesManager;
        }
        
        public IFdtChannelCollection GetChannels()
        {
            // Allowed in Configured, CommunicationSet, GoingOnline, Online and GoingOffline.
            // Otherwise null is returned.
            bool getChannelsOk = CanLaunchFunction(DtmFunctions.GetChannels);
            IFdtChannelCollection channels = null;
            if (getChannelsOk)
            {
                channels = communicationManager.GetChannels();
            }

            return channels;
        }

        /// <summary>
        /// Parameter-change callbacks from the container are accepted and have no effect.
        /// </summary>
        public void OnChildParameterChanged(string systemTag)
        {
        }

        public void OnParameterChanged(string systemTag, string parameter)
        {
        }

        public void OnLockDataSet(string systemTag, string userName)
        {
            // Only the lock itself is recorded. The user name is not kept.
            this.dataSetLockedByFdt = true;
        }

        public bool OnUnlockDataSet(string systemTag, string userName)
        {
            this.dataSetLockedByFdt = false;
            return true;
        }

        private bool dataSetLockedByFdt;

        public bool DataSetLockedByFdt
        {
            get { return dataSetLockedByFdt; }
        }

        public bool CancelAction(string invokeId)
        {
            bool cancelOK = false;
            if (CanLaunchFunction(DtmFunctions.CancelAction))
            {
                cancelOK = false;
            }
            else
            {
                this.coreManager.NotifyError(ErrorLevel.FatalError, "CancelAction not allowed, CurrentState :" + currentState);
            }

            return cancelOK;
        }

        public bool DownloadRequest(string invokeId, string parameterPath)
        {
            bool downloadOk = false;
            // Allowed in CommunicationSet, GoingOnline and Online. A refusal is reported as a
            // FatalError, while UploadRequest below only returns false.
            if (CanLaunchFunction(DtmFunctions.DownloadRequest))
            {
                downloadOk = communicationManager.DownloadRequest(invokeId, parameterPath);
            }
            else
            {
                this.coreManager.NotifyError(ErrorLevel.FatalError, "Download not allowed, CurrentState :" + currentState);
            }
            return downloadOk;
        }

        public bool UploadRequest(string invokeId, string parameterPath)
        {
            bool uploadOk = false;
            // Allowed in the same states as DownloadRequest.
            if (CanLaunchFunction(DtmFunctions.UploadRequest))
            {
                uploadOk = communicationManager.UploadRequest(invokeId, parameterPath);
            }

            return uploadOk;
        }

        public string GetParameters(string parameterPath)
        {
            try
            {
                // Builds an FDT parameter document: a root carrying dataSetState and storageState,
                // then coreManager's parameters, then connection info that uses the string
                // coreManager returned. Example: after Load with no edits the attributes are
                // allDataLoaded and persistent. A state that does not allow the call gets an empty
                // string.
                if (CanLaunchFunction(DtmFunctions.GetParameters))
                {
                    // While this flag is set, notification threads that start skip sending, so the
                    // container is not told of a change while the buffer is being built.
                    freezeOnParameterChangedEvent = true;
                    KeyValuePair<string, string> fdtDataTypesSchemaNamespace = new KeyValuePair<string, string>("fdt", "x-schema:FDTDataTypesSchema.xml");
                    StringBuilder buffer = new StringBuilder("");
                    XmlWriter xmlWriter = TechnologicalKernel.Shared.CommonTools.CreateXmlWriter(true, buffer);
                    TechnologicalKernel.Shared.CommonTools.StartBuffer(xmlWriter, "FDT", "x-schema:DTMParameterSchema.xml", new KeyValuePair<string, string>[] { fdtDataTypesSchemaNamespace });

                    xmlWriter.WriteAttributeString("dataSetState", "x-schema:FDTDataTypesSchema.xml", dataSetStateToString[currentDataSetState]);
                    xmlWriter.WriteAttributeString("storageState", "x-schema:FDTDataTypesSchema.xml", storageStateToString[CurrentStorageState]);

                    string uiNvRam = coreManager.AppendParametersBuffer(xmlWriter);
                    communicationManager.AppendNeededConnectionInfo(xmlWriter, uiNvRam);

                    TechnologicalKernel.Shared.CommonTools.CloseBuffer(xmlWriter);
                    freezeOnParameterChangedEvent = false;
                    // The successful buffer is cached. On any exception the cached copy is
                    // returned instead, and that copy is empty before the first success.
                    lastGetParametersChangedSent = buffer.ToString();
                    return lastGetParametersChangedSent;
                }
                return string.Empty;
            }
            catch (System.Exception)
            {
                return lastGetParametersChangedSent;
            }
            finally
            {
                // The finally clears the freeze even when building the buffer throws.
                freezeOnParameterChangedEvent = false;
            }
        }

        private string lastGetParametersChangedSent = string.Empty;

        public bool SetParameters(string parameterPath, string fdtXmlDocument)
        {
            bool isOK = false;

            // Needs a state that allows the call and a user level that is neither null nor
            // observer. On success it applies SetData, which moves Configured to CommunicationSet.
            // The data-set state, Transient storage and SaveBeforeRelease are set after every
            // attempt the user level permits, whatever its result. A refusal by state returns
            // false without any message.
            if (CanLaunchFunction(DtmFunctions.SetParameters))
            {
                if ((this.userLevel != null) && (this.userLevel != USER_LEVEL_OBSERVER))
                {
                    isOK = communicationManager.SetParameters(fdtXmlDocument);
                    if (isOK)
                    {
                        ApplyNewStateFromDtmFunction(DtmFunctions.SetData);
                    }
                    ApplyNewDataSetStateFromFunction(DtmFunctions.SetParameters);
                    CurrentStorageState = StorageState.Transient;
                    coreManager.SaveBeforeRelease = true;
                }

                // A failed write or a refused user level sends an error text to the container.
                // Exceptions from the container are swallowed.
                if (!isOK)
                {
                    try
                    {
                        this.dtmEvents.OnErrorMessage(systemTag, "SetParameters : argument buffer is not valid.");
                    }
                    catch (ExecutionEngineException)
                    {
                        // External layer exception
                    }
                    catch (Exception)
                    {
                        // External layer exception
                    }
                }
            }
            return isOK;
        }

        public bool Verify()
        {
            return true;
        }
        #endregion

        #region compare

        public bool InitCompare(string toCompareSystemTag)
        {
            // Starting and ending a comparison are handled by coreManager.
            return coreManager.InitCompare(toCompareSystemTag);
        }
        public bool ReleaseCompare()
        {
            return coreManager.ReleaseCompare();
        }
        bool IDtmDiagnosis.Compare()
        {
            // The explicit IDtmDiagnosis implementation returns coreManager's bool. The public
            // string Compare below returns the online comparison from communicationManager.
            return coreManager.Compare();
        }
        public string Compare()
        {
            return communicationManager.OnlineCompare();
        }
        #endregion
                
        #region DeviceMonitoring

        public string GetDeviceStatus()
        {
            return "";// operationnal status is a property of the protocol in FDT DTM V1.2
        }

        #endregion
       
        #region ImportExport

        private string GetImportExportFormat(UCOMIStream stream, string operationType, ref string format)
        {
            string commandMessage = string.Empty;
            // Starts from the default so that an empty domain id still yields a valid format.
            format = DEFAULT_IMPORT_EXPORT_FORMAT;
            
            string fdtDomainID = informationManager.GetFdtDomainId();
            
            if (!String.IsNullOrEmpty(fdtDomainID))
            {
                // When informationManager reports a domain, the format comes from that domain's
                // remote information under ImportExportFormat. An empty answer falls back to
                // DefaultFormat.
                format = informationManager.GetRemoteInformation(fdtDomainID, IMPORT_EXPORT_FORMAT);
            }
           
            if (String.IsNullOrEmpty(format))
            {
                format = DEFAULT_IMPORT_EXPORT_FORMAT;
            }
           
            // Only imports read the stream. coreManager.GetImportFormat returns the data and may
            // change the format through ref, while exports get an empty string and an untouched
            // stream.
            if (operationType == "Import")
            {
                commandMessage = coreManager.GetImportFormat(stream, ref format);
            }
            return commandMessage;
        }

        public bool Import(UCOMIStream stream)
        {
            // A null stream returns false. The data read from the stream goes to the layer for
            // DefaultFormat and to coreManager, with the format name, for any other format.
            bool imported = false;
            if (stream != null)
            {
                string format = null;
                string commandMessage = GetImportExportFormat(stream, "Import", ref format);

                if (format == DEFAULT_IMPORT_EXPORT_FORMAT)
                {
                    imported = this.ImportStd(format, commandMessage);
                }
                else
                {
                    imported = this.ImportCustom(format, commandMessage);
                }
                
            }            
            return imported;
        }

        private bool ImportStd(string fileFormat, string importedData)
        {
            bool canImport = false;
            bool importOk = false;

            // Requires a non-observer user level, a state that permits ComSave, and an instance
            // that was not created by Load. Otherwise the result is false.
            if ((this.userLevel != null) && (this.userLevel != USER_LEVEL_OBSERVER))
            {
                canImport = CanLaunchFunction(DtmFunctions.ComSave);
                if (canImport)
                {

                    if (!this.isLoaded)
                    {
                        importOk = this.archiLayer.SetDataToLoad(importedData);
                    }
                }
            }
            return importOk;
        }

        private bool ImportCustom(string fileFormat, string dataToImport)
        {
            // Custom formats go to coreManager together with their format name.
            return coreManager.Import(dataToImport, fileFormat);
        }

        public bool Export(UCOMIStream stream)
        {
            // A null stream returns false. Otherwise the format decides between the layer's data
            // and coreManager, as for import.
            bool exportOk = false;
            if (stream != null)
            {
                string format = null;
                string unusedData = GetImportExportFormat(stream, "Export", ref format);

                if (format == DEFAULT_IMPORT_EXPORT_FORMAT)
                {
                    exportOk = this.ExportStd(stream);
                }
                else
                {
                    exportOk = this.ExportCustom(format, stream);
                }                
            }
            return exportOk;
        }

        private bool ExportStd(UCOMIStream stream)
        {
            bool exported = false;
            bool canExport = false;

            // Uses the same user-level and state gates as ImportStd, without the isLoaded check.
            // It writes the layer's data as UTF-8 bytes in a single Write, passing a null pointer
            // for the written count, so the result does not depend on how many bytes were taken.
            if ((this.userLevel != null) && (this.userLevel != USER_LEVEL_OBSERVER))
            {
                canExport = CanLaunchFunction(DtmFunctions.ComSave);
                if (canExport)
                {
                    string dataToExport = archiLayer.GetDataToSave();
                    byte[] buffer = UTF8Encoding.UTF8.GetBytes(dataToExport);
                    stream.Write(buffer, buffer.Length, System.IntPtr.Zero);
                    exported = true;
                }
            }
            return exported;
        }

        private bool ExportCustom(string fileFormat, UCOMIStream stream)
        {
            // Custom formats are written by coreManager.
            return coreManager.Export(stream, fileFormat);
        }
        #endregion
                
        #region DTMApplication
        public bool StartApplication(string invokeId, string functionCall, string windowTitle)
        {
            bool isStarted = false;

            // Returns true when the call contains an FDTFunctionCall element, whatever
            // functionManager does with it. Input that is not XML makes the reader throw.
            XmlReader fctCallReader = XmlReader.Create(new StringReader(functionCall));

            if (fctCallReader.ReadToFollowing("FDTFunctionCall"))
            {
                isStarted = true;
                functionManager.StartApplication(invokeId, functionCall, windowTitle);
            }

            return isStarted;
        }

        public bool ExitApplication(string invokeId)
        {
            // Ending an application is handled entirely by the function manager.
            return functionManager.ExitApplication(invokeId);
        }

        public bool CancelRequest(string invokeId)
        {
            return true;
        }

        #endregion

        #region ItemList       
       
        public void ItemListRequest(string invokeId)
        {
            
            // The answer is sent on a separate thread, never inline, and it is always an empty
            // item list.
            Thread anAsyncOperation = new Thread(new ParameterizedThreadStart(this.ItemListResponse));
            anAsyncOperation.Start(invokeId);
        }

        /// <summary>
        /// The container must implement IDtmSingleDeviceDataAccessEvents, otherwise the cast throws
        /// on the worker thread.
        /// </summary>
        private void ItemListResponse(object invokeId)
        {
            ((IDtmSingleDeviceDataAccessEvents)fdtContainer).OnItemListResponse((string)invokeId, "<FDT xmlns=\"x-schema:DTMItemListSchema.xml\" xmlns:fdt=\"x-schema:FDTDataTypesSchema.xml\"><DtmItemInfoList/></FDT>");
        }

        public void ReadRequest(string invokeId, string itemSelectionList)
        {
            // unsupported
        }

        
        public void WriteRequest(string invokeId, string itemList)
        {
            // unsupported
        }

        public string GetItemList()
        {
            Trace.Write("IDtmSingleInstanceDataAccess:: GetItemList() called");
            // by default, if there is not possibility to get an item 
            string itemListBuffer = "<FDT xmlns=\"x-schema:DTMItemListSchema.xml\" xmlns:fdt=\"x-schema:FDTDataTypesSchema.xml\"><DtmItemInfoList/></FDT>";
            Trace.WriteLine("IDtmSingleInstanceDataAccess.GetItemList called.");
            
            // The answer comes from the layer's ManageItemListService with "Get". The first result
            // is used when present; if it is not a string, "as" makes the buffer null.
            object[] result = servicesProvider.ExecuteInternalService("ManageItemListService", new object[] { "Get" });
            if ((result != null) && (result.Length  > 0))
            {
                itemListBuffer = result[0] as string;
                Trace.Write("IDtmSingleInstanceDataAccess:: GetItemList() Return ItemList: " + itemListBuffer );
            }

            return itemListBuffer;
        }

        public string Read(string itemSelectionList)
        {          
            Trace.WriteLine("IDtmSingleInstanceDataAccess::Read : itemSelectionList: " + itemSelectionList);
            // if there is no possibility to read the information 
            string readBuffer = string.Empty;

            // Uses the same service with "Read" and the selection. An empty string is returned
            // when nothing comes back.
            object[] readResult = servicesProvider.ExecuteInternalService("ManageItemListService", "Read", itemSelectionList);
            if ((readResult != null) && (readResult.Length > 0))
            {
                readBuffer = readResult[0] as string;
                Trace.WriteLine("IDtmSingleInstanceDataAccess::Read :Return value: " + readBuffer);
            }

            return readBuffer;        
        }
       
        public string Write(string itemList)
        {
            Trace.Write("IDtmSingleInstanceDataAccess:Write : ItemList:" + itemList);
            // if there is no possibility to read the information 
            string resultBuffer = string.Empty;

            // Uses the same service with "Write". The first result is taken as a string, or null
            // if it is not one.
            object[] writeResult = servicesProvider.ExecuteInternalService("ManageItemListService", "Write", itemList);
            if ((writeResult != null) && (writeResult.Length > 0))
            {
                resultBuffer = writeResult[0] as string;
            }
            return resultBuffer;
        }

        #endregion

        #region OnParameterChanged

        /// <summary>
        /// Written by GetParameters and read by notification threads, hence volatile.
        /// </summary>
        volatile bool freezeOnParameterChangedEvent = false;
        /// <summary>
        /// Set when a notification is held back during upload or translation.
        /// FlushOnParameterChanged sends it later and clears it.
        /// </summary>
        private bool pendingOnParameterChanged;

        public void FlushOnParameterChanged()
        {
            // Sends a held-back notification, or one whenever unsaved changes are flagged.
            if (pendingOnParameterChanged || coreManager.SaveBeforeRelease)
            {
                CallOnParameterChanged();
                pendingOnParameterChanged = false;
            }
        }


        /// <summary>
        /// Set by SetLanguage around retranslation. Public so that other code can read or set it.
        /// </summary>
        public bool translating = false;
        /// <summary>
        /// Set by Load and cleared by SetLanguage and PrepareToRelease. It suppresses
        /// OnArchitectureUpdated, unlike isLoaded, which records where the data came from.
        /// </summary>
        private bool load = false;

        public void CallOnParameterChanged()
        {
            // Each call starts its own named thread, so notifications leave the caller's thread
            // and can overlap. The lock in OnParameterChanged sends them one at a time.
            if (!uploading && !translating)
            {
                Thread aThread = new Thread(new ParameterizedThreadStart(OnParameterChanged));
                aThread.Name = "OnParameterChanged";
                aThread.Start();
            }
            else
            {
                pendingOnParameterChanged = true;
            }
        }

        private object paramChangedNotifySyncObject = new object();

        private void OnParameterChanged(object parameterPath)
        {
            // Skipped while GetParameters builds a buffer, and in states other than Running,
            // Configured, CommunicationSet, GoingOnline, Online and GoingOffline. Inside the lock
            // it tells the container that parameters changed, with an empty path. While storage is
            // still Transient it also flags that a save is needed before release, and container
            // exceptions are swallowed.
            if (!freezeOnParameterChangedEvent && CanThrowEvent("OnParameterChanged"))
            {
                try
                {
                    lock (paramChangedNotifySyncObject)
                    {
                        dtmEvents.OnParameterChanged(systemTag, string.Empty);
                        if (this.CurrentStorageState == StorageState.Transient)
                        {
                            coreManager.SaveBeforeRelease = true;
                        }
                    }
                }
                catch (ExecutionEngineException)
                {
                    // External layer exception
                }
                catch (Exception)
                {
                    // External layer exception
                }
            }
        }

        #endregion

        #region IDtmComparable

        public string GetDataToCompare()
        {            
            // Instance data for comparison comes from the layer's GetInstanceData service.
            return servicesProvider.ExecuteInternalService("GetInstanceData", "");
        }

        public bool CompareData(string dataToCompare)
        {
            bool result = false;
            // TryParse accepts "true" in any letter case. Any other answer, or null, leaves the
            // result false.
            string comparionResult = servicesProvider.ExecuteInternalService("CompareInstanceData", dataToCompare);

            if (comparionResult != null)
            {
                Boolean.TryParse(comparionResult, out result);
            }

            return result;
        }

        #endregion

        #region WSDtm

        public void OnAbort(string communicationReference)
        {
            // channels are not supported in FDT DTM 1.2
            throw new NotSupportedException();
        }


        public void OnConnectResponse(string invokeId, string response)
        {
            // connecting is not supported in FDT DTM 1.2
            throw new NotSupportedException();
        }

        public void OnDisconnectResponse(string invokeId, string response)
        {
            // Disconnecting is not supported in FDT DTM 1.2
            throw new NotSupportedException();
        }

        public void OnTransactionResponse(string invokeId, string response)
        {
            // transaction is not supported in FDT DTM 1.2
            throw new NotSupportedException();
        }
        
        #endregion

        #region IHMEntryPoint

        public IAsyncResult BeginSendMessages(IDTMUIMessaging.UiComRequestMessage[] comRequests,
              IDTMUIMessaging.ProgressCallback progress, bool callbackSendCompleteIsNeeded, object asyncState)
        {
            
            // Each COM request is deserialized into the layer's request type. The completion
            // callback is attached only when the caller asks for it.
            KernelInterfaces.Techno.UiRequestMessage[] requestMessages = new KernelInterfaces.Techno.UiRequestMessage[comRequests.Length];
            AsyncCallback callbackSendCompleteDelegate = null;
            if (callbackSendCompleteIsNeeded)
            {
                callbackSendCompleteDelegate = NotifyWhenAsyncMessageExecutionFinish;
            }

            for (ushort i = 0; i < requestMessages.Length; i++)
            {
                requestMessages[i] = (KernelInterfaces.Techno.UiRequestMessage)comRequests[i].Deserialize();
            }
            // asyncState travels to the layer unchanged. NotifyWhenAsyncMessageExecutionFinish
            // later reads it as the callback messenger's id string, so when a callback is
            // requested it must be that string.
            return uiMessenger.BeginSendMessages(requestMessages, callbackSendCompleteDelegate, asyncState);
        }

        public void CancelSendMessages(IAsyncResult asyncResult)
        {
            uiMessenger.CancelSendMessages(asyncResult);
        }

        public void EndSendMessages(IAsyncResult asyncResult, out IDTMUIMessaging.IUIComMessage[] pComResponses)
        {
            
            // A null answer from the layer becomes an empty array, so callers never receive null.
            // Otherwise each response is wrapped one to one.
            KernelInterfaces.Techno.UiResponseMessage[] responses = uiMessenger.EndSendMessages(asyncResult);
            
            if (responses == null)
            {
                pComResponses = new IDTMUIMessaging.UiComResponseMessage[0];
            }
            else
            {
                pComResponses = new IDTMUIMessaging.UiComResponseMessage[responses.Length];

                for (ushort i = 0; i < responses.Length; i++)
                {
                    pComResponses[i] = new IDTMUIMessaging.UiComResponseMessage(responses[i]);
                }
            }
        }

        private object listLockObj = new object();

        public void RegisterUICallbackMessaging(IDTMUIMessaging.IDtmUICallbackMessaging callbackMessaging)
        {
            // The check and the add run under one lock, so an Id is stored at most once.
            // Registering again with a known Id is ignored and keeps the first object.
            lock (listLockObj)
            {
                if (!this.uiCallbackMessengerList.ContainsKey(callbackMessaging.Id))
                {
                    this.uiCallbackMessengerList.Add(callbackMessaging.Id, callbackMessaging);
                }
            }
        }

        public void RegisterNoComUICallbackMessaging(KernelInterfaces.Techno.INoComUICallBackMessaging noComUICallBackMessaging)
        {
            // Follows the same rule for non-COM receivers: the first registration with a given Id
            // wins.
            lock (listLockObj)
            {
                if (!this.uiCallbackNoComMessengerList.ContainsKey(noComUICallBackMessaging.Id))
                {
                    this.uiCallbackNoComMessengerList.Add(noComUICallBackMessaging.Id, noComUICallBackMessaging);
                }
            }
        }

        public void UnRegisterUICallbackMessaging(IDTMUIMessaging.IDtmUICallbackMessaging callbackMessaging)
        {
            // Removal goes by Id, so any object carrying the same Id removes the stored one.
            lock (listLockObj)
            {
                if (this.uiCallbackMessengerList.ContainsKey(callbackMessaging.Id))
                {
                    this.uiCallbackMessengerList.Remove(callbackMessaging.Id);
                }
            }
        }
        public void UnregisterNoComUICallbackMessaging(KernelInterfaces.Techno.INoComUICallBackMessaging noComUICallBackMessaging)
        {
            lock (listLockObj)
            {
                if (this.uiCallbackNoComMessengerList.ContainsKey(noComUICallBackMessaging.Id))
                {
                    this.uiCallbackNoComMessengerList.Remove(noComUICallBackMessaging.Id);
                }
            }
        }

        /// <summary>
        /// This method is called by the ak, to indicate that an asynchrone ui event has just occured in a screen.
        /// </summary>
        /// <param name="eventMessages"></param>
        public void OnEventMessagesOccured(KernelInterfaces.Techno.UiEventMessage[] eventMessages)
        {
            // Converts every event for COM and broadcasts it to each registered COM messenger. A
            // messenger that throws is skipped and the rest still get the events. Non-COM
            // receivers are used only when the outer block throws, such as when converting an
            // event fails. They get the original messages, and their exceptions are not caught
            // here.
            IDTMUIMessaging.UIComMessage[] eventComMessages = new IDTMUIMessaging.UIComMessage[eventMessages.Length];
            try
            {
                for (ushort i = 0; i < eventComMessages.Length; i++)
                {
                    eventComMessages[i] = new IDTMUIMessaging.UIComMessage(eventMessages[i]);
                }
                foreach (KeyValuePair<string, IDTMUIMessaging.IDtmUICallbackMessaging> callbackMessenger in this.uiCallbackMessengerList)
                {
                    try
                    {
                        if (callbackMessenger.Value != null)
                        {
                            callbackMessenger.Value.DtmEventOccured(eventComMessages);
                        }
                    }
                    catch (Exception)
                    {
                        // not necessary to unregister automatically the callback messenger, since it will return an exception that
                        // indicate the client is not connected anymore.
                    }
                }
            }
            //Not supposed to support IDTMUIMessaging
            catch (Exception)
            {
                foreach (KeyValuePair<string, KernelInterfaces.Techno.INoComUICallBackMessaging> noComCallbackMessenger in this.uiCallbackNoComMessengerList)
                {
                    if (noComCallbackMessenger.Value != null)
                    {
                        noComCallbackMessenger.Value.DtmNoComEventOccured(eventMessages);
                    }
                    // not necessary to unregister automatically the callback messenger, since it will return an exception that
                    // indicate the client is not connected anymore.
                }

                
            }

            
        }

        // this method will forward the async response messages to the appropriate callback messenger that sent the messages.
        private void NotifyWhenAsyncMessageExecutionFinish(IAsyncResult asyncResult)
        {
            // Layer callback when a send finishes. It expects the layer's CustomAsyncResult and an
            // AsyncState holding the sender's messenger id. It wraps the responses and that id
            // into one response event and sends it to every registered COM messenger, each of
            // which can recognise its own id.
            if (asyncResult != null)
            {
                ArchitectureLayer.Messages.CustomAsyncResult msgAsyncRslt = (ArchitectureLayer.Messages.CustomAsyncResult)asyncResult;

                try
                {
                    KernelInterfaces.Techno.UiResponseMessage[] uiResponses = (KernelInterfaces.Techno.UiResponseMessage[])msgAsyncRslt.Result;

                    string callbackMessengerId = (string)asyncResult.AsyncState;


                    IDTMUIMessaging.IUIComMessage asyncResponseMessage = new IDTMUIMessaging.UIComMessage(new UIDtmAsyncResponseEvent("NotUse", callbackMessengerId, uiResponses));

                    foreach (KeyValuePair<string, IDTMUIMessaging.IDtmUICallbackMessaging> callbackMessenger in this.uiCallbackMessengerList)
                    {
                        try
                        {
                            if (callbackMessenger.Value != null)
                            {
                                callbackMessenger.Value.DtmAsynchronousResponseOccured(asyncResponseMessage);
                            }
                        }
                        catch (Exception)
                        {
                            // not necessary to unregister automatically the callback messenger, since it will return an exception that
                            // indicate the client is not connected anymore.
                        }

                    }
                }
                catch (Exception)
                {
                    
                }
                
                // if the ak return an exception, don't deal with with it otherwise, it break the whole process (the akMessenger)
            }


        }

        public IAsyncResult BeginSendNoComMessages(KernelInterfaces.Techno.UiRequestMessage[] requests)
        {
            // The non-COM path passes no callback and no state, so the caller must collect
            // completion with EndSendNoComMessages.
            return uiMessenger.BeginSendMessages(requests, null, null);
        }

        public KernelInterfaces.Techno.UiResponseMessage[] EndSendNoComMessages(IAsyncResult asyncResult)
        {
             // Unlike EndSendMessages, the layer's array is returned as it is, null included.
             return uiMessenger.EndSendMessages(asyncResult);
        }

        #endregion


        #region ICetControlDtmCore Members

        public void GetLastModification(out string pbstrXmlModification, out bool pbRet)
        {
            // pbRet is always true. The modification text comes from coreManager.
            pbstrXmlModification = coreManager.GetLastModification();
            pbRet = true;
        }

        public void OnChildValidateModification(string bstrSystemTag, string bstrXmlModification, out bool pbRet)
        {
            // Dtm is not a parent dtm
            pbRet = false;
        }

        #endregion

        #region ICetControlDtmCore2 Members

        public void GetControlInterfaceDescription(out string pbstrXmlControlInterfaceDescription, out bool pbRet)
        {
            // A fixed description advertising a single profile. pbRet is always true.
            string bstrXmlControlInterfaceDescription =
                "<?xml version='1.0' encoding='UTF-8'?>\r\n"
                +"                <CetControlInterfaceDescription xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance' xsi:noNamespaceSchemaLocation='CetControlInterfaceDescription.xsd' version='1.0'>\r\n"
                +"                <Version minor='0' major='2' release='0' build='0' humanReadable='V2.0'/>\r\n"
                +"                <ProfileSupported>\r\n"
                +"                <Profile id='1' name='DID profile'/>\r\n"
                +"                </ProfileSupported>\r\n"
                +"                </CetControlInterfaceDescription>";
            pbstrXmlControlInterfaceDescription = bstrXmlControlInterfaceDescription;
            pbRet = true;
        }

        public void GetControlParameters(string bstrParameterPath, out string pbstrXmlControlParameter, out bool pbRet)
        {
            // Control parameters are read through the layer's GetControlParameters service. pbRet
            // is true whatever the service returned.
            pbstrXmlControlParameter = servicesProvider.ExecuteInternalService ("GetControlParameters", "");
            pbRet = true;
        }

        public void SetControlParameters(string bstrXmlControlParameter, out bool pbRet)
        {
            // The XML is passed to the layer's SetControlParameters service. Its result is
            // discarded and pbRet is always true.
            servicesProvider.ExecuteInternalService("SetControlParameters", bstrXmlControlParameter);
            pbRet = true;
        }

        #endregion
    }
}
