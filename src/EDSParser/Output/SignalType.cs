/*
 * Tells input signals from output signals; Input is 0 and Output is 1.
 */
namespace EDSParser.Output
{
    internal enum SignalType
    {
        Input,
        Output,
    }
}
