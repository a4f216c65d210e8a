/*
 * Tests upload and download with data set locking, the parameters document with its states, device
 * tag and per-protocol bus information, and the channels built from EDS files and Modbus TCP
 * channel lists. Each test configures a Dtm through Kernel. Where bus information is needed, it is
 * set with SetParameters using XML from CommunicationTests.BusInformation. Assertions check what
 * the AK received, what the frame recorded and the returned XML.
 */
using System.Linq;
using System.Threading.Tasks;
using Hosts;
using Jigfdt.Fdt100;
using TechnologicalKernel.DtmCore;
using Xunit;

namespace TechnologicalKernel.Tests
{
    public class ParametersTests
    {
        /// <summary>
        /// One Modbus TCP input channel named Speed. The test at 589 repeats it to produce a
        /// duplicate id.
        /// </summary>
        private const string Channels = "<ModbusTCPChannels><Channel id=\"Speed\" tag=\"Speed\" quantity=\"1\" address=\"12\" signalType=\"inputChannel\""
            + " modbusDataTypes=\"Registers\" dataType=\"iecWord\" protectedByChannelAssignment=\"true\" nodeId=\"Block1.Speed\" /></ModbusTCPChannels>";

        /// <summary>
        /// Builds one GetUserConnectionInfo reply with a Protocol element per bus category, each
        /// wrapping the given inner XML. An empty string leaves that protocol empty.
        /// </summary>
        private static string ConnectionInfo(string serial, string tcp, string canOpen)
        {
            return Kernel.Service("GetUserConnectionInfo", "<GetUserConnectionInfoRet>"
                + "<Protocol id=\"" + CommunicationDtm.ModbusSerial + "\">" + serial + "</Protocol>"
                + "<Protocol id=\"" + CommunicationDtm.ModbusTCP + "\">" + tcp + "</Protocol>"
                + "<Protocol id=\"" + CommunicationDtm.CANopen + "\">" + canOpen + "</Protocol></GetUserConnectionInfoRet>");
        }

        private static Dtm CommunicationSet(Frame frame, string busCategory, string address, params string[] services)
        {
            Dtm dtm = Kernel.Configured(frame, busCategory, services);
            Assert.True(dtm.SetParameters("", CommunicationTests.BusInformation(busCategory, address)));
            return dtm;
        }

        [Fact]
        public void UploadLocksAsksToSaveAndTheSaveUnlocks()
        {
            Frame frame = new Frame();
            Dtm dtm = CommunicationSet(frame, CommunicationDtm.ModbusSerial, "<mb:ModbusSerial slaveAddress=\"3\" />",
                Kernel.Service("Upload", "<UploadRet started=\"true\" />"), Kernel.Service("Download", "<DownloadRet started=\"true\" />"));
            // The count is taken first because setup may already have locked the data set. Only
            // the increase is asserted.
            int locks = frame.CallsTo("LockDataSet").Length;

            // The upload locks the data set once more and sends the invoke id to the AK.
            Assert.True(dtm.UploadRequest("up1", ""));
            Assert.Equal(locks + 1, frame.CallsTo("LockDataSet").Length);
            Assert.Equal("<UploadArgs invokeId=\"up1\"/>", Kernel.AK.Last("Upload"));
            // A successful finish reaches the frame once and asks it once to save. The data set is
            // then allDataLoaded but still transient.
            dtm.OnEvent("OnUploadFinished", "<UploadFinished invokeId='up1' success='true' />");
            Kernel.Only(frame, "OnUploadFinished");
            Kernel.Only(frame, "SaveRequest");
            Assert.Contains("dataSetState=\"allDataLoaded\" fdt:storageState=\"transient\"", dtm.GetParameters(""));
            int unlocks = frame.CallsTo("UnlockDataSet").Length;
            // Saving releases the lock taken by the upload, so exactly one more UnlockDataSet call
            // is recorded.
            dtm.Save(new PropertyBag(), true, true);
            Assert.Equal(unlocks + 1, frame.CallsTo("UnlockDataSet").Length);

            Assert.True(dtm.DownloadRequest("down1", ""));
            dtm.OnEvent("OnDownloadFinished", "<DownloadFinished invokeId='down1' success='true' />");
            Assert.Equal("OnDownloadFinished(down1, True)", Kernel.Only(frame, "OnDownloadFinished"));
        }

        [Fact]
        public void ParametersCarryTheStatesDeviceTagAndEachProtocolBusInformation()
        {
            Frame frame = new Frame();
            Dtm dtm = Kernel.Configured(frame, CommunicationDtm.ModbusTCP,
                ConnectionInfo("<MBAddress address=\"3\" />", "<MBAddress ipaddress=\"127.0.0.1\" tcpport=\"502\" unitid=\"1\" />", "<CANConnectionInfo nodeId=\"5\" />"),
                Kernel.Service("SystemEDSFileProvider", "data/channels.eds"));

            Assert.True(dtm.SetParameters("", CommunicationTests.BusInformation(CommunicationDtm.ModbusTCP,
                "<mb:ModbusTCP tcpAddress=\"127.0.0.1\" tcpPort=\"502\" slaveAddress=\"1\" />").Replace("Drive1", "Press")));
            Assert.Equal("Press", Kernel.AK.Last("SetDtmTag"));
            Assert.Equal("<MBAddress protocolId=\"" + CommunicationDtm.ModbusTCP + "\" ipaddress=\"127.0.0.1\" tcpport=\"502\" unitid=\"1\" />",
                Kernel.AK.Last("SetUserConnectionInfo"));
            // The frame is told about the parameter change asynchronously.
            Kernel.WaitFor(() => frame.CallsTo("OnParameterChanged").Length == 1);
            // For CANopen, canNodeID 5 becomes nodeId 5. For Modbus serial, slaveAddress 3 becomes
            // address 3.
            dtm.SetParameters("", CommunicationTests.BusInformation(CommunicationDtm.CANopen, "<co:NetworkManagement canNodeID=\"5\" />").Replace("Drive1", "Press"));
            Assert.Contains("<CANConnectionInfo protocolId=\"" + CommunicationDtm.CANopen + "\" nodeId=\"5\">", Kernel.AK.Last("SetUserConnectionInfo"));
            dtm.SetParameters("", CommunicationTests.BusInformation(CommunicationDtm.ModbusSerial, "<mb:ModbusSerial slaveAddress=\"3\" />").Replace("Drive1", "Press"));
            Assert.Contains("address=\"3\"", Kernel.AK.Last("SetUserConnectionInfo"));

            string parameters = dtm.GetParameters("");
            // Bus information for all three protocols is kept at once, while the data set is
            // validModified and transient.
            Assert.Contains("fdt:dataSetState=\"validModified\" fdt:storageState=\"transient\"", parameters);
            Assert.Contains("<fdt:VersionInformation name=\"ATV Drive\"", parameters);
            Assert.Contains("<DtmDevice fdt:tag=\"Press\"", parameters);
            Assert.Contains("<mb:ModbusSerial slaveAddress=\"3\" />", parameters);
            Assert.Contains("<mb:ModbusTCP tcpAddress=\"127.0.0.1\" tcpPort=\"502\" slaveAddress=\"1\" />", parameters);
            Assert.Contains("canNodeID=\"5\"", parameters);
        }

        [Fact]
        public void ChannelsOfModbusTCPAndCANopenComeWithTheirPathAndParameters()
        {
            Dtm dtm = Kernel.Configured(new Frame(), CommunicationDtm.ModbusTCP,
                ConnectionInfo("<MBAddress address=\"3\" />", "<MBAddress ipaddress=\"127.0.0.1\" tcpport=\"502\" unitid=\"1\" />", "<CANConnectionInfo nodeId=\"5\" />"),
                Kernel.Service("SystemEDSFileProvider", "data/channels.eds"), Kernel.Service("GetModbusTCPChannels", Channels));

            string parameters = dtm.GetParameters("");
            // Speed comes from the Modbus TCP channel list. The two "_ID_1" channels come from
            // data/channels.eds.
            Assert.Contains("<fdt:ChannelReference idref=\"Speed\">", parameters);
            Assert.Contains("<fdt:ChannelReference idref=\"Statusword_ID_1\">", parameters);
            Assert.Contains("<fdt:ChannelReference idref=\"Energy counter_ID_1\">", parameters);

            IFdtChannelCollection channels = dtm.GetChannels();
            Assert.Equal(3, channels.Count);
            object name = "Statusword_ID_1";
            // The collection is indexed through a ref object holding the channel name.
            IFdtChannel statusword = channels.get_Item(ref name);
            // A channel path is the DTM's tag, a slash and the channel id.
            Assert.Equal("Drive1/Statusword_ID_1", statusword.GetChannelPath());
            string channel = statusword.GetChannelParameters("", CommunicationDtm.CANopen);
            Assert.Contains("fdt:signalType=\"input\" bitLength=\"16\" iecDataType=\"UINT\"", channel);
            Assert.Contains("<SDOAddress index=\"24641\" subIndex=\"0\"", channel);
            Assert.Matches("<PDOAddress cobId=\"\\d+\" bitOffset=\"0\" />", channel);
            object counter = "Energy counter_ID_1";
            string energy = channels.get_Item(ref counter).GetChannelParameters("", CommunicationDtm.CANopen);
            Assert.Contains("fdt:dataType=\"\" fdt:signalType=\"input\" bitLength=\"64\" iecDataType=\"\"", energy);
            // The energy counter starts at bit 16, where the 16-bit statusword at offset 0 ends.
            Assert.Matches("<PDOAddress cobId=\"\\d+\" bitOffset=\"16\" />", energy);
            object speed = "Speed";
            Assert.Contains("Speed", channels.get_Item(ref speed).GetChannelParameters("", CommunicationDtm.ModbusTCP));
            // The last parameter request to the AK lists index 8192 sub-index 1 and leaves out
            // index 7167.
            Assert.Contains("<Param index=\"8192\" subIndex=\"1\" />", Kernel.AK.Last("SystemGetParameters"));
            Assert.DoesNotContain("index=\"7167\"", Kernel.AK.Last("SystemGetParameters"));
        }

        [Fact]
        public void UploadAndParameterErrorPaths()
        {
            Frame frame = new Frame();
            Dtm dtm = CommunicationSet(frame, CommunicationDtm.ModbusSerial, "<mb:ModbusSerial slaveAddress=\"3\" />");
            // The frame now refuses LockDataSet. The upload fails before the AK is called, and the
            // frame gets one error message.
            frame.LockAnswer = false;
            Assert.False(dtm.UploadRequest("up1", ""));
            Assert.Null(Kernel.AK.Last("Upload"));
            Assert.Equal("OnErrorMessage(Drive1, UploadRequest, LockDataSet refused! => Upload Finished)", Kernel.Only(frame, "OnErrorMessage"));

            frame = new Frame();
            Dtm observed = Kernel.Configured(frame, CommunicationDtm.ModbusSerial);
            observed.Config(Kernel.UserInfo("observer"));
            // With the observer user level, SetParameters fails without passing anything to the
            // AK.
            Assert.False(observed.SetParameters("", CommunicationTests.BusInformation(CommunicationDtm.ModbusSerial, "<mb:ModbusSerial slaveAddress=\"3\" />")));
            Assert.Null(Kernel.AK.Last("SetUserConnectionInfo"));
            Assert.Equal("OnErrorMessage(Drive1, SetParameters : argument buffer is not valid.)", Kernel.Only(frame, "OnErrorMessage"));

            // Configured for CANopen over data/drive.eds, the DTM yields no channel references and
            // an empty channel collection.
            Dtm noPdo = Kernel.Configured(new Frame(), CommunicationDtm.CANopen,
                ConnectionInfo("", "", "<CANConnectionInfo nodeId=\"5\" />"), Kernel.Service("SystemEDSFileProvider", "data/drive.eds"));
            Assert.DoesNotContain("ChannelReference", noPdo.GetParameters(""));
            Assert.Equal(0, noPdo.GetChannels().Count);

            Dtm twiceSpeed = Kernel.Configured(new Frame(), CommunicationDtm.ModbusTCP,
                ConnectionInfo("<MBAddress address=\"3\" />", "<MBAddress ipaddress=\"127.0.0.1\" tcpport=\"502\" unitid=\"1\" />", ""),
                Kernel.Service("SystemEDSFileProvider", "data/drive.eds"), Kernel.Service("GetModbusTCPChannels", Channels.Replace("</ModbusTCPChannels>", Channels.Substring("<ModbusTCPChannels>".Length))));
            // GetParameters runs on a task with a 10 second limit, so a hang fails the test
            // instead of blocking it.
            Task<string> parameters = Task.Run(() => twiceSpeed.GetParameters(""));
            Assert.True(parameters.Wait(10000));
            Assert.Contains("<mb:ModbusTCP tcpAddress=\"127.0.0.1\" tcpPort=\"502\" slaveAddress=\"1\" />", parameters.Result);
            // With duplicate channel ids the TCP bus information is still written, but no channel
            // reference is.
            Assert.DoesNotContain("ChannelReference", parameters.Result);
        }
    }
}
