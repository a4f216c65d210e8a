/*
 * Tells persistent storage from transient; Null, value 0, is the default.
 */
namespace TechnologicalKernel.DtmCore
{
    public enum StorageState
    {
        Null,
        Persistent,
        Transient,
    }
}
