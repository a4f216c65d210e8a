using System;
using Jigfdt.Fdt100;

namespace TechnologicalKernel.Communication
{
	/// <summary>
	/// This class is used to send a disconnect request to the fieldbus.
	/// </summary>
	internal class DisconnectParameters : RequestParameters
	{

		#region Data
		/// <summary>
		/// Fdt disconnect request.
		/// </summary>
		private readonly string disconnectRequest;
		#endregion




		#region Interface
		/// <summary>
		/// Constructor
		/// </summary>
		public DisconnectParameters(string disconnectRequest, IFdtCommunication comDtm, string invokeId, IFdtCommunicationEvents launcher, string systemTag) 
			: base(comDtm, invokeId, launcher, systemTag)
		{
			this.disconnectRequest = disconnectRequest;
		}
		#endregion


		#region Private methods
		/// <summary>
		/// Send a disconnect request.
		/// </summary>
		/// <returns>True if the request has been sent.</returns>
		protected override bool SendRequest()
		{
			bool res = false;

			try
			{
				// Only invokeId and the request string are passed, with no launcher or protocol
				// id. An exception counts as false, so Request sets requestFinished.
				res = fdtCommunication.DisconnectRequest(invokeId, disconnectRequest);
			}
			catch(Exception)
			{
			}

			return res;
		}
		#endregion
	}
}
