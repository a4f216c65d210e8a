/*
 * Exercises the kernel DTM's communication path against a recording Frame and a simulated
 * CommunicationDtm, one protocol at a time. Each exchange test uses Online to start, configure and
 * connect a DTM: communication is set, then bus information is written with SetParameters, and the
 * connect request goes through ExecuteExternalService with the "ComRequest" service id. The test
 * then checks the XML answers, the calls the frame recorded and the requests the device saw.
 * Communication is released in the order PrepareToReleaseCommunication, then ReleaseCommunication.
 * Other tests build device identification from answers given to the kernel's AK services, and
 * cover the refused and failing cases.
 */
using System.Linq;
using Hosts;
using TechnologicalKernel.DtmCore;
using Xunit;

namespace TechnologicalKernel.Tests
{
    public class CommunicationTests
    {
        /// <summary>
        /// Builds an FDT parameter document for the device tagged Drive1, which is the tag the
        /// online-state asserts expect. The busCategory goes into the BusInformation attribute and
        /// the address snippet goes inside UserDefinedBus, where the mb and co prefixes are
        /// declared so Modbus and CANopen snippets both parse. For example, a CANopen id with
        /// "&lt;co:NetworkManagement canNodeID=\"5\" /&gt;" gives a bus entry for node 5.
        /// </summary>
        internal static string BusInformation(string busCategory, string address)
        {
            return "<FDT xmlns=\"x-schema:DTMParameterSchema.xml\" xmlns:fdt=\"x-schema:FDTDataTypesSchema.xml\"><DtmDevice fdt:tag=\"Drive1\">"
                + "<BusInformation fdt:busCategory=\"" + busCategory + "\"><UserDefinedBus xmlns:mb=\"x-schema:FDTModbusAddressSchema.xml\" xmlns:co=\"x-schema:FDTCANopenParameterSchema.xml\">"
                + address + "</UserDefinedBus></BusInformation></DtmDevice></FDT>";
        }

        /// <summary>
        /// Shared setup that returns a connected DTM, and it keeps the required order: InitNew,
        /// Config as maintenance user, SetCommunication, bus information, then connect. It also
        /// asserts the connect answer exactly, a single online transition to True for Drive1, and
        /// two OnStateChanged calls up to that point.
        /// </summary>
        private static Dtm Online(Frame frame, CommunicationDtm device, string address, string connectRequest, string connectResponse)
        {
            Dtm dtm = Kernel.Start(frame);
            dtm.InitNew(Kernel.DeviceType);
            dtm.Config(Kernel.UserInfo("maintenance"));
            Assert.True(dtm.SetCommunication(device));
            Assert.True(dtm.SetParameters("", BusInformation(device.BusCategory, address)));
            // The connect answer must match character for character, including the connection id
            // connection1 that the later requests use.
            Assert.Equal(connectResponse, dtm.ExecuteExternalService("ComRequest", connectRequest));
            Assert.Equal("OnOnlineStateChanged(Drive1, True)", Kernel.Only(frame, "OnOnlineStateChanged"));
            Assert.Equal(2, frame.CallsTo("OnStateChanged").Length);
            return dtm;
        }

        [Fact]
        public void ModbusSerialExchangesThenReleases()
        {
            Frame frame = new Frame();
            CommunicationDtm device = new CommunicationDtm(CommunicationDtm.ModbusSerial);
            Dtm dtm = Online(frame, device, "<mb:ModbusSerial slaveAddress=\"3\" />", "<MBConnectRequest address='3' timeOut='2000' />",
                "<MBConnectResponse connectionId=\"connection1\" />");

            // The write's answer is not checked; the read that follows proves it by returning the
            // same two registers, 10 and 11, as "7 8".
            dtm.ExecuteExternalService("ComRequest", "<MBWriteMultipleRegistersRequest communicationId='connection1' startAddress='10' value='7 8' timeOut='2000' />");
            Assert.Equal("<MBReadHoldingRegistersResponse connectionId=\"connection1\" value=\"7 8\" />",
                dtm.ExecuteExternalService("ComRequest", "<MBReadHoldingRegistersRequest connectionId='connection1' startAddress='10' quantity='2' timeOut='2000' />"));
            // Modbus Read Device Identification object 0 is the vendor name, so the simulated
            // device is expected to answer with "Zallanex Electric".
            Assert.Contains("objectId=\"0\" objectValue=\"Zallanex Electric\"",
                dtm.ExecuteExternalService("ComRequest", "<MBReadDeviceIdentificationRequest connectionId='connection1' readDeviceCode='1' objectId='0' timeOut='2000' />"));
            // Diagnostics sub-function 0 echoes its data, so 1234 comes back unchanged in the
            // response.
            Assert.Equal("<MBDiagnosticsResponse communicationId=\"connection1\" subFunction=\"0\" data=\"1234\" />",
                dtm.ExecuteExternalService("ComRequest", "<MBDiagnosticsRequest communicationId='connection1' subFunction='0' data='1234' timeOut='2000' />"));

            Assert.Equal("<MBDisconnectResponse connectionId=\"connection1\" />",
                dtm.ExecuteExternalService("ComRequest", "<MBDisconnectRequest connectionId='connection1' timeOut='2000' />"));
            // Index 1 is the second online-state call, because the first was the True asserted in
            // Online; disconnecting must report Drive1 offline.
            Assert.Equal("OnOnlineStateChanged(Drive1, False)", frame.CallsTo("OnOnlineStateChanged")[1]);
            // An abort sent after the disconnect must still reach the device, where it is recorded
            // as "Abort".
            dtm.ExecuteExternalService("ComRequest", "<MBAbortRequest connectionId='connection1' />");
            Assert.Contains("Abort", device.Requests);

            // Communication is released in two steps, prepare first, and each step must report
            // success.
            Assert.True(dtm.PrepareToReleaseCommunication());
            Assert.True(dtm.ReleaseCommunication());
        }

        [Fact]
        public void ModbusTCPExchangesThenReleases()
        {
            Frame frame = new Frame();
            CommunicationDtm device = new CommunicationDtm(CommunicationDtm.ModbusTCP);
            // The ModbusTCP bus entry's tcpAddress, tcpPort and slaveAddress become the connect
            // request's ipaddress, tcpport and unitid.
            Dtm dtm = Online(frame, device, "<mb:ModbusTCP tcpAddress=\"127.0.0.1\" tcpPort=\"502\" slaveAddress=\"1\" />",
                "<MBConnectRequest ipaddress='127.0.0.1' tcpport='502' unitid='1' timeOut='2000' />", "<MBConnectResponse connectionId=\"connection1\" />");

            dtm.ExecuteExternalService("ComRequest", "<MBWriteSingleRegisterRequest communicationId='connection1' address='4' value='99' timeOut='2000' />");
            // The device keeps register values as strings, so register 4 holds "99".
            Assert.Equal("99", device.Registers[4]);
            // Reading two registers from 4 gives "99 0", since register 5 was never written and
            // reads as 0.
            Assert.Contains("value=\"99 0\"",
                dtm.ExecuteExternalService("ComRequest", "<MBReadHoldingRegistersRequest connectionId='connection1' startAddress='4' quantity='2' timeOut='2000' />"));
            dtm.ExecuteExternalService("ComRequest", "<MBDisconnectRequest connectionId='connection1' timeOut='2000' />");
            Assert.Equal("OnOnlineStateChanged(Drive1, False)", frame.CallsTo("OnOnlineStateChanged")[1]);
            Assert.True(dtm.PrepareToReleaseCommunication());
            Assert.True(dtm.ReleaseCommunication());
        }

        [Fact]
        public void CANopenExchangesThenReleases()
        {
            Frame frame = new Frame();
            CommunicationDtm device = new CommunicationDtm(CommunicationDtm.CANopen);
            // CANopen requests name the connection with communicationReference rather than
            // connectionId.
            Dtm dtm = Online(frame, device, "<co:NetworkManagement canNodeID=\"5\" />", "<CANConnectRequest nodeID='5' timeOut='2000' />",
                "<CANConnectResponse communicationReference=\"connection1\" />");

            // An SDO download writes four bytes to index 4096, sub-index 0, and the upload that
            // follows must return the same byteArray.
            dtm.ExecuteExternalService("ComRequest", "<CANSDODownloadRequest communicationReference='connection1' index='4096' subIndex='0' timeOut='2000'>"
                + "<fdtCommunicationData byteArray='01020304' /></CANSDODownloadRequest>");
            Assert.Contains("<fdtCommunicationData byteArray=\"01020304\" />",
                dtm.ExecuteExternalService("ComRequest", "<CANSDOUploadRequest communicationReference='connection1' index='4096' subIndex='0' timeOut='2000' />"));
            Assert.Equal("<CANDisconnectResponse communicationReference=\"connection1\" />",
                dtm.ExecuteExternalService("ComRequest", "<CANDisconnectRequest communicationReference='connection1' timeOut='2000' />"));
            // As with Modbus, a CANopen abort after disconnecting must still be passed on to the
            // device.
            dtm.ExecuteExternalService("ComRequest", "<CANAbortRequest communicationReference='connection1' />");
            Assert.Contains("Abort", device.Requests);
            Assert.True(dtm.PrepareToReleaseCommunication());
            Assert.True(dtm.ReleaseCommunication());
        }

        [Fact]
        public void DeviceIdentificationOfEachProtocolComesFromTheAKSupportedDevices()
        {
            // Two AK service answers are registered. The first key carries 59629a4, the start of
            // the Modbus protocol id asserted below, and the other carries the start of a second
            // id. The answers give RegExpr patterns per identification field.
            Dtm dtm = Kernel.Start(new Frame(),
                Kernel.Service("GetSupporteddevices\" arg=\"59629a4", "<GetSupportedDevicesByModbusRet><VendorName><RegExpr match=\"Zallanex.*\" /></VendorName>"
                    + "<ProductCode><RegExpr match=\"ATV.*\" /></ProductCode><MajorMinorRevision><RegExpr match=\"1\\..*\" /></MajorMinorRevision></GetSupportedDevicesByModbusRet>"),
                Kernel.Service("GetSupporteddevices\" arg=\"5acf9421", "<GetSupportedDevicesByCANopenRet><DeviceType><RegExpr match=\"0x00020192\" /></DeviceType>"
                    + "<DeviceName><RegExpr match=\"ATV.*\" /></DeviceName><HardwareVersion><RegExpr match=\".*\" /></HardwareVersion>"
                    + "<SoftwareVersion><RegExpr match=\"1\\..*\" /></SoftwareVersion><Manufacturer><RegExpr match=\"Zallanex.*\" /></Manufacturer>"
                    + "<ProductCode><RegExpr match=\"42\" /></ProductCode><RevisionNumber><RegExpr match=\".*\" /></RevisionNumber></GetSupportedDevicesByCANopenRet>"));
            dtm.InitNew(Kernel.DeviceType);
            dtm.Config(Kernel.UserInfo("maintenance"));
            dtm.SetCommunication(new CommunicationDtm(CommunicationDtm.CANopen));
            // Before any bus information is set, identification of the communication's own
            // protocol is an empty string.
            Assert.Equal("", dtm.GetDeviceIdentificationInformation("", CommunicationDtm.CANopen));
            dtm.SetParameters("", BusInformation(CommunicationDtm.CANopen, "<co:NetworkManagement canNodeID=\"5\" />"));

            // The protocol id is passed in upper case and the communication set is CANopen.
            // Identification is still built from the Modbus answer, and the AK is asked with the
            // lower-case Modbus id.
            string serial = dtm.GetDeviceIdentificationInformation("", CommunicationDtm.ModbusSerial.ToUpper());
            Assert.Equal("<GetSupportedDevicesArgs protocolId=\"59629a40-285f-11db-a98b-0800200c9a66\" />", Kernel.AK.Last("GetSupporteddevices"));
            Assert.Contains("protocolName=\"protocol_Modbus\"", serial);
            // RegExpr patterns from the AK answer are carried into the result under the mbident
            // prefix; ModbusTCP gets the same Modbus identification.
            Assert.Contains("<mbident:RegExpr match=\"ATV.*\" />", serial);
            Assert.Contains("<mbident:RegExpr match=\"ATV.*\" />", dtm.GetDeviceIdentificationInformation("", CommunicationDtm.ModbusTCP));
            string canOpen = dtm.GetDeviceIdentificationInformation("", CommunicationDtm.CANopen);
            // The CANopen answer's DeviceType pattern becomes a deviceTypeId attribute, and its
            // ProductCode pattern 42 is kept as a match.
            Assert.Contains("deviceTypeId=\"0x00020192\"", canOpen);
            Assert.Contains("match=\"42\"", canOpen);

            // This answer uses plain Value elements instead of RegExpr. For both Modbus ids they
            // must come out as mbident attributes: vendor name, product code ATV320 and revision
            // 1.2.
            Dtm valued = Kernel.Configured(new Frame(), CommunicationDtm.ModbusSerial, Kernel.Service("GetSupporteddevices", "<GetSupportedDevicesByModbusRet><VendorName><Value>Zallanex Serial Drives</Value></VendorName>"
                + "<ProductCode><Value>ATV320</Value></ProductCode><MajorMinorRevision><Value>1.2</Value></MajorMinorRevision></GetSupportedDevicesByModbusRet>"));
            valued.SetParameters("", BusInformation(CommunicationDtm.ModbusSerial, "<mb:ModbusSerial slaveAddress=\"3\" />"));
            foreach (string protocolId in new[] { CommunicationDtm.ModbusSerial, CommunicationDtm.ModbusTCP })
            {
                string identification = valued.GetDeviceIdentificationInformation("", protocolId);
                Assert.Contains("mbident:vendorName=\"Zallanex Serial Drives\"", identification);
                Assert.Contains("mbident:productCode=\"ATV320\"", identification);
                Assert.Contains("mbident:majorMinorRevision=\"1.2\"", identification);
            }
        }

        [Fact]
        public void CommunicationErrorPaths()
        {
            // SetCommunication must refuse a communication whose protocol id is none of the
            // protocol ids the DTM supports.
            Assert.False(Kernel.Start(new Frame()).SetCommunication(new CommunicationDtm("6a2e3f10-0000-0000-0000-000000000000")));

            Frame frame = new Frame();
            CommunicationDtm device = new CommunicationDtm(CommunicationDtm.ModbusSerial);
            // This DTM has communication but no bus information, so the connect request yields an
            // empty answer and no online transition is reported.
            Dtm early = Kernel.Configured(frame, CommunicationDtm.ModbusSerial);
            Assert.Equal("", early.ExecuteExternalService("ComRequest", "<MBConnectRequest address='3' timeOut='2000' />"));
            Assert.Empty(frame.CallsTo("OnOnlineStateChanged"));

            frame = new Frame();
            Dtm dtm = Online(frame, device, "<mb:ModbusSerial slaveAddress=\"3\" />", "<MBConnectRequest address='3' timeOut='2000' />",
                "<MBConnectResponse connectionId=\"connection1\" />");
            // A read at address 500, outside the simulated device's registers, comes back as a
            // deviceError ComError instead of a value.
            Assert.Equal("<ComError errorType=\"deviceError\" description=\"The device does not hold the address\" />",
                dtm.ExecuteExternalService("ComRequest", "<MBReadHoldingRegistersRequest connectionId='connection1' startAddress='500' quantity='1' timeOut='2000' />"));

            // With the device silent and a 100 ms timeout, the count minus the earlier read at 500
            // shows this request was sent three times. The timeout is then reported to the AK, and
            // Drive1 is reported offline.
            device.Answering = false;
            dtm.ExecuteExternalService("ComRequest", "<MBReadHoldingRegistersRequest connectionId='connection1' startAddress='0' quantity='1' timeOut='100' />");
            Assert.Equal(3, device.Requests.FindAll(r => r == "ReadHoldingRegistersReq").Count - 1);
            Assert.Equal("Protocol : Timeout occured ...", Kernel.AK.Last("NotifyCommunicationTimeout"));
            Assert.Equal("OnOnlineStateChanged(Drive1, False)", frame.CallsTo("OnOnlineStateChanged")[1]);

            frame = new Frame();
            Dtm refused = Kernel.Start(frame);
            refused.InitNew(Kernel.DeviceType);
            refused.Config(Kernel.UserInfo("maintenance"));
            // An unreachable device makes the connect answer carry "The device does not answer".
            // The last OnStateChanged call then holds an fdt:CommunicationError with the same
            // text.
            refused.SetCommunication(new CommunicationDtm(CommunicationDtm.ModbusSerial) { Reachable = false });
            refused.SetParameters("", BusInformation(CommunicationDtm.ModbusSerial, "<mb:ModbusSerial slaveAddress=\"3\" />"));
            Assert.Contains("description=\"The device does not answer\"", refused.ExecuteExternalService("ComRequest", "<MBConnectRequest address='3' timeOut='2000' />"));
            Assert.Contains("<fdt:CommunicationError communicationError=\"deviceError\" descriptor=\"The device does not answer\" />", frame.CallsTo("OnStateChanged").Last());
        }
    }
}
