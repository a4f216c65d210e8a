// Does the FDT frame's part: creates the DTM, hands it the frame stand-in and runs a script of calls.
// Usage: FrameHost [script] [--ak description.xml] [--bag bag.xml]
//   Each script line is a method name and its arguments; "@path" stands for the text of a file, "quoted words" for one argument,
//   SetCommunication takes a bus category (ModbusSerial, ModbusTCP, CANopen or its id) for a communication DTM stand-in,
//   Import and Export take a file path for the stream, and "Wait ms" lets a window or an asynchronous event show.
//   The word "frame" hands an interface parameter the frame stand-in, a UiEventMessage[] parameter takes one message
//   whose Content is the word, and "Interface.Method" names a method the DTM implements explicitly.
//   "Peer TAG BAGFILE" puts a second DTM in the frame's topology under TAG, created as the first one is.
//   The bag file, when it exists, is loaded (Load) instead of InitNew(); the script's Save writes it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Hosts;
using Jigfdt.Fdt100;
using KernelInterfaces.Techno;
using TechnologicalKernel.DtmCore;

namespace FrameHost
{
    public static class Program
    {
        /// <summary>The bus category of the script's last SetCommunication, for the channels' parameters.</summary>
        private static string busCategory = "";

        public static int Main(string[] args)
        {
            string script = null, bagPath = null;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--ak") AK.ArchiLayer.DescriptionPath = Path.GetFullPath(args[++i]);
                else if (args[i] == "--bag") bagPath = args[++i];
                else script = args[i];
            }

            Frame frame = new Frame();
            PropertyBag bag = new PropertyBag();
            Dtm dtm = Create("FrameHost", frame, bag, bagPath);

            TextReader lines = script == null ? Console.In : new StreamReader(script);
            string line;
            while ((line = lines.ReadLine()) != null)
            {
                if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#")) continue;
                try
                {
                    Run(dtm, frame, bag, bagPath, line);
                }
                catch (Exception e)
                {
                    Console.WriteLine(line.Split(' ')[0] + " failed: " + (e.InnerException ?? e).Message);
                }
            }
            return 0;
        }

        /// <summary>Creates a DTM as a frame does: Load from the bag file when it exists, else InitNew(), then Environment.</summary>
        private static Dtm Create(string systemTag, Frame frame, PropertyBag bag, string bagPath)
        {
            Dtm dtm = new Dtm();
            if (bagPath != null && File.Exists(bagPath))
            {
                foreach (XElement property in XElement.Load(bagPath).Elements("Property"))
                    bag.Properties[(string)property.Attribute("name")] = property.Value;
                dtm.Load(bag, null);
            }
            else
            {
                dtm.InitNew();
            }
            Console.WriteLine("Environment -> " + dtm.Environment(systemTag, frame));
            return dtm;
        }

        private static void Run(Dtm dtm, Frame frame, PropertyBag bag, string bagPath, string line)
        {
            List<string> words = Regex.Matches(line, "\"([^\"]*)\"|(\\S+)").Cast<Match>()
                .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToList();
            string name = words[0];
            List<string> arguments = words.Skip(1).Select(w => w.StartsWith("@") ? File.ReadAllText(w.Substring(1)) : w).ToList();

            if (name == "Wait")
            {
                System.Threading.Thread.Sleep(int.Parse(arguments[0]));
                return;
            }
            if (name == "Save")
            {
                dtm.Save(bag, true, true);
                if (bagPath != null)
                    new XElement("Bag", bag.Properties.Select(p => new XElement("Property", new XAttribute("name", p.Key), p.Value))).Save(bagPath);
                Console.WriteLine("Save -> " + string.Join(", ", bag.Properties.Keys));
                return;
            }

            if (name == "Peer")
            {
                frame.Dtms[arguments[0]] = Create(arguments[0], frame, new PropertyBag(), arguments.ElementAtOrDefault(1));
                return;
            }

            string[] parts = name.Split('.');
            Type owner = parts.Length == 1 ? dtm.GetType() : dtm.GetType().GetInterface(parts[0]);
            MethodInfo method = owner?.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(m => m.Name == parts.Last() && m.GetParameters().Length == arguments.Count);
            if (method == null)
            {
                Console.WriteLine(name + ": no such method with " + arguments.Count + " argument(s)");
                return;
            }
            ParameterInfo[] parameters = method.GetParameters();
            object[] values = new object[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
            {
                Type type = parameters[i].ParameterType;
#pragma warning disable 618
                if (type == typeof(System.Runtime.InteropServices.UCOMIStream))
                    values[i] = new FileComStream(arguments[i]);
#pragma warning restore 618
                else if (type == typeof(IFdtCommunication))
                    values[i] = new CommunicationDtm(busCategory = (string)typeof(CommunicationDtm).GetField(arguments[i])?.GetValue(null) ?? arguments[i]);
                else if (type.IsInstanceOfType(frame) && arguments[i] == "frame")
                    values[i] = frame;
                else if (type == typeof(UiEventMessage[]))
                    values[i] = new[] { new UiEventMessage { Content = arguments[i] } };
                else
                    values[i] = type.IsByRef ? null : Convert.ChangeType(arguments[i], type, CultureInfo.InvariantCulture);
            }
            object result = method.Invoke(dtm, values);
            string outs = string.Concat(parameters.Where(p => p.IsOut).Select(p => ", " + p.Name + " = " + values[p.Position]));
            Console.WriteLine(name + " -> " + (method.ReturnType == typeof(void) ? "done" : Convert.ToString(result, CultureInfo.InvariantCulture)) + outs);
            if (result is IFdtChannelCollection channels)
            {
                foreach (IFdtChannel channel in channels)
                    Console.WriteLine("  " + channel.GetChannelPath() + ": " + channel.GetChannelParameters("", busCategory));
            }
        }
    }
}
