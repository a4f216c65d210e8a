using System.Runtime.InteropServices;

namespace TechnologicalKernel.DtmCore
{
    /// <summary>
    /// This interface or ActiveX class is implemented by the DTM only if it wants to support compare information support. So it is still an optional feature.
    /// </summary>
    [ComVisible(true)]
    public interface IComparableDtm
    {
        //
        // Summary:
        //     Sends a specific device-information needed for comparison.
        //
        // Returns:
        //     Returns the information as text.
        string GetDataToCompare();
        //
        // Summary:
        //     Given a specific textual device-information this method returns TRUE if the
        //     information is considered equal.
        //
        // Parameters:
        //   dataToCompare:
        //     The comparing information as text.
        //
        // Returns:
        //     Returns TRUE if the data are equal; otherwise it returns FALSE.
        bool CompareData(string dataToCompare);
    }
}
