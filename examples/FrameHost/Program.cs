// Does the FDT frame's part: creates the DTM, hands it the frame stand-in and runs a script of calls.
// Usage: FrameHost [script] [--ak description.xml] [--bag bag.xml]
//   Each script line is a method name and its arguments; "@path" stands for the text of a file, "quoted words" for one argument,
//   SetCommunication takes a bus category (ModbusSerial, ModbusTCP, CANopen or its id) for a communication DTM stand-in,
//   Import and Export take a file path for the stream, and "Wait ms" lets a window or an asynchronous event show.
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
using TechnologicalKernel.DtmCore;

namespace FrameHost
{
    public static class Program
    {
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
            Dtm dtm = new Dtm();
            PropertyBag bag = new PropertyBag();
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
            Console.WriteLine("Environment -> " + dtm.Environment("FrameHost", frame));

            TextReader lines = script == null ? Console.In : new StreamReader(script);
            string line;
            while ((line = lines.ReadLine()) != null)
            {
                if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#")) continue;
                try
                {
                    Run(dtm, bag, bagPath, line);
                }
                catch (Exception e)
                {
                    Console.WriteLine(line.Split(' ')[0] + " failed: " + (e.InnerException ?? e).Message);
                }
            }
            return 0;
        }

        private static void Run(Dtm dtm, PropertyBag bag, string bagPath, string line)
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

            MethodInfo method = dtm.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(m => m.Name == name && m.GetParameters().Length == arguments.Count);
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
                    values[i] = new CommunicationDtm((string)typeof(CommunicationDtm).GetField(arguments[i])?.GetValue(null) ?? arguments[i]);
                else
                    values[i] = type.IsByRef ? null : Convert.ChangeType(arguments[i], type, CultureInfo.InvariantCulture);
            }
            object result = method.Invoke(dtm, values);
            string outs = string.Concat(parameters.Where(p => p.IsOut).Select(p => ", " + p.Name + " = " + values[p.Position]));
            Console.WriteLine(name + " -> " + (method.ReturnType == typeof(void) ? "done" : Convert.ToString(result, CultureInfo.InvariantCulture)) + outs);
        }
    }
}
