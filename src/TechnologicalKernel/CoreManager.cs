/*
 * Connects an FDT frame application (the IFdtContainer given to the constructor) with the internal
 * services provider. Calls from the FDT side, such as device initialisation, configuration,
 * information queries, import/export, language selection and instance comparison, are turned into
 * XML argument buffers. These buffers are sent as internal services, and the named attributes of
 * the XML replies are parsed. Values are translated between the two sides by a
 * CoreDtmDataConvertor created in the constructor. Device-description replies are fetched once and
 * cached by SetDtmDeviceType, which the information and parameter methods call first. Events given
 * to OnEvent are forwarded either to the frame's IDtmEvents or to the DtmWrapper's storage state.
 */
using System;
using System.Xml;
using TechnologicalKernel.Shared;
using Jigfdt.Fdt100;
using System.Text;
using KernelInterfaces.Architecture;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using CommonTools.IO;
using TechnologicalKernel.DtmCore;
using System.Diagnostics;

namespace TechnologicalKernel
{
  /// <summary>
  /// Relies on the base class for fdt, systemTag, filesManager, the convertor field and
  /// servicesProvider. Most methods here need servicesProvider to have been set through
  /// SetIntServicesProvider first.
  /// </summary>
  internal class CoreManager : FdtDtmInterfaceManager
  {
    #region Member Variables
    /// <summary>
    /// Stays null until SetSupportedFdtDtmVersion is called, and is passed as it stands into
    /// GetInformation. softwareVersion works the same way through SetSoftwareVersion and also feeds
    /// GetDocumentation.
    /// </summary>
    private string supportedFdtVersion;
    private string softwareVersion;

    /// <summary>
    /// These cached service replies use null to mean "not fetched yet". SetDtmDeviceType fills each
    /// one on first use and never refreshes it afterwards, so an empty-string reply is kept as it
    /// is.
    /// </summary>
    private string currentDeviceInfo;
    private string currentHelpInfo;
    private string currentSupportedDataVersion;
    private string currentSupportedLanguages;
    private string currentSupportedProtocols;
    private string currentEDSFile;
    /// <summary>
    /// Set to true by OnEvent when a SaveRequest event asks for a deferred save rather than an
    /// immediate one.
    /// </summary>
    private bool saveBeforeRelease;
    
    // Argument names of the import/export services
    private const string IMPORT_EXPORT_FORMATID_ARGS = "formatId";

    //Device Internal attributes in Fdt Layer
    private DtmWrapper wrapper; 
    /// <summary>
    /// The other DTM is held from a successful InitCompare until ReleaseCompare. Its tag is kept so
    /// that ReleaseCompare can hand it back to the topology.
    /// </summary>
    private IDtm dtmToCompare;
    private string dtmToCompareSystemTag;
    /// <summary>
    /// Filled lazily by the FdtTopology property.
    /// </summary>
    private IFdtTopology fdtTopology;

    #endregion

    public CoreManager(IFdtContainer fdt, string systemTag, FdtDtmVersion fdtVersion,
                       FilesManager filesManagerToUse, DtmWrapper dtmWrapper) :
      base(fdt, systemTag, fdtVersion, filesManagerToUse) {
      // The convertor must exist before any FromFdtDtmToPS3 or FromPS3ToFdtDtm call below.
      // AppendParametersBuffer depends on it being exactly this type.
      fdtDtmDataConvertor = new CoreDtmDataConvertor(filesManagerToUse, systemTag);
      SaveBeforeRelease = false;
      wrapper = dtmWrapper;
    }

    #region Properties

    public bool SaveBeforeRelease {
      get { return saveBeforeRelease; }
      set { saveBeforeRelease = value; }
    }

    /// <summary>
    /// The cast result is cached only when it is non-null. If fdt does not implement IFdtTopology,
    /// every access retries the cast and returns null, and the comparison methods then report
    /// false.
    /// </summary>
    private IFdtTopology FdtTopology {
      get {
        if (fdtTopology == null)
          fdtTopology = fdt as IFdtTopology;
        return fdtTopology;
      }
    }

    #endregion

    /// <summary>
    /// The device type is converted with the DeviceInfo format and sent as SetDeviceInfo, and the
    /// reply's "accepted" attribute is returned. The result is false when no provider is set, when
    /// conversion yields null or empty, or when any exception occurs, including a reply whose
    /// attribute is not a boolean. The last two cases are also traced.
    /// </summary>
    public bool InitNew(string deviceType) {

      if (servicesProvider != null) {

        List<string> inputValues = new List<string>();
        inputValues.Add(deviceType);

        try {
        string converted = fdtDtmDataConvertor.
          FromFdtDtmToPS3(inputValues, CoreFormatId.DeviceInfo);
        if (!string.IsNullOrEmpty(converted)) {
          string result = SendInternalService(
            "SetDeviceInfo", converted);
          // The reply is read against a schema file resolved under the data folder. bool.Parse
          // accepts "true" or "false" in any letter case; any other value throws, which the catch
          // below turns into false.
          return bool.Parse(Shared.CommonTools.
            GetAttributeValueOfFollowing(filesManager, result,
            System.IO.Path.Combine(filesManager.DataFolderAbsolutePath,
            "./data/Schemas/DtmFmk/Interface_DD_TL/DDTechnoInt/Services/Internal/App/SetDeviceInfoRet.xsd"),
            "SetDeviceInfoRet", "accepted"));
        }
        else {
          _ThrowError(ErrorLevel.SaveAndUnload, "Cannot parse the return value of the 'SetDeviceInfo'");
          return false;
        }
        }
        catch (Exception) {
          _ThrowError(ErrorLevel.SaveAndUnload, "Cannot parse the return value of the 'SetDeviceInfo'");
          return false;
        }
      }
      return false;
    }

    /// <summary>
    /// Follows the same pattern as InitNew, with the UserInfo format, the SetUserInfo service and
    /// the "successed" attribute. An empty reply returns false without tracing anything.
    /// </summary>
    public bool Config(string userInfo) {

      bool success = false;
      string converted;

      if (servicesProvider != null) {

        List<string> inputValues = new List<string>();
        inputValues.Add(userInfo);

        try {
          converted = fdtDtmDataConvertor.
            FromFdtDtmToPS3(inputValues, CoreFormatId.UserInfo);
          if (!string.IsNullOrEmpty(converted)) {
            string result = SendInternalService(
              "SetUserInfo", converted);
            if (!string.IsNullOrEmpty(result)) {
              success = bool.Parse(Shared.CommonTools.
                GetAttributeValueOfFollowing(filesManager, result,
                System.IO.Path.Combine(filesManager.DataFolderAbsolutePath,
              "./data/Schemas/DtmFmk/Interface_DD_TL/DDTechnoInt/Services/Internal/App/SetUserInfoRet.xsd"),
                              "SetUserInfoRet", "successed"));
            }
          }
        }
        catch (Exception) {
          _ThrowError(ErrorLevel.SaveAndUnload, "Cannot parse the return value of the 'SetDeviceInfo'");
          success = false;
        }
      }
      return success;
    }

    /// <summary>
    /// The cast sits outside the try block, so fdt is expected to implement IDtmEvents. Anything
    /// the frame throws from the callback is swallowed, so releasing always continues.
    /// </summary>
    public void PrepareToRelease() {

      IDtmEvents dtmEvents = (IDtmEvents)fdt;
      try {
        dtmEvents.OnPreparedToRelease(systemTag);
      }
      catch (System.ExecutionEngineException) {
        // FDT implementation lacks the "OnPreparedToRelease" implmentation
      }
      catch (Exception)
      { }
    }

    public bool PrepareToDelete() {
      return true;
    }

    /// <summary>
    /// Builds a buffer shaped like &lt;ErrorOccuredArgs level="n" message="..."/&gt;, with n being
    /// the numeric value of the enum. It is routed through OnEvent as "KI_ErrorOccured", whose
    /// branch reads the message back with GetErrorMessage and passes it to the frame.
    /// </summary>
    public void NotifyError(ErrorLevel errorLevel, string errorMessage) {

      // formatting the error message parameters into an XML buffer
      XmlDocument xmlDoc = new XmlDocument();
      XmlElement rootElement = xmlDoc.CreateElement("ErrorOccuredArgs");
      xmlDoc.AppendChild(rootElement);
      rootElement.SetAttribute("level", ((int)errorLevel).ToString());
      rootElement.SetAttribute("message", errorMessage);

      // calling the KI_ErrorOccured event with the built parameter list of
      // this event
      OnEvent("KI_ErrorOccured", xmlDoc.InnerXml);
    }

    /// <summary>
    /// Contact the Technologic plugin to request the execution of the service
    /// called 'serviceId' into the Technologic plugin.
    /// </summary>
    /// <param name="serviceId">
    /// Unique identifier of the internal service into the Technologic plugin.
    /// </param>
    /// <param name="arguments">
    /// Values to apply as the service parameters.
    /// </param>
    /// <exception cref="ServiceExecutionException">
    /// Thrown if an error is detected while executing the service described
    /// by the first parameter.
    /// </exception>
    /// <returns>
    /// The buffer returned by the internal service of the Technologic
    /// plugin. Empty of empty if no buffer has been returned.
    /// </returns>
    private string ExecuteInternalService(string serviceId, string arguments,
                                          bool canReturnNull) {
      // The call goes through the base SendInternalService, whereas
      // ExecuteInternalServiceInThreadOfFDT calls servicesProvider directly.
      string result =
        SendInternalService(serviceId, arguments);
      try {
      // A null or empty reply skips the check and is returned unchanged, which is how the cached
      // fields in SetDtmDeviceType can stay null.
      if (!string.IsNullOrEmpty(result)) {
        
        // Searching if any node "Error" exist in the returned value. If one
        // exists, it will be considered as an error and and exception will be
        // thrown.
        XmlReader reader = Shared.CommonTools.CreateXmlReader(filesManager, result, true, true, true);
        // ReadToFollowing finds the first element named Error anywhere after the start of the
        // reply. The ServiceExecutionException built from its type attribute is not caught here
        // and reaches the caller.
        if (reader.ReadToFollowing("Error")) {
          string errorType = reader.GetAttribute("type");
          throw new ServiceExecutionException("Error type = " +
            errorType + "' while executing the service '" +
            serviceId + "'.");
        }
      }
      }
      catch (XmlException e) {
        // A malformed reply is rethrown as a new XmlException that names the service. The original
        // message is embedded in the text, not kept as an inner exception.
        throw new XmlException("The service '"+serviceId+
          "' returned value is not consistent. Details : \""+
          e.Message + "\".");
      }
        return result;
      }

    /// <summary>
    /// Performs the same Error-element check as ExecuteInternalService but calls servicesProvider
    /// directly. GetDocumentation, Import and GetImportFormat use this path.
    /// </summary>
    private string ExecuteInternalServiceInThreadOfFDT(string serviceId,
      string arguments, bool canReturnNull) {
      string result =
        servicesProvider.ExecuteInternalService(serviceId, arguments);
      try {
        if (!string.IsNullOrEmpty(result)) {

          // Searching if any node "Error" exist in the returned value. If one
          // exists, it will be considered as an error and and exception will be
          // thrown.
          XmlReader reader = Shared.CommonTools.CreateXmlReader(filesManager, result, true, true, true);
          if (reader.ReadToFollowing("Error")) {
            string errorType = reader.GetAttribute("type");
            throw new ServiceExecutionException("Error type = " +
              errorType + "' while executing the service '" +
              serviceId + "'.");
          }
        }
      }
      catch (XmlException e) {
        throw new XmlException("The service '" + serviceId +
          "' returned value is not consistent. Details : \"" +
          e.Message + "\".");
      }
        return result;
      
    }

    /// <summary>
    /// The five services are queried in a fixed order. If one throws, the following fields stay
    /// null and are fetched again on the next call, while the ones already cached are kept.
    /// </summary>
    private void SetDtmDeviceType() {
      // try to get the Device Type if it was not yet done
      if (currentDeviceInfo == null)
        currentDeviceInfo = ExecuteInternalService("GetDeviceInfo", null, false);

      if (currentHelpInfo == null)
        currentHelpInfo = ExecuteInternalService("GetHelpInfo", null, false);

      if (currentSupportedDataVersion == null)
        currentSupportedDataVersion = ExecuteInternalService("GetSupportedDataVersion", null, false);

      if (currentSupportedLanguages == null)
        currentSupportedLanguages = ExecuteInternalService("GetSupportedLanguages", null, false);

      if (currentSupportedProtocols == null) {
        currentSupportedProtocols= ExecuteInternalService("GetSupportedProtocols", null, false);
        Trace.WriteLine(
          "IDtmSingleInstanceDataAccess : currentSupportedProtocols " +
          currentSupportedProtocols);
      }
    }

    /// <summary>
    /// The DtmInfo convertor receives eight strings by position: software version, device info,
    /// help info, data version, languages, protocols, FDT version and EDS file. Service or XML
    /// errors are traced and give an empty string; a missing or failing convertor gives null.
    /// </summary>
    public string GetInformation()
    {
			string result = string.Empty;
			try
			{
        SetDtmDeviceType();
				List<string> inputValues = new List<string>();
				string[] PS3Values = new string[] { softwareVersion, currentDeviceInfo,
					currentHelpInfo, currentSupportedDataVersion, currentSupportedLanguages, 
					currentSupportedProtocols, supportedFdtVersion, currentEDSFile };
				inputValues.AddRange(PS3Values);

				result = fdtDtmDataConvertor.
					FromPS3ToFdtDtm(inputValues, CoreFormatId.DtmInfo);
			}
			catch (ServiceExecutionException e)
			{
				_ThrowError(ErrorLevel.SaveAndUnload, e.Message);
			}
			catch (XmlException e)
			{
				_ThrowError(ErrorLevel.SaveAndUnload, e.Message);
			}
			return result;
    }

    public string GetParameters()
    {
			string result = string.Empty;
			try
			{
        SetDtmDeviceType();

        // Uses the params overload. Any exception is traced, and the result stays empty.
        result = fdtDtmDataConvertor.
          FromPS3ToFdtDtm(CoreFormatId.Parameters,
          new string[] { currentDeviceInfo, currentSupportedLanguages, currentSupportedProtocols, currentDeviceInfo});
			}
			catch (Exception e)
			{
				_ThrowError(ErrorLevel.SaveAndUnload, e.Message);
			}
			return result;
    }

    /// <summary>
    /// Exceptions from SetDtmDeviceType are not caught here and pass to the caller. The convertor
    /// writes the cached values straight into outputWriter and supplies the returned string.
    /// </summary>
    public string AppendParametersBuffer(XmlWriter outputWriter) {
      
      // getting the Data Convertor in the good type

      CoreDtmDataConvertor ddConvertor = (CoreDtmDataConvertor)fdtDtmDataConvertor;

      // try to get the Device Type if it was not yet done
      SetDtmDeviceType();

      return ddConvertor.AppendFdtDtmParameters(outputWriter,
        currentDeviceInfo, currentSupportedLanguages, currentSupportedProtocols,
        currentHelpInfo, currentDeviceInfo, currentEDSFile);
    }

    public override string ExecuteExternalService(string serviceId,
      string serviceArgs) {
      // Always throws; external services are not handled by this manager.
      throw new NotImplementedException();
    }

    public override void OnEvent(string eventId, string eventArgs) {
      // The cast happens before the switch, so every event, even one that never reaches the frame,
      // requires fdt to implement IDtmEvents.
      IDtmEvents evt = (IDtmEvents)fdt;

      switch (eventId) {
        case "OnProgress":
          XmlReader reader = Shared.CommonTools.CreateXmlReader(
                                eventArgs, true, true, true);
          reader.ReadToFollowing("OnProgress");
          string percentStr = reader.GetAttribute("percent");
          short percent = 0;
          bool allowCancel = false;
          // For example, percent="40" gives 40 with cancel allowed, "100" gives 100 without
          // cancel, and a missing attribute gives 0 without cancel. A non-numeric value makes
          // short.Parse throw, and that exception is not caught.
          if (!string.IsNullOrEmpty(percentStr)) {
            percent = short.Parse(percentStr);
            if (percent != 100)
              allowCancel = true;
          }
          string title = reader.GetAttribute("title");

          try {
            evt.OnProgress(systemTag, title, percent, allowCancel);
          }
          catch (ExecutionEngineException) {
            // the FDT implementation lacks the OnProgress events implementation
          }
          catch (Exception)
          { }
          break;

        // The saveNow attribute must be "true" or "false", otherwise bool.Parse throws.
        case "SaveRequest":
          XmlReader reader1 = Shared.CommonTools.CreateXmlReader(eventArgs, true, true, true);
          reader1.ReadToFollowing("SaveRequest");
          bool saveInstant = bool.Parse(reader1.GetAttribute("saveNow"));
          if (saveInstant) {
            // While the wrapper is uploading or translating, or is not in the Persistent state,
            // the save is only flagged on the wrapper for later. Otherwise the state is set to
            // Transient and the frame is told parameters changed.
            if (wrapper.uploading || wrapper.translating ||
                  wrapper.CurrentStorageState != StorageState.Persistent) {
              wrapper.saveRequestNeeded = true;
            }
            else {
              wrapper.CurrentStorageState = StorageState.Transient;
              wrapper.CallOnParameterChanged();
            }
          }
          else 
            SaveBeforeRelease = true;
          
          break;
        case "OnParameterChanged":
          // Change notifications are dropped while the wrapper is in its prepare-to-release
          // communication, so the storage state is not turned back to Transient during release.
          if (!wrapper.IsInPrepareToReleaseCommunication) {
            wrapper.CurrentStorageState = StorageState.Transient;
            wrapper.CallOnParameterChanged();
          }
          break;
        case "KI_ErrorOccured":
          // retrieving error message
          string errorMessage = GetErrorMessage(eventArgs);

          try {
            evt.OnErrorMessage(systemTag, errorMessage);
          }
          catch (ExecutionEngineException) {
            // the FDT implementation lacks the OnErrorMessage events
            // implementation
          }
          catch (Exception)
          { }
          break;
        default:
          // Any event id other than the four cases above throws.
          throw new NotImplementedException("The '" + eventId + "' is not managed.");
      }
    }

    private string GetErrorMessage(string xmlError) {
      string errorMessage = null;

      XmlReader reader = 
        Shared.CommonTools.CreateXmlReader(xmlError, true, true, true);

      if (reader.ReadToFollowing("ErrorOccuredArgs")) {    
        errorMessage = reader.GetAttribute("message");
      }

      return errorMessage;
    }

    /// <summary>
    /// Despite the name, this only writes a trace line and never throws. Callers therefore carry on
    /// and return their default values after calling it.
    /// </summary>
    public static void _ThrowError(ErrorLevel errorLevel, string message) {
      Trace.WriteLine("KI error, level " + (int)errorLevel + " : " + message);
    }

    public void SetSupportedFdtDtmVersion(string fdtVersion) {
      supportedFdtVersion = fdtVersion; 
    }

    public void SetSoftwareVersion(string versionInformation) {
      softwareVersion = versionInformation; 
    }

    /// <summary>
    /// The GetDocumentation service is called with an empty argument string. The DtmDocumentation
    /// convertor receives, in this order, the title, the software version and that reply. Service
    /// and XML errors leave the result empty.
    /// </summary>
    public string GetDocumentation(string documentationTitle) {
      string result = string.Empty;
      try {
        List<string> inputValues = new List<string>();
        string[] PS3Values =
          new string[] {documentationTitle, softwareVersion,
            ExecuteInternalServiceInThreadOfFDT("GetDocumentation", string.Empty, false)};
        inputValues.AddRange(PS3Values);

        result = fdtDtmDataConvertor.
          FromPS3ToFdtDtm(inputValues, CoreFormatId.DtmDocumentation);
      } catch (ServiceExecutionException e) {
        _ThrowError(ErrorLevel.SaveAndUnload, e.Message);
      } catch (XmlException e) {
        _ThrowError(ErrorLevel.SaveAndUnload, e.Message);
      }
      return result;
    }

    /// <summary>
    /// dataToImport must be well-formed XML, or LoadXml throws and nothing catches it here. Setting
    /// XmlResolver to null stops external resources from being resolved while loading.
    /// </summary>
    public bool Import(string dataToImport, string importFormat) {
      string importArgs = dataToImport;
      StringBuilder sb = new StringBuilder();
      XmlDocument x = new XmlDocument();
      x.XmlResolver = null;
      x.LoadXml(importArgs);
      if (x.DocumentElement != null) {
        // A root other than ImportArg is wrapped as <ImportArg
        // formatId="importFormat">root</ImportArg>. An existing ImportArg root is sent unchanged,
        // and importFormat is then not used.
        if (x.DocumentElement.Name != "ImportArg") {
          XmlWriter writer1 = Shared.CommonTools.CreateXmlWriter(true, sb);
          Shared.CommonTools.StartBuffer(writer1, "ImportArg", null);
          writer1.WriteAttributeString(IMPORT_EXPORT_FORMATID_ARGS, importFormat);
          writer1.WriteRaw(x.DocumentElement.OuterXml);
          Shared.CommonTools.CloseBuffer(writer1);
        }
        else {
          sb = new StringBuilder(importArgs);
        }
      }
      XmlReader reader = Shared.CommonTools.CreateXmlReader(
        ExecuteInternalServiceInThreadOfFDT(
        "Import", sb.ToString(), false), true, true, true);

      reader.ReadToFollowing("ImportRet");
      string successStr = reader.GetAttribute("success");
      reader.Close();
      // The success attribute of ImportRet must be a boolean string, otherwise bool.Parse throws.
      return bool.Parse(successStr);
    }

    /// <summary>
    /// get the import format parameters from the import process args
    /// </summary>
    public string GetImportFormat(UCOMIStream stream, ref string importFormat) {
      string importArgs = GetDataToImport(stream, importFormat);
      StringBuilder sb = new StringBuilder();
      XmlDocument x = new XmlDocument();
      x.XmlResolver = null;
      x.LoadXml(importArgs);
      if (x.DocumentElement != null) {
        if (x.DocumentElement.Name != "ImportArg") {
          XmlWriter writer1 = Shared.CommonTools.CreateXmlWriter(true, sb);
          Shared.CommonTools.StartBuffer(writer1, "ImportArg", null);
          writer1.WriteAttributeString(IMPORT_EXPORT_FORMATID_ARGS, importFormat);
          writer1.WriteRaw(x.DocumentElement.OuterXml);
          Shared.CommonTools.CloseBuffer(writer1);
        }
        else {
          sb = new StringBuilder(importArgs);
        }

        if (x.DocumentElement.FirstChild.Name == "ZippedSavedData"){
          sb = new StringBuilder(CommonTools.IO.FilesManager.Decompress(sb.ToString()));
        }
      }
      XmlReader reader = Shared.CommonTools.CreateXmlReader(ExecuteInternalServiceInThreadOfFDT("GetImportExportFormat",
                                  sb.ToString(), false), true, true, true);
      
      reader.ReadToFollowing("ImportFormat");
      importFormat = reader.GetAttribute("success");
      reader.Close();
      return importArgs;
    }

    public static string GetDataToImport(UCOMIStream stream,
                                         string importFormat) {
      // STATFLAG_NONAME asks Stat not to return the element name, so only the size in cbSize is
      // needed.
      const int STATFLAG_NONAME = 1;
      byte[] bHeader;
      System.Runtime.InteropServices.STATSTG statUpHeader;
      stream.Stat(out statUpHeader, STATFLAG_NONAME);

      int lenHeaderUp = (int)statUpHeader.cbSize;
      bHeader = new byte[lenHeaderUp];

      // The unsafe block only provides a pointer to a local that receives the number of bytes
      // read. That count is not looked at afterwards; the whole buffer of cbSize bytes is decoded
      // as UTF-8.
      unsafe {
        ulong a = 0;
        ulong* up = &a;
        IntPtr upHeaderCount = new IntPtr(up);
        stream.Read(bHeader, lenHeaderUp, upHeaderCount);
      }

      return System.Text.Encoding.UTF8.GetString(bHeader);
    }

    /// <summary>
    /// Sends &lt;ExportArg formatId="fileFormat"/&gt;. When the ExportRet reply has success="true",
    /// its inner XML is encoded as UTF-8 and written to the stream. Passing IntPtr.Zero means the
    /// written byte count is not requested, and a failed write turns the result into false.
    /// </summary>
    public bool Export(UCOMIStream stream, string fileFormat) {
      bool success;

      StringBuilder exportArgsSb = new StringBuilder();
      XmlWriter exportArgsWriter =
        Shared.CommonTools.CreateXmlWriter(true, exportArgsSb);
      Shared.CommonTools.StartBuffer(exportArgsWriter, "ExportArg", null);
      exportArgsWriter.WriteAttributeString(
        IMPORT_EXPORT_FORMATID_ARGS, fileFormat);
      Shared.CommonTools.CloseBuffer(exportArgsWriter);

      XmlReader retReader = Shared.CommonTools.CreateXmlReader(
        ExecuteInternalService(
        "Export", exportArgsSb.ToString(), false), true, true, true);
      retReader.ReadToFollowing("ExportRet");
      success = bool.Parse(retReader.GetAttribute("success"));
      if (success) {
        string dataToExport = retReader.ReadInnerXml();
        try {
          byte[] dataToExportByte = System.Text.Encoding.UTF8.GetBytes(dataToExport);
          stream.Write(dataToExportByte, dataToExportByte.Length, IntPtr.Zero);
        }
        catch (Exception) {
          success = false;
        }
      }
      return success;
    }

    /// <summary>
    /// Sends the language id as a languageId attribute of SetCurrentLanguageArgs and returns the
    /// reply's "accepted" attribute. An empty reply gives false.
    /// </summary>
    public bool SetLanguage(int languageId) {
      bool ret = false;
      StringBuilder setLanguageArgsSb = new StringBuilder();
      XmlWriter setLanguageArgsWriter =
        Shared.CommonTools.CreateXmlWriter(true, setLanguageArgsSb);
      Shared.CommonTools.StartBuffer(setLanguageArgsWriter,
        "SetCurrentLanguageArgs", null);
      setLanguageArgsWriter.WriteAttributeString("languageId",
        languageId.ToString());
      Shared.CommonTools.CloseBuffer(setLanguageArgsWriter);
      
      string result = ExecuteInternalService(
        "SetCurrentLanguage", setLanguageArgsSb.ToString(), false);
      if (!string.IsNullOrEmpty(result)) {
        XmlReader retReader =
          Shared.CommonTools.CreateXmlReader(result, true, true, true);
        Shared.CommonTools.ReadToMandatoryElement(retReader,
          "SetCurrentLanguageRet");
        ret = bool.Parse(retReader.GetAttribute("accepted"));
      }
      return ret;
    }

    #region Internal methods for the comparison and the modification report

    /// <summary>
    /// Returns true only when fdt is set, it implements IFdtTopology, and the topology returns a
    /// DTM for the tag. Only in that case are the DTM and its tag stored for Compare and
    /// ReleaseCompare.
    /// </summary>
    public bool InitCompare(string toCompareSystemTag) {
      bool result = false;
      if (fdt != null) {
        IFdtTopology topology = FdtTopology;
        if (topology != null) {
          dtmToCompare = topology.GetDtmForSystemTag(toCompareSystemTag);
          if (dtmToCompare != null) {
            dtmToCompareSystemTag = toCompareSystemTag;
            result = true;
          }
        }
      }
      return result;
    }

    /// <summary>
    /// Needs a successful InitCompare, and the stored DTM must implement IComparableDtm. Its data
    /// is sent to CompareInstanceData, and TryParse turns any reply other than a boolean string
    /// into false.
    /// </summary>
    public bool Compare() {
      bool result = false;
      if (dtmToCompare != null) {
        IComparableDtm toCompare = dtmToCompare as IComparableDtm;
        if (toCompare != null) {
          string dataToCompare = toCompare.GetDataToCompare();
          bool.TryParse(servicesProvider.
            ExecuteInternalService("CompareInstanceData", dataToCompare), out result);
        }
      }
      return result;
    }

    /// <summary>
    /// Releases the DTM by the stored tag and clears dtmToCompare, so Compare returns false until
    /// the next successful InitCompare. Without a stored DTM or a topology, it returns false and
    /// releases nothing.
    /// </summary>
    public bool ReleaseCompare() {
      bool result = false;
      if (dtmToCompare != null) {
        IFdtTopology topology = FdtTopology;
        if (topology != null) {
          result = true;
          topology.ReleaseDtmForSystemTag(dtmToCompareSystemTag);
          dtmToCompare = null;
        }
      }
      return result;
    }

    /// <summary>
    /// Builds a CetControlModificationNotification with one Modificationtype element carrying
    /// dtmId=systemTag and six flag children. A "true" reply from IsProcessDataModified sets both
    /// process-image flags to "true"; InternalParameterChange is always "true" and the remaining
    /// three are always "false".
    /// </summary>
    public string GetLastModification() {
      bool isProcessImageModified = false;
      if (servicesProvider != null) {
        bool.TryParse(servicesProvider.
          ExecuteInternalService("IsProcessDataModified", ""),
          out isProcessImageModified);
      }

      StringBuilder resultSb = new StringBuilder();
      XmlWriter resultWriter = Shared.CommonTools.CreateXmlWriter(true, resultSb);
      Shared.CommonTools.StartBuffer(resultWriter, "CetControlModificationNotification", null);
      resultWriter.WriteStartElement("Modificationtype");
      resultWriter.WriteAttributeString("dtmId", systemTag);
      resultWriter.WriteStartElement("IoVariableTagRename");
      resultWriter.WriteAttributeString("value", "false");
      resultWriter.WriteEndElement();
      resultWriter.WriteStartElement("IoVariableLayoutChange");
      resultWriter.WriteAttributeString("value", "false");
      resultWriter.WriteEndElement();
      resultWriter.WriteStartElement("ProcessImagesizeChange");
      resultWriter.WriteAttributeString("value", (isProcessImageModified) ? "true" : "false");
      resultWriter.WriteEndElement();
      resultWriter.WriteStartElement("ProcessImageLayoutChange");
      resultWriter.WriteAttributeString("value", (isProcessImageModified) ? "true" : "false");
      resultWriter.WriteEndElement();
      resultWriter.WriteStartElement("ConfigurationParameterChange");
      resultWriter.WriteAttributeString("value", "false");
      resultWriter.WriteEndElement();
      resultWriter.WriteStartElement("InternalParameterChange");
      resultWriter.WriteAttributeString("value", "true");
      resultWriter.WriteEndElement();
      resultWriter.WriteEndElement();
      Shared.CommonTools.CloseBuffer(resultWriter);
      return resultSb.ToString();
    }

    #endregion
  }
}
