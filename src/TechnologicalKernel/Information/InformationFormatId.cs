/*
 * Holds one information format, PropertyList, whose value is 0.
 */
namespace TechnologicalKernel.Information
{
    internal enum InformationFormatId
    {
        PropertyList
    }
}
