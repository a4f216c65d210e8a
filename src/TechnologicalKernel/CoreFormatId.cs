/*
 * Numbers the core data formats explicitly, from DeviceInfo at 0 to DtmDocumentation at 7.
 */
namespace TechnologicalKernel
{
    internal enum CoreFormatId
    {
        DeviceInfo = 0,
        UserInfo = 1,
        StdError = 2,
        ZallanexError = 3,
        DeviceIdentInfo = 4,
        DtmInfo = 5,
        Parameters = 6,
        DtmDocumentation = 7,
    }
}
