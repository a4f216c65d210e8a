/*
 * Names function message formats; several Args members have a matching Ret member, and values run
 * from 0 to 10 in declaration order.
 */
namespace TechnologicalKernel.Functions
{
    internal enum FunctionsFormatId
    {
        OpenScreenInModalWindowArgs,
        OpenScreenInModalWindowRet,
        OpenScreenInEmbbeddedWindowArgs,
        OpenScreenInEmbbeddedWindowRet,
        OpenScreenMessageInModalWindowArgs,
        OpenScreenMessageInModalWindowRet,
        SetSystemGuiLabelArgs,
        InvokeFunctionRequestArgs,
        GetFunctionsArgs,
        GetFunctionsRet,
        EnablePrivateDialogArgs
    }
}
