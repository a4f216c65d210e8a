/*
 * Dtm is exposed to COM as the class a frame creates, and it fills in DtmWrapper's overrides:
 * HMIActiveX's GUID and ProgID for its ActiveX control, a fixed application id, and no archive
 * list.
 */
using System.Runtime.InteropServices;
using TechnologicalKernel.Functions;

namespace TechnologicalKernel.DtmCore
{
    /// <summary>
    /// The DTM class that an FDT frame creates.
    /// </summary>
    [ComVisible(true), Guid("3f360919-92e6-4601-9223-d29c26683124"), ClassInterface(ClassInterfaceType.AutoDual)]
    public class Dtm : DtmWrapper
    {
        public override string GetActiveXGuid()
        {
            return typeof(HMIActiveX).GUID.ToString("B");
        }

        public override string GetActiveXProgId()
        {
            // Marshal.GenerateProgIdForType returns HMIActiveX's ProgId attribute when it has one,
            // and otherwise its full type name.
            return Marshal.GenerateProgIdForType(typeof(HMIActiveX));
        }

        protected override string GetAppId()
        {
            return "TechnologicalKernel";
        }

        protected override object[] GetArchiveList()
        {
            return null;
        }
    }
}
