/*
 * Declares screen hooks keyed by a function id or an invoke id, plus a check before closing.
 */
namespace TechnologicalKernel.Functions
{
    public interface IScreenProvider
    {
        bool LoadUseOfScreen(string functionId);
        bool CloseHMI(string invokeId);
        void OnHmiRelease(string invokeId);
        bool BeforeCloseHMI();
    }
}
