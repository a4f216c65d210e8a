// Stand-in for the device's architecture layer (the AK) that the kernel loads by reflection from TechnoLayer.config.xml.
// It answers each internal service from a description file, one reply per service id:
//   <AK>
//     <Service id="GetDeviceInfo"><GetDeviceInfoRet name="Drive" /></Service>
//     <Service id="GetSupporteddevices" arg="59629a40">...</Service> (only for arguments that hold the arg text;
//                                                                      the object[] overload matches its first argument)
//     <Information id="Speed" value="1500" />                        (information list and values)
//   </AK>
// An unknown service gets <Error type="notSupported" />. A Set-style service keeps its argument for the matching Get
// (when the description gives that Get no reply); SetUserConnectionInfo is kept by its protocolId and GetUserConnectionInfo
// answers <GetUserConnectionInfoRet><Protocol id="...">the information</Protocol>...</GetUserConnectionInfoRet>,
// and GetDataToSave/SetDataToLoad save and restore what it keeps; that data is also its instance data, which
// CompareInstanceData compares with the data it is handed. Every call is recorded in Calls and printed ("ak: SERVICE <- ARGUMENTS").
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using KernelInterfaces.Architecture;
using KernelInterfaces.Techno;

namespace AK
{
    public class ArchiLayer : IArchiLayer, IInternalServicesProvider, IInformationsProvider
    {
        public const string NotSupported = "<Error type=\"notSupported\" />";

        /// <summary>The description file; by default AK.description.xml beside this assembly.</summary>
        public static string DescriptionPath = Path.Combine(Path.GetDirectoryName(typeof(ArchiLayer).Assembly.Location), "AK.description.xml");

        /// <summary>The last architecture layer made, for whoever drives the kernel.</summary>
        public static ArchiLayer Current { get; private set; }

        public readonly List<KeyValuePair<string, string>> Calls = new List<KeyValuePair<string, string>>();
        public ITechnoLayer TechnoLayer { get; private set; }
        public IRemoteInformationProvider RemoteInformation { get; private set; }

        private readonly Dictionary<string, string> kept = new Dictionary<string, string>();
        private XElement description = new XElement("AK");

        public event ArchitectureUpdatedHandler ArchitectureUpdated;

        public ArchiLayer()
        {
            Current = this;
        }

        public bool Initialize(ITechnoLayer technoLayer, IRemoteInformationProvider remoteInfoProvider, string pathToArchitecture)
        {
            Record("Initialize", pathToArchitecture);
            TechnoLayer = technoLayer;
            RemoteInformation = remoteInfoProvider;
            if (File.Exists(DescriptionPath))
            {
                description = XElement.Load(DescriptionPath);
            }
            return true;
        }

        public bool InitFromData(ITechnoLayer technoLayer, IRemoteInformationProvider remoteInfoProvider, string storedData, string pathToArchitecture)
        {
            return Initialize(technoLayer, remoteInfoProvider, pathToArchitecture) && SetDataToLoad(storedData);
        }

        public void PrepareToRelease() { Record("PrepareToRelease", null); }

        public IInformationsProvider GetInformationProvider() { return this; }

        public IInternalServicesProvider GetServiceProvider() { return this; }

        public IAKUIMessaging GetUIMessengerProvider() { return new UiMessenger(this); }

        public string GetDataToSave()
        {
            return new XElement("AKData", kept.Select(k => new XElement("Kept", new XAttribute("id", k.Key), k.Value))).ToString();
        }

        public bool SetDataToLoad(string dataToLoad)
        {
            Record("SetDataToLoad", dataToLoad);
            kept.Clear();
            foreach (XElement k in XElement.Parse(dataToLoad).Elements("Kept"))
            {
                kept[(string)k.Attribute("id")] = k.Value;
            }
            return true;
        }

        public string ExecuteInternalService(string serviceId, string arguments)
        {
            Record(serviceId, arguments);
            if (serviceId == "GetInstanceData")
            {
                return GetDataToSave();
            }
            if (serviceId == "CompareInstanceData")
            {
                return (arguments == GetDataToSave()).ToString();
            }
            if (serviceId.StartsWith("Set"))
            {
                kept["Get" + serviceId.Substring(3)] = serviceId == "SetUserConnectionInfo" ? ConnectionInfo(arguments) : arguments;
            }
            string keptValue;
            if (Service(serviceId, arguments) == null && kept.TryGetValue(serviceId, out keptValue))
            {
                return keptValue;
            }
            return Reply(serviceId, arguments);
        }

        public object[] ExecuteInternalService(string serviceId, params object[] arguments)
        {
            string first = arguments != null && arguments.Length > 0 ? Convert.ToString(arguments[0]) : null;
            Record(serviceId, string.Join(" ", arguments ?? new object[0]));
            return new object[] { Reply(serviceId, first) };
        }

        public bool GetGraphicalServiceScreen(string serviceId)
        {
            Size size;
            return GetGraphicalServiceScreen(serviceId, out size);
        }

        public bool GetGraphicalServiceScreen(string serviceId, out Size size)
        {
            Record("GetGraphicalServiceScreen", serviceId);
            size = new Size(400, 300);
            return Service("GetGraphicalServiceScreen", serviceId) != null;
        }

        /// <summary>The reply the description gives the service, or notSupported.</summary>
        public string Reply(string serviceId, string argument)
        {
            XElement service = Service(serviceId, argument);
            return service == null ? NotSupported : string.Concat(service.Nodes().Select(n => n.ToString(SaveOptions.DisableFormatting)));
        }

        /// <summary>The kept connection information of each protocol, with this protocol's replaced by the given one.</summary>
        private string ConnectionInfo(string information)
        {
            string keptValue;
            XElement infos = kept.TryGetValue("GetUserConnectionInfo", out keptValue) ? XElement.Parse(keptValue) : new XElement("GetUserConnectionInfoRet");
            XElement info = XElement.Parse(information);
            string protocolId = (string)info.Attribute("protocolId");
            infos.Elements("Protocol").Where(p => (string)p.Attribute("id") == protocolId).Remove();
            infos.Add(new XElement("Protocol", new XAttribute("id", protocolId), info));
            return infos.ToString(SaveOptions.DisableFormatting);
        }

        private XElement Service(string serviceId, string argument)
        {
            return description.Elements("Service").FirstOrDefault(s => (string)s.Attribute("id") == serviceId
                && (s.Attribute("arg") == null || (argument != null && argument.Contains((string)s.Attribute("arg")))));
        }

        private void Record(string call, string arguments)
        {
            Console.WriteLine("ak: " + call + " <- " + arguments);
            lock (Calls)
            {
                Calls.Add(new KeyValuePair<string, string>(call, arguments));
            }
        }

        public string Last(string call)
        {
            lock (Calls)
            {
                return Calls.LastOrDefault(c => c.Key == call).Value;
            }
        }

        #region IInformationsProvider

        public void NotifyDomainAdded(string domainId) { Record("NotifyDomainAdded", domainId); }

        public string GetInformationList()
        {
            return new XElement("InformationList", description.Elements("Information").Select(i => new XElement("Information", i.Attribute("id")))).ToString();
        }

        public string GetInformation(string infoId)
        {
            XElement information = description.Elements("Information").FirstOrDefault(i => (string)i.Attribute("id") == infoId);
            return information == null ? null : (string)information.Attribute("value");
        }

        public bool SubscribeToInformationChange(string infoId) { Record("SubscribeToInformationChange", infoId); return GetInformation(infoId) != null; }

        public bool UnsubscribeToInformationChange(string infoId) { Record("UnsubscribeToInformationChange", infoId); return GetInformation(infoId) != null; }

        public void NotifyRemoteInformationListChanged(string domainId, string newValue) { Record("NotifyRemoteInformationListChanged", domainId + " " + newValue); }

        public void NotifyARemoteInformationChanged(string infoId, string newValue, string domainId) { Record("NotifyARemoteInformationChanged", domainId + " " + infoId + " " + newValue); }

        #endregion
    }
}
