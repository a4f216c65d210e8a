using System;
using System.Runtime.InteropServices;

using CommonTools.IO;

using TechnologicalKernel.Functions;

namespace TechnologicalKernel.DtmCore
{
    /// <summary>
    /// Public interface giving access to the private dialog screen
    /// </summary>
    [ComVisible(true), Guid("C0C0B9D1-8FAD-460e-B738-5E717DBF5F03"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IHMIEntryPoint
    {
        /// <summary>
        /// Gets the screen provider interface that has to be returned by the private screen.
        /// </summary>
        /// <returns>Returns the screen provider interface.</returns>
        IScreenProvider GetScreenProvider();

        /// <summary>
        /// Gets the files manager interface that has to be returned by the private screen.
        /// </summary>
        IFilesManager GetFilesManager();
    }
}
