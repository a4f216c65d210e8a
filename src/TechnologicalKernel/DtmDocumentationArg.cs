/*
 * Indexes documentation arguments; Count follows DataToPrint = 2, so it is 3.
 */
namespace TechnologicalKernel
{
    internal enum DtmDocumentationArg
    {
        Title = 0,
        SoftwareInfo = 1,
        DataToPrint = 2,
        Count,
    }
}
