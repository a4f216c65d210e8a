using System;
using Jigfdt.Fdt100;

namespace TechnologicalKernel.Communication
{
	/// <summary>
	/// This class is used to request a connection to the fieldbus.
	/// </summary>
	internal class ConnectParameters : RequestParameters
	{

		#region Data
		/// <summary>
		/// Fdt connect request
		/// </summary>
		private readonly string connectRequest;

		/// <summary>
		/// Protocol id
		/// </summary>
		private readonly string protocolId;
		#endregion




		#region Interface
		/// <summary>
		/// Constructor
		/// </summary>
		public ConnectParameters(IFdtCommunication comDtm, string fdtConnectRequest, string invokeId, IFdtCommunicationEvents launcher, string protocolId, string systemTag) 
			: base(comDtm, invokeId, launcher, systemTag)
		{
			this.connectRequest = fdtConnectRequest;
			this.protocolId = protocolId;
		}
		#endregion


		#region Private methods
		/// <summary>
		/// Send a connect request.
		/// </summary>
		/// <returns>True if the request has successfuly passed. False otherwise.</returns>
		protected override bool SendRequest()
		{
			bool res = false;

			try
			{
				// Any exception from the communication interface is reported as false. Request
				// then treats it like a refused connect and sets requestFinished.
				res = fdtCommunication.ConnectRequest(launcher, invokeId, protocolId, connectRequest);
			}
			catch(Exception)
			{
			}

			return res;
		}
		#endregion
	}
}
