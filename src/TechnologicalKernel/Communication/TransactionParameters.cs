using System;
using Jigfdt.Fdt100;

namespace TechnologicalKernel.Communication
{
	/// <summary>
	/// This class is used to request a transaction with a device on the fieldbus.
	/// </summary>
	internal class TransactionParameters : RequestParameters
	{
		#region Data
		/// <summary>
		/// Fdt transaction request.
		/// </summary>
		private readonly string transactionRequest;
		#endregion



		#region Interface
		/// <summary>
		/// Constructor
		/// </summary>
		public TransactionParameters(IFdtCommunication comDtm, String invokeId, IFdtCommunicationEvents launcher, String transactionRequest, String systemTag) 
			: base(comDtm, invokeId, launcher, systemTag)
		{
			this.transactionRequest = transactionRequest;
		}
		#endregion


		#region Private methods
		/// <summary>
		/// Send a tranaction request.
		/// </summary>
		/// <returns>True if the request has successfuly passed. False otherwise.</returns>
		protected override bool SendRequest()
		{
			try
			{
				// An exception from the interface becomes false. Request then treats it as an
				// unsent request and signals requestFinished.
				return fdtCommunication.TransactionRequest(invokeId, transactionRequest);
			}
			catch(Exception)
			{
				return false;
			}
		}
		#endregion
	}
}
