// Stand-in for the FDT communication DTM of one bus category and the device behind it.
// The device keeps Modbus holding registers and CANopen objects; write requests change them, read and upload requests
// return them, and an address it does not hold gets an FDT CommunicationError. Every request is answered later,
// on another thread, through the IFdtCommunicationEvents handed to ConnectRequest; a request before it is refused,
// and one that lacks what the device reads, or a connect to a device that is not reachable, gets a CommunicationError.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Jigfdt.Fdt100;

namespace Hosts
{
    public class CommunicationDtm : IFdtCommunication
    {
        public const string ModbusSerial = "59629a40-285f-11db-a98b-0800200c9a66";
        public const string ModbusTCP = "59629a41-285f-11db-a98b-0800200c9a66";
        public const string CANopen = "5acf9421-8950-4d76-845d-0dba019a4944";

        private static readonly XNamespace Fdt = "x-schema:FDTDataTypesSchema.xml";

        public readonly string BusCategory;
        /// <summary>Modbus holding registers by address.</summary>
        public readonly Dictionary<int, string> Registers = new Dictionary<int, string>();
        /// <summary>CANopen objects by "index.subIndex", as byte arrays.</summary>
        public readonly Dictionary<string, string> Objects = new Dictionary<string, string>();
        /// <summary>Modbus device identification objects by object id.</summary>
        public readonly Dictionary<string, string> Identification = new Dictionary<string, string>();
        /// <summary>Every request received, as its root element name.</summary>
        public readonly List<string> Requests = new List<string>();
        /// <summary>When false, requests are accepted and never answered.</summary>
        public bool Answering = true;
        /// <summary>When false, connect requests are answered with a CommunicationError.</summary>
        public bool Reachable = true;

        private IFdtCommunicationEvents events;
        private int connections;

        /// <summary>A device with 100 holding registers at 0, a CANopen device type object and its identification.</summary>
        public CommunicationDtm(string busCategory)
        {
            BusCategory = busCategory;
            // The device behind this stub is simulated: 100 holding registers that start at "0",
            // one CANopen object at 4096.0 and fixed identification strings, where a real
            // communication DTM reads its answers from a connected device.
            for (int address = 0; address < 100; address++) Registers[address] = "0";
            Objects["4096.0"] = "00000000";
            Identification["0"] = "Zallanex Electric";
            Identification["1"] = "ATV";
            Identification["2"] = "1.0";
        }

        public string GetSupportedProtocols()
        {
            return new XElement("FDT", new XElement("Protocols", new XElement("BusCategory", new XAttribute("busCategory", BusCategory)))).ToString();
        }

        /// <summary>
        /// No bus is reached here: the connect response is built locally with a new numbered
        /// connection reference, or as a CommunicationError when Reachable is false, where a real
        /// communication DTM connects through its gateway or device.
        /// </summary>
        public bool ConnectRequest(IFdtCommunicationEvents callback, string invokeId, string protocolId, string request)
        {
            events = callback;
            Receive(request);
            string reference = "connection" + Interlocked.Increment(ref connections);
            XElement response = Reachable ? new XElement("ConnectResponse", new XAttribute("communicationReference", reference)) : Error("The device does not answer");
            Answer(() => events.OnConnectResponse(invokeId, Response(response)));
            return true;
        }

        public bool DisconnectRequest(string invokeId, string request)
        {
            if (events == null) return false;
            XElement disconnect = Receive(request);
            Answer(() => events.OnDisconnectResponse(invokeId, Response(new XElement("DisconnectResponse", disconnect.Attribute("communicationReference")))));
            return true;
        }

        public bool TransactionRequest(string invokeId, string request)
        {
            if (events == null) return false;
            XElement transaction = Receive(request);
            Answer(() => events.OnTransactionResponse(invokeId, Response(Transaction(transaction))));
            return true;
        }

        public void Abort(string communicationReference)
        {
            if (events == null) return;
            XElement abort = Receive(communicationReference);
            ThreadPool.QueueUserWorkItem(state => events.OnAbort((string)abort.Attribute("communicationReference")));
        }

        private XElement Transaction(XElement request)
        {
            XAttribute reference = request.Attribute("communicationReference");
            try
            {
                switch (request.Name.LocalName)
                {
                    case "ReadHoldingRegistersReq":
                        int start = (int)request.Attribute("startAddress");
                        string[] values = Enumerable.Range(start, (int)request.Attribute("quantity")).Select(a => Registers[a]).ToArray();
                        return new XElement("ReadHoldingRegistersRsp", reference, new XAttribute("registerValues", string.Join(" ", values)));
                    case "WriteSingleRegisterReq":
                        Write((int)request.Attribute("outputAddress"), (string)request.Attribute("singleRegister"));
                        return new XElement("WriteSingleRegisterRsp", reference);
                    case "WriteMultipleRegistersReq":
                        Write((int)request.Attribute("outputAddress"), (string)request.Attribute("registerValues"));
                        return new XElement("WriteMultipleRegistersRsp", reference);
                    case "ReadDeviceIdentificationReq":
                        return new XElement("ReadDeviceIdentificationRsp", reference, request.Attribute("readDeviceIdCode"),
                            new XAttribute("conformityLevel", "1"), new XAttribute("moreFollows", "0"), new XAttribute("nextObjectId", "0"),
                            new XAttribute("numberOfObjects", Identification.Count),
                            Identification.Select(i => new XElement("IdentificationObject", new XAttribute("objectId", i.Key), new XAttribute("objectValue", i.Value))));
                    case "DiagnosticsReq":
                        return new XElement("DiagnosticsRsp", reference, request.Attribute("diagnosticsSubFct"), request.Attribute("diagnosticsData"));
                    case "SDOUploadRequest":
                        return new XElement("SDOUploadResponse", reference,
                            new XElement(Fdt + "CommunicationData", new XAttribute("byteArray", Objects[ObjectAddress(request)])));
                    case "SDODownloadRequest":
                        string address = ObjectAddress(request);
                        if (!Objects.ContainsKey(address)) throw new KeyNotFoundException();
                        Objects[address] = (string)request.Element(Fdt + "CommunicationData").Attribute("byteArray");
                        return new XElement("SDODownloadResponse", reference);
                }
            }
            catch (KeyNotFoundException)
            {
                return Error("The device does not hold the address");
            }
            catch (SystemException)
            {
                return Error("The request lacks what the device reads");
            }
            return Error("The device does not serve " + request.Name.LocalName);
        }

        private void Write(int start, string values)
        {
            string[] words = values.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (Enumerable.Range(start, words.Length).Any(a => !Registers.ContainsKey(a))) throw new KeyNotFoundException();
            for (int i = 0; i < words.Length; i++) Registers[start + i] = words[i];
        }

        private static string ObjectAddress(XElement request)
        {
            return (string)request.Attribute("index") + "." + ((string)request.Attribute("subIndex") ?? "0");
        }

        private static XElement Error(string description)
        {
            return new XElement(Fdt + "CommunicationError", new XAttribute("communicationError", "deviceError"), new XAttribute("descriptor", description));
        }

        private static string Response(XElement content)
        {
            return new XElement("FDT", new XAttribute(XNamespace.Xmlns + "fdt", Fdt), content).ToString(SaveOptions.DisableFormatting);
        }

        private XElement Receive(string request)
        {
            XElement root = XElement.Parse(request);
            XElement content = root.Name.LocalName == "FDT" ? root.Elements().First() : root;
            Console.WriteLine("communication DTM: " + content.Name.LocalName);
            lock (Requests)
            {
                Requests.Add(content.Name.LocalName);
            }
            return content;
        }

        private void Answer(Action answer)
        {
            if (Answering)
            {
                ThreadPool.QueueUserWorkItem(state => answer());
            }
        }
    }
}
