using System;
using System.Threading;
using Jigfdt.Fdt100;

namespace TechnologicalKernel.Communication
{
	/// <summary>
	/// This is a base class for FDT communication requests.
	/// </summary>
	internal abstract class RequestParameters
	{
		#region Data
		/// <summary>
		/// Settable object used to tell the thread to start the request when 
		/// it will be charged with one.
		/// </summary>
		public readonly ManualResetEvent startRequest;

		/// <summary>
		/// Settable object used to tell the calling program that the the 
		/// current request have finished.
		/// </summary>
		public readonly ManualResetEvent requestFinished;

		/// <summary>
		/// This object tells if the request have been sent or not.
		/// </summary>
		private bool requestSent;

		/// <summary>
		/// The FDT Communication interface for send the request to.
		/// </summary>
		protected readonly IFdtCommunication fdtCommunication;
		
		/// <summary>
		/// Id of the request.
		/// </summary>
		protected readonly String invokeId;

		/// <summary>
		/// The launcher that demanded the request.
		/// </summary>
		protected readonly IFdtCommunicationEvents launcher;
		
		/// <summary>
		/// The system tag of the target of the technological kernel.
		/// </summary>
		protected readonly String systemTag;
		#endregion


		#region Properties
		/// <summary>
		/// Tells if the request have been sent to the fieldbus or not.
		/// </summary>
		public bool RequestSent
		{
			get { return requestSent; }
			set { requestSent = value; }
		}
		#endregion

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="comDtm">The interface used to send the request to the fieldbus.</param>
		/// <param name="invokeId">The Id affected to this request.</param>
		/// <param name="launcher">The com Dtm the result of the request will be transmit to.</param>
		/// <param name="systemTag">The system tag of the target the technological kernel is running for.</param>
		public RequestParameters(IFdtCommunication comDtm, String invokeId, IFdtCommunicationEvents launcher, String systemTag)
		{
			this.fdtCommunication = comDtm;
			this.invokeId = invokeId;
			this.systemTag = systemTag;
			this.launcher = launcher;
			// Both events start unsignaled. Request blocks until startRequest is set, and a caller
			// waiting on requestFinished keeps waiting until it is set.
			this.startRequest = new ManualResetEvent(false);
			this.requestFinished = new ManualResetEvent(false);
			this.requestSent = false;
		}


		#region Protected methods
		/// <summary>
		/// Start a FDT Communication request and wait for its response.
		/// </summary>
		/// <param name="state"></param>
		public void Request(object state)
		{
			// The object parameter fits a WaitCallback, so this can run on a pool thread.
			// startRequest is a ManualResetEvent and stays set once signaled, so a later call to
			// Request passes straight through and sends again.
			startRequest.WaitOne();

			try
			{
				requestSent = SendRequest();
			}
			catch(Exception)
			{
				requestSent = false;
			}

			// Only a failed send sets requestFinished here. After a successful send it stays
			// unset.
			if(!requestSent)					// Pour indiquer au programme que la demande a échoué
			{
				requestFinished.Set();
			}
		}

		/// <summary>
		/// Send a communication request.
		/// </summary>
		/// <returns>True if the request has successfuly passed. False otherwise.</returns>
		protected abstract bool SendRequest();
		#endregion
	}
}
