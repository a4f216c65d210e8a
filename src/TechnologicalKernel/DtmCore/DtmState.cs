/*
 * Lists DTM lifecycle states; declaration order sets the values, Null 0 through Zombie 12, so
 * reordering members changes them.
 */
namespace TechnologicalKernel.DtmCore
{
    internal enum DtmState
    {
        Null,
        CommunicationSet,
        Configured,
        Destroyed,
        NewCreated,
        ExistingCreated,
        GoingOnline,
        GoingOffline,
        NewEnabled,
        Online,
        Running,
        Up,
        Zombie
    }
}
