using System;

/// <summary>
/// This class watches over the exceptions that come from the PS3 side. It helps parse
/// the outgoing from the System-Server.
/// </summary>
namespace TechnologicalKernel.DtmCore
{
    /// <summary>
    /// Carries only a message; no inner exception is kept.
    /// </summary>
    internal class ServiceExecutionException : Exception
    {
        public ServiceExecutionException(string message) : base(message)
        {
        }
    }
}
