// Stand-in for the frame's COM property bag, in which the DTM saves its data set (UCOMIPropertyBag).
using System.Collections.Generic;
using Jigfdt.COMInterop;

namespace Hosts
{
    public class PropertyBag : UCOMIPropertyBag
    {
        public readonly Dictionary<string, object> Properties = new Dictionary<string, object>();

        public void Read(string pszPropName, out object pVar, UCOMIErrorLog pErrorLog)
        {
            Properties.TryGetValue(pszPropName, out pVar);
        }

        public void Write(string pszPropName, ref object pVar)
        {
            Properties[pszPropName] = pVar;
        }
    }
}
