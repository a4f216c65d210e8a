/*
 * Tests for the DTM core: documentation, export and import, compare, item lists, CET properties
 * and control, and their error paths. Each test builds a Dtm through Kernel.Start or
 * Kernel.Configured. These write an AK description holding the given service replies and attach a
 * Frame that records the calls it receives. Assertions check the DTM's return value, the last
 * argument the AK received (Kernel.AK.Last), or the calls recorded on the Frame. Asynchronous
 * frame callbacks are polled with Kernel.WaitFor. Export and import reuse the files export.xml and
 * observer.xml in the working folder.
 */
using System.IO;
using Hosts;
using TechnologicalKernel.DtmCore;
using Xunit;
using ZallanexElectric.Cet.FrameDtm;

namespace TechnologicalKernel.Tests
{
    public class CoreTests
    {
        /// <summary>
        /// The reply's FdtDocumentVariables map fdtId "name" to column c1 and "display" to column
        /// c2. The test at 26 therefore expects the one Parameter row to come out with fdt:name
        /// Acceleration and fdt:display "3.0 s", and with an empty fdt:descriptor because no column
        /// maps to it.
        /// </summary>
        private const string DataToPrint = "<GetDataToPrintRet><DataToPrint><ParameterTable label=\"Parameters\"><FdtDocumentVariables>"
            + "<FdtMapping fdtId=\"name\" id=\"c1\" /><FdtMapping fdtId=\"display\" id=\"c2\" /></FdtDocumentVariables>"
            + "<Parameter><Attribute colId=\"c1\" value=\"Acceleration\" /><Attribute colId=\"c2\" value=\"3.0 s\" /></Parameter>"
            + "</ParameterTable><TopologyTable driveImagePath=\"drive.png\" /></DataToPrint></GetDataToPrintRet>";

        [Fact]
        public void DocumentationHoldsTheTitleVersionAndTheAKDataToPrint()
        {
            // Configured runs InitNew, Config and SetCommunication, and the GetDocumentation
            // service answers with DataToPrint.
            Dtm dtm = Kernel.Configured(new Frame(), CommunicationDtm.ModbusSerial, Kernel.Service("GetDocumentation", DataToPrint));

            string documentation = dtm.GetDocumentation(FunctionsTests.FunctionCall("0"));
            // The title "My title" is not part of DataToPrint, so this checks content that does
            // not come from the service reply.
            Assert.Contains("title=\"My title\"", documentation);
            Assert.Contains("<fdt:VersionInformation name=\"Technological Kernel\"", documentation);
            Assert.Contains("<DocumentVariables fdt:name=\"Technological Kernel\">", documentation);
            Assert.Contains("<DocumentVariable fdt:name=\"Acceleration\" fdt:descriptor=\"\" fdt:display=\"3.0 s\"", documentation);
            // The TopologyTable's driveImagePath attribute reappears as a plain path attribute.
            Assert.Contains("path=\"drive.png\"", documentation);
            Assert.Contains("<ParameterTable label=\"Parameters\"", documentation);
        }

        [Fact]
        public void ExportWritesTheAKDataAndImportLoadsItOrCallsTheAKImport()
        {
            // GetFullPath resolves against the current directory, and the same file serves the
            // export and both imports below.
            string file = Path.GetFullPath("export.xml");
            Dtm exporting = Kernel.Configured(new Frame(), CommunicationDtm.ModbusSerial);
            Assert.True(exporting.Export(new FileComStream(file)));
            // The maintenance user level set by Configured's Config call is written into the
            // exported data.
            Assert.Contains("userLevel=\"maintenance\"", File.ReadAllText(file));

            // An id with an embedded quote, such as "GetImportExportFormat\" arg=\"DefaultFormat",
            // becomes <Service id="GetImportExportFormat" arg="DefaultFormat">. That reply is tied
            // to the DefaultFormat argument, while the plain entry below it answers Csv.
            Dtm importing = Kernel.Configured(new Frame(), CommunicationDtm.ModbusSerial,
                Kernel.Service("GetImportExportFormat\" arg=\"DefaultFormat", "<ImportFormat success=\"DefaultFormat\" />"),
                Kernel.Service("GetImportExportFormat", "<ImportFormat success=\"Csv\" />"), Kernel.Service("Import", "<ImportRet success=\"true\" />"));
            Assert.True(importing.Import(new FileComStream(file)));
            // The exported file's whole text reaches the AK through SetDataToLoad rather than
            // through Import.
            Assert.Equal(File.ReadAllText(file), Kernel.AK.Last("SetDataToLoad"));

            // Overwriting the file with an ImportArg of formatId Csv makes the second import go to
            // the AK's Import service, which receives the text unchanged.
            File.WriteAllText(file, "<ImportArg formatId=\"Csv\"><Rows>1;2</Rows></ImportArg>");
            Assert.True(importing.Import(new FileComStream(file)));
            Assert.Equal("<ImportArg formatId=\"Csv\"><Rows>1;2</Rows></ImportArg>", Kernel.AK.Last("Import"));
        }

        [Fact]
        public void CompareGoesBetweenTwoDtmsAndOnline()
        {
            Frame frame = new Frame();
            Dtm other = Kernel.Configured(frame, CommunicationDtm.ModbusSerial);
            // Registering the second DTM under "Drive2" in the frame's Dtms is what lets
            // InitCompare("Drive2") find it.
            frame.Dtms["Drive2"] = other;
            Dtm dtm = Kernel.Configured(frame, CommunicationDtm.ModbusSerial, Kernel.Service("OnlineCompare",
                "<OnlineCompareRet><OnlineCompareResult><CompareResult result=\"identical\" /></OnlineCompareResult></OnlineCompareRet>"));

            Assert.True(dtm.InitCompare("Drive2"));
            // While both DTMs hold the same data, the diagnosis Compare reports a match. Changing
            // only the other DTM's language is enough to make the next Compare return false.
            Assert.True(((Jigfdt.Fdt100.IDtmDiagnosis)dtm).Compare());
            other.SetLanguage(1036);
            Assert.False(((Jigfdt.Fdt100.IDtmDiagnosis)dtm).Compare());
            // Releasing the compare must reach the frame exactly once, as a ReleaseDtmForSystemTag
            // call.
            Assert.True(dtm.ReleaseCompare());
            Kernel.Only(frame, "ReleaseDtmForSystemTag");

            // A DTM's own compare data matches itself. The other DTM's data, whose language was
            // changed at 61, does not match.
            Assert.True(dtm.CompareData(dtm.GetDataToCompare()));
            Assert.False(dtm.CompareData(other.GetDataToCompare()));
            // The online compare turns the reply's result="identical" into statusFlag="identical".
            Assert.Contains("<CompareResult statusFlag=\"identical\" />", dtm.Compare());
        }

        [Fact]
        public void ItemListsGoThroughTheAKItemListService()
        {
            Frame frame = new Frame();
            // Three ManageItemListService replies are keyed by the arguments Get, Read and Write.
            Dtm dtm = Kernel.Start(frame, Kernel.Service("ManageItemListService\" arg=\"Get", "<FDT><DtmItemInfoList><DtmItemInfo id=\"Speed\" /></DtmItemInfoList></FDT>"),
                Kernel.Service("ManageItemListService\" arg=\"Read", "<FDT><DtmItemList><DtmItem id=\"Speed\" value=\"1500\" /></DtmItemList></FDT>"),
                Kernel.Service("ManageItemListService\" arg=\"Write", "<FDT><DtmItemList /></FDT>"));

            Assert.Contains("<DtmItemInfo id=\"Speed\" />", dtm.GetItemList());
            Assert.Contains("value=\"1500\"", dtm.Read("<FDT><DtmItemSelectionList><DtmItemSelection id=\"Speed\" /></DtmItemSelectionList></FDT>"));
            // The AK receives the argument name followed by a space and the selection XML.
            Assert.Equal("Read <FDT><DtmItemSelectionList><DtmItemSelection id=\"Speed\" /></DtmItemSelectionList></FDT>", Kernel.AK.Last("ManageItemListService"));
            Assert.Equal("<FDT><DtmItemList /></FDT>", dtm.Write("<FDT><DtmItemList><DtmItem id=\"Speed\" value=\"900\" /></DtmItemList></FDT>"));
            // ItemListRequest answers asynchronously through the frame's OnItemListResponse.
            // WaitFor allows up to 100 polls of 50 ms each before it asserts.
            dtm.ItemListRequest("items1");
            Kernel.WaitFor(() => frame.CallsTo("OnItemListResponse").Length == 1);
            Assert.StartsWith("OnItemListResponse(items1, <FDT", frame.CallsTo("OnItemListResponse")[0]);
        }

        /// <summary>
        /// Records only the latest event, as source, event id and value joined by spaces, and
        /// always returns 0.
        /// </summary>
        private class Listener : ICetEventable
        {
            public string Last;
            public int Event(string sourceID, string eventID, string value) { Last = sourceID + " " + eventID + " " + value; return 0; }
        }

        [Fact]
        public void CetPropertiesComeFromTheAKAndRemoteInformationFromTheFrame()
        {
            Frame frame = new Frame();
            // The domain id property names the prefix of the frame's other properties. At 120 the
            // AK reads "SoMachine::ImportExportFormat" back as ImportExportFormat under the domain
            // "FDT".
            frame.Properties["fdtDomainId"] = "SoMachine";
            frame.Properties["SoMachine::ImportExportFormat"] = "DefaultFormat";
            // A raw string is passed instead of Kernel.Service, so two Information elements go
            // straight into the description.
            Dtm dtm = Kernel.Start(frame, "<Information id=\"Speed\" value=\"1500\" /><Information id=\"Torque\" value=\"12\" />");

            // Setting the frame callback returns 0 and announces the domain "FDT" to the AK.
            Assert.Equal(0, dtm.SetFrameCallback("Drive1", frame));
            Assert.Equal("FDT", Kernel.AK.Calls.Find(c => c.Key == "NotifyDomainAdded").Value);
            string list;
            Assert.Equal(0, dtm.GetProperty("PropertyList", out list));
            Assert.Contains("<Property name=\"Torque\" />", list);
            string speed;
            // The property name is qualified with the tag "Drive1" that Start passed to
            // Environment. An unknown property such as Power returns 4.
            Assert.Equal(0, dtm.GetProperty("Drive1::Speed", out speed));
            Assert.Equal("1500", speed);
            Assert.Equal(4, dtm.GetProperty("Power", out speed));

            Listener listener = new Listener();
            // After the subscription, an AK change notice for Speed reaches the listener with the
            // DTM's tag as its source.
            Assert.Equal(0, dtm.Subscribe("Panel", "Speed", listener));
            Kernel.AK.RemoteInformation.NotifyInformationChanged("Speed", "1600");
            Assert.Equal("Drive1 Speed 1600", listener.Last);
            Assert.Equal(0, dtm.Unsubscribe("Panel", "Speed"));
            // A frame event whose id carries the domain prefix is forwarded to the AK with the
            // prefix removed and the domain "FDT", giving "FDT Line A".
            Assert.Equal(0, dtm.Event("SoMachine", "SoMachine::Line", "A"));
            Assert.Equal("FDT Line A", Kernel.AK.Last("NotifyARemoteInformationChanged"));

            Assert.Equal("DefaultFormat", Kernel.AK.RemoteInformation.GetRemoteInformation("FDT", "ImportExportFormat"));
            // An AK subscription to remote information turns into exactly one Subscribe call on
            // the frame.
            Assert.True(Kernel.AK.RemoteInformation.SubscribeToRemoteInformationChange("FDT", "Line"));
            Kernel.Only(frame, "Subscribe");
        }

        [Fact]
        public void CetControlReportsModificationsAndGoesThroughTheAK()
        {
            // The IsProcessDataModified reply "true" is what GetLastModification reports as a
            // process image size change.
            Dtm dtm = Kernel.Start(new Frame(), Kernel.Service("IsProcessDataModified", "true"),
                Kernel.Service("GetControlParameters", "<ControlParameters profile=\"1\" />"));
            string modification, description, parameters;
            bool done;

            dtm.GetLastModification(out modification, out done);
            Assert.Contains("<ProcessImagesizeChange value=\"true\" />", modification);
            dtm.GetControlInterfaceDescription(out description, out done);
            // The DID profile in the description does not come from either service reply given
            // here.
            Assert.Contains("<Profile id='1' name='DID profile'/>", description);
            dtm.GetControlParameters("", out parameters, out done);
            Assert.Equal("<ControlParameters profile=\"1\" />", parameters);
            // The control parameters go to the AK unchanged.
            dtm.SetControlParameters("<ControlParameters profile=\"2\" />", out done);
            Assert.Equal("<ControlParameters profile=\"2\" />", Kernel.AK.Last("SetControlParameters"));
        }

        [Fact]
        public void CoreErrorPaths()
        {
            string file = Path.GetFullPath("observer.xml");
            File.WriteAllText(file, "");
            Dtm observed = Kernel.Configured(new Frame(), CommunicationDtm.ModbusSerial);
            // With the observer user level, Export returns false and leaves the emptied file
            // empty.
            observed.Config(Kernel.UserInfo("observer"));
            Assert.False(observed.Export(new FileComStream(file)));
            Assert.Equal("", File.ReadAllText(file));

            Frame csvFrame = new Frame();
            csvFrame.Properties["fdtDomainId"] = "SoMachine";
            // The frame selects the Csv format, which the DTM can read once SetFrameCallback has
            // been called at 157.
            csvFrame.Properties["SoMachine::ImportExportFormat"] = "Csv";
            Dtm csv = Kernel.Configured(csvFrame, CommunicationDtm.ModbusSerial, Kernel.Service("Export", "<ExportRet success=\"true\"><Rows>1;2</Rows></ExportRet>"));
            csv.SetFrameCallback("Drive1", csvFrame);
            Assert.True(csv.Export(new FileComStream(file)));
            // Only the inner content of the ExportRet reply is written to the file.
            Assert.Equal("<Rows>1;2</Rows>", File.ReadAllText(file));
            // A path inside a folder named missing makes Export return false.
            Assert.False(csv.Export(new FileComStream(Path.GetFullPath(Path.Combine("missing", "export.csv")))));

            Frame frame = new Frame();
            Dtm dtm = Kernel.Start(frame, "<Information id=\"Speed\" value=\"1500\" />");
            dtm.SetFrameCallback("Drive1", frame);
            string value;
            // An unknown tag in the qualified name gives 4, the same code as an unknown property.
            Assert.Equal(4, dtm.GetProperty("Drive9::Speed", out value));
            Listener listener = new Listener();
            Assert.Equal(0, dtm.Subscribe("Panel", "Speed", listener));
            // Subscribing the same subscriber to the same item a second time returns 9.
            Assert.Equal(9, dtm.Subscribe("Panel", "Speed", listener));
        }
    }
}
