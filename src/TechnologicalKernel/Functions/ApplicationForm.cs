/*
 * Hosts an embedded HMI control in a fixed-size form and runs release checks and closing on the
 * form's own thread through Invoke, so other threads can call CanClose and CloseApplicationForm.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Threading;

namespace TechnologicalKernel.Functions
{
    public partial class ApplicationForm : System.Windows.Forms.Form
    {
        public String invokeId;
        public Thread applicationThread;
        private HMIActiveX embeddedHMI;
        private bool prepareToReleaseResult;
        public bool closing;

        public ApplicationForm()
        {
            // The handle must exist before any cross-thread Invoke, even if the form is never
            // shown.
            this.CreateHandle();
            InitializeComponent();
            BackColor = Color.Red;
            StartPosition = FormStartPosition.CenterScreen;
            AutoSize = false;
            Size = new Size(500, 500);
            closing = false;
        }

        public void SetEmbeddedHMI(HMIActiveX hmi)
        {
            embeddedHMI = hmi;
            // An HMI with no child controls is stored but not shown, and the form stays 500x500.
            if (embeddedHMI != null && embeddedHMI.Controls.Count != 0)
            {
                Size = embeddedHMI.Size;
                Controls.Add(hmi);
            }
        }

        private void PrepareToRelease(Object o)
        {
            prepareToReleaseResult = embeddedHMI.PrepareToRelease();
        }

		public bool CanClose()
		{
			// Invoke blocks until PrepareToRelease has run, so the field read next holds its
			// result.
			Invoke(new SendOrPostCallback(PrepareToRelease), (object)null);
			return prepareToReleaseResult;
		}

		public void CloseApplicationForm()
		{
			if (!closing)
			{
				// Set before Invoke, so later calls skip a second close.
				closing = true;
				Invoke(new SendOrPostCallback(Close), (object)null);
			}
		}

        private void Close(Object obj)
        {
            base.Close();
        }
    }
}
