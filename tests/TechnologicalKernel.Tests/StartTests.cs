/*
 * Exercises the DTM life cycle against recording Frame and AK test doubles: creation by InitNew or
 * by Load plus Environment, the arguments sent to the AK, the information document, save and
 * reload, release, and event forwarding. Kernel.AK.Last reads the latest argument text sent under
 * a service name, and frame.CallsTo and Kernel.Only read what the frame received.
 */
using Hosts;
using TechnologicalKernel.DtmCore;
using Xunit;

namespace TechnologicalKernel.Tests
{
    public class StartTests
    {
        [Fact]
        public void NewAndExistingCreationReachRunning()
        {
            Dtm created = Kernel.Start(new Frame());
            // The information document stays empty until InitNew with the device type fills it.
            Assert.Equal("", created.GetInformation());
            Assert.True(created.InitNew(Kernel.DeviceType));
            Assert.NotEqual("", created.GetInformation());

            // This path skips InitNew: the bag's DtmConfiguration reaches the AK as SetDataToLoad
            // only once Environment supplies a name and frame.
            PropertyBag bag = new PropertyBag();
            bag.Properties["DtmConfiguration"] = "<AKData />";
            Dtm loaded = new Dtm();
            loaded.Load(bag, null);
            Assert.True(loaded.Environment("Drive2", new Frame()));
            Assert.Equal("<AKData />", Kernel.AK.Last("SetDataToLoad"));
            Assert.NotEqual("", loaded.GetInformation());
        }

        [Fact]
        public void SetUpSendsTheConvertedArgumentsAndReturnsTheAKAnswer()
        {
            // The AK double answers SetCurrentLanguage with a refusal, so SetLanguage must return
            // false even though the call was sent.
            Dtm dtm = Kernel.Start(new Frame(), Kernel.Service("SetCurrentLanguage", "<SetCurrentLanguageRet accepted=\"false\" />"));

            Assert.True(dtm.InitNew(Kernel.DeviceType));
            // Each call's arguments are converted into an XML args element built from the device
            // type or user information passed in.
            Assert.Equal("<SetDeviceInfoArgs name=\"ATV Drive\" vendor=\"Zallanex Electric\" version=\"1.0\" />", Kernel.AK.Last("SetDeviceInfo"));
            Assert.True(dtm.Config(Kernel.UserInfo("maintenance")));
            Assert.Equal("<SetUserInfoArgs projectName=\"Line 1\" userName=\"Anna\" userLevel=\"maintenance\" />", Kernel.AK.Last("SetUserInfo"));
            Assert.False(dtm.SetLanguage(1036));
            Assert.Equal("<SetCurrentLanguageArgs languageId=\"1036\" />", Kernel.AK.Last("SetCurrentLanguage"));
        }

        [Fact]
        public void ConfigWithoutUserInformationIsRefusedAndTheDtmStaysUsable()
        {
            Dtm dtm = Kernel.Start(new Frame());
            Assert.True(dtm.InitNew(Kernel.DeviceType));

            // An FDT document without user information is refused before anything reaches the AK,
            // and a later valid Config still succeeds.
            Assert.False(dtm.Config("<FDT><Nobody /></FDT>"));
            Assert.Null(Kernel.AK.Last("SetUserInfo"));
            Assert.True(dtm.Config(Kernel.UserInfo("planningEngineer")));
        }

        [Fact]
        public void InformationHoldsTheDeviceLanguagesAndProtocols()
        {
            Dtm dtm = Kernel.Start(new Frame());
            dtm.InitNew(Kernel.DeviceType);

            string information = dtm.GetInformation();
            Assert.Contains("<fdt:VersionInformation name=\"ATV Drive\"", information);
            Assert.Contains("<fdt:LanguageId languageId=\"1036\" />", information);
            // The supported protocol appears as this bus category entry.
            Assert.Contains("busCategory=\"5acf9421-8950-4d76-845d-0dba019a4944\"", information);
            Assert.Contains("<FDTVersion major=\"1\" minor=\"2\" release=\"1\" build=\"0\" />", information);
        }

        [Fact]
        public void SaveThenLoadRestoresTheAKDataAndReleaseTellsTheFrame()
        {
            Frame frame = new Frame();
            Dtm saved = Kernel.Configured(frame, CommunicationDtm.ModbusSerial);
            PropertyBag bag = new PropertyBag();
            // Save runs before SetParameters and the release steps, so the bag holds the state
            // from Kernel.Configured, including the maintenance level checked after reload.
            saved.Save(bag, true, true);
            Assert.True(saved.SetParameters("", CommunicationTests.BusInformation(CommunicationDtm.ModbusSerial, "<mb:ModbusSerial slaveAddress=\"3\" />")));
            Assert.True(saved.PrepareToReleaseCommunication());
            Assert.True(saved.ReleaseCommunication());
            Assert.True(saved.PrepareToRelease());
            // Of these release steps, only PrepareToRelease is checked for a frame call.
            Kernel.Only(frame, "OnPreparedToRelease");

            Dtm loaded = new Dtm();
            loaded.Load(bag, null);
            Assert.True(loaded.Environment("Drive1", new Frame()));
            // The user level comes back from the bag, not from a new Config call.
            Assert.Contains("userLevel=\"maintenance\"", Kernel.AK.ExecuteInternalService("GetUserInfo", ""));
        }

        [Fact]
        public void AKEventsReachTheFrame()
        {
            Frame frame = new Frame();
            Dtm dtm = Kernel.Configured(frame, CommunicationDtm.ModbusSerial);

            dtm.OnEvent("OnProgress", "<OnProgress percent='40' title='Reading' />");
            // Forwarded frame calls carry the DTM name, here Drive1.
            Assert.Equal("OnProgress(Drive1, Reading, 40, True)", Kernel.Only(frame, "OnProgress"));
            dtm.OnEvent("KI_ErrorOccured", "<ErrorOccuredArgs level='2' message='Device busy' />");
            Assert.Equal("OnErrorMessage(Drive1, Device busy)", Kernel.Only(frame, "OnErrorMessage"));
            // A SaveRequest with saveNow false is held back and reaches the frame only when
            // PrepareToRelease runs.
            dtm.OnEvent("SaveRequest", "<SaveRequest saveNow='false' />");
            Assert.Empty(frame.CallsTo("SaveRequest"));
            dtm.PrepareToRelease();
            Kernel.Only(frame, "SaveRequest");

            Frame other = new Frame();
            Kernel.Configured(other, CommunicationDtm.ModbusSerial).OnEvent("OnParameterChanged", "<OnParameterChanged />");
            // Unlike the events above, this one is polled with WaitFor until the frame has
            // recorded exactly one call.
            Kernel.WaitFor(() => other.CallsTo("OnParameterChanged").Length == 1);
        }
    }
}
