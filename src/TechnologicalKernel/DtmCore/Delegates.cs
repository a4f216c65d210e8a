/*
 * Declares delegate signatures for DTM lifecycle steps: initializing from a techno layer, a remote
 * information provider and an architecture path, optionally with stored data; preparing release;
 * saving and loading data as strings; and getting information, service and UI messaging providers.
 */
using KernelInterfaces.Architecture;
using KernelInterfaces.Techno;

namespace TechnologicalKernel.DtmCore
{
    internal delegate bool InitializeDel(ITechnoLayer technoLayer, IRemoteInformationProvider remoteInfoProvider, string pathToArchitecture);
    internal delegate bool InitFromDataDel(ITechnoLayer technoLayer, IRemoteInformationProvider remoteInfoProvider, string storedData, string pathToArchitecture);
    internal delegate void PrepareToReleaseDel();
    internal delegate IInformationsProvider GetInformationProviderDel();
    internal delegate IInternalServicesProvider GetServiceProviderDel();
    internal delegate string GetDataToSaveDel();
    internal delegate bool SetDataToLoadDel(string dataToLoad);
    internal delegate IAKUIMessaging GetUIMessengerProviderDel();
}
