using System;
using System.IO;
using System.Linq;
using System.Threading;
using Hosts;
using TechnologicalKernel.DtmCore;
using Xunit;

namespace TechnologicalKernel.Tests
{
    /// <summary>Starts the DTM the way a frame does, over the AK stand-in's description in data/ak.xml.</summary>
    internal static class Kernel
    {
        public const string DeviceType = "<FDT xmlns=\"x-schema:DtmInitSchema.xml\" xmlns:fdt=\"x-schema:FDTDataTypesSchema.xml\"><DtmInit><fdt:VersionInformation name=\"ATV Drive\" vendor=\"Zallanex Electric\" version=\"1.0\" /></DtmInit></FDT>";

        public static string UserInfo(string userLevel)
        {
            // userLevel goes into the attribute unescaped, so it must hold no quotes or markup.
            return "<FDT xmlns=\"x-schema:FDTUserInformationSchema.xml\"><FDTUserInformation projectName=\"Line 1\" userName=\"Anna\" userLevel=\"" + userLevel + "\" /></FDT>";
        }

        // Mono's Windows Forms filter every window thread's X events through one input method, which is not thread-safe.
        static Kernel()
        {
            Environment.SetEnvironmentVariable("MONO_WINFORMS_XIM_STYLE", "disabled");
        }

        public static AK.ArchiLayer AK { get { return global::AK.ArchiLayer.Current; } }

        /// <summary>Writes the description: data/ak.xml with the given services before its own.</summary>
        public static void Describe(params string[] services)
        {
            // Every call overwrites the same ak.test.xml in the working directory, so the
            // description path always names the services of the latest call.
            string path = Path.GetFullPath("ak.test.xml");
            // Replace acts on every "<AK>" in data/ak.xml. With more than one, the services are
            // copied after each.
            File.WriteAllText(path, File.ReadAllText(Path.Combine("data", "ak.xml")).Replace("<AK>", "<AK>" + string.Concat(services)));
            global::AK.ArchiLayer.DescriptionPath = path;
        }

        public static string Service(string id, string reply)
        {
            return "<Service id=\"" + id + "\">" + reply + "</Service>";
        }

        /// <summary>A new DTM after InitNew() and Environment.</summary>
        public static Dtm Start(Frame frame, params string[] services)
        {
            Describe(services);
            Dtm dtm = new Dtm();
            dtm.InitNew();
            Assert.True(dtm.Environment("Drive1", frame));
            return dtm;
        }

        /// <summary>A DTM set up and configured: InitNew(deviceType), Config, SetCommunication.</summary>
        public static Dtm Configured(Frame frame, string busCategory, params string[] services)
        {
            Dtm dtm = Start(frame, services);
            Assert.True(dtm.InitNew(DeviceType));
            Assert.True(dtm.Config(UserInfo("maintenance")));
            Assert.True(dtm.SetCommunication(new CommunicationDtm(busCategory)));
            return dtm;
        }

        public static void WaitFor(Func<bool> condition)
        {
            // Polls at most 100 times at 50 ms, about 5 seconds. It then asserts once more, so a
            // condition met after the last sleep still passes.
            for (int i = 0; i < 100 && !condition(); i++) Thread.Sleep(50);
            Assert.True(condition());
        }

        public static string Only(Frame frame, string call)
        {
            // Fails unless exactly one call was recorded, and returns that call's text.
            return Assert.Single(frame.CallsTo(call));
        }
    }
}
