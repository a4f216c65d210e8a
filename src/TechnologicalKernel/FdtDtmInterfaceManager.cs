using Jigfdt.Fdt100;
using TechnologicalKernel.Shared;
using KernelInterfaces.Architecture;
using System.Globalization;
using CommonTools.IO;

namespace TechnologicalKernel
{
  /// <summary>
  /// Available versions of FdtDtm
  /// </summary>
  internal class FdtDtmVersion {
    /// <summary>
    /// These are plain public fields with no range check.
    /// </summary>
    public int major;
    public int minor;
    public int release;
    public int build;

    public FdtDtmVersion(int major, int minor, int release, int build) {
      this.major = major;
      this.minor = minor;
      this.release = release;
      this.build = build;
    }
  }
  
  /// <summary>
  /// Holds the container, the system tag and the provider used to reach the plugin's internal
  /// services.
  /// </summary>
  internal abstract class FdtDtmInterfaceManager
  {
    protected string systemTag;

    #region Security flags
    
    /// <summary>
    /// Null until SetIntServicesProvider is called; CoreManager methods check for this only in some
    /// places.
    /// </summary>
    public IInternalServicesProvider servicesProvider;
    protected IMessageExecutor akMessenger;

    #endregion
    
    protected IFdtContainer fdt;
    protected FdtDtmVersion fdtVersion;
    protected FdtDtmDataConvertor fdtDtmDataConvertor;
    protected FilesManager filesManager;
    protected CultureInfo defaultCulture;

    /// <summary>
    /// Matches the SendInternalService signature.
    /// </summary>
    protected delegate string ExecuteInternalServiceDel(string serviceId,
      string arguments);

    public FdtDtmInterfaceManager(IFdtContainer fdt, string systemTag,
      FdtDtmVersion fdtVersion, FilesManager filesManagerToUse) {
      this.fdt = fdt;
      this.systemTag = systemTag;
      this.filesManager = filesManagerToUse;
      this.fdtVersion = fdtVersion;
      // Fixed to en-US, whatever the culture of the current thread.
      defaultCulture = new CultureInfo("en-US");
    }

    /// <summary>
    /// Set the security flag relative to the internal services provider
    /// </summary>
    /// <param name="intServicesProvider">
    /// Flag of the internal services provider
    /// </param>
    public void SetIntServicesProvider(IInternalServicesProvider
      intServicesProvider) {
      this.servicesProvider = intServicesProvider;
    }

    /// <summary>
    /// Set the security flag relative to the application key messenger
    /// </summary>
    /// <param name="akMessageExecutor">
    /// Flag of the application key messenger
    /// </param>
    public void SetAKMessenger(IMessageExecutor akMessageExecutor)
    {
        this.akMessenger = akMessageExecutor;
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
    /// <returns>
    /// The buffer returned by the internal service of the Technologic
    /// plugin. Empty of empty if no buffer has been returned.
    /// </returns>
    public string SendInternalService(string serviceId, string arguments)
    {
      // No null check here: calling this before SetIntServicesProvider throws
      // NullReferenceException. The reply comes back unchanged and may be null.
      return servicesProvider.ExecuteInternalService(serviceId, arguments);
    }

    public abstract string ExecuteExternalService(string serviceId,
      string serviceArgs);

    public abstract void OnEvent(string eventId, string eventArgs);

  } // FdtDtmInterfaceManager
}
