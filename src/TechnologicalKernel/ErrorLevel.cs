/*
 * Orders error levels from None at 0 to FatalError at 3.
 */
namespace TechnologicalKernel
{
    public enum ErrorLevel
    {
        None,
        Warning,
        SaveAndUnload,
        FatalError
    }
}
