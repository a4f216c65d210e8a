/*
 * Lists data set states; a field of this type left unassigned defaults to Null, value 0.
 */
namespace TechnologicalKernel.DtmCore
{
    internal enum DataSetState
    {
        Null,
        Default,
        ValidModified,
        InvalidModified,
        AllDataLoaded,
        Zombie
    }
}
