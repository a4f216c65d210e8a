using System;
using System.Windows.Forms;
using System.Drawing;
using System.Threading;

namespace TechnologicalKernel.Functions
{
    public partial class ApplicationForm : System.Windows.Forms.Form
    {
        public String invokeId;
        private HMIActiveX embeddedHMI;
        private SynchronizationContext creationContext;
        private bool prepareToReleaseResult;
        public bool closing;

        public ApplicationForm()
        {
            this.CreateHandle();
            InitializeComponent();
            BackColor = Color.Red;
            StartPosition = FormStartPosition.CenterScreen;
            AutoSize = false;
            Size = new Size(500, 500);
            creationContext = SynchronizationContext.Current;
            closing = false;
        }

        public void SetEmbeddedHMI(HMIActiveX hmi)
        {
            embeddedHMI = hmi;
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
			creationContext.Send(new SendOrPostCallback(PrepareToRelease), null);
			return prepareToReleaseResult;
		}

		public void CloseApplicationForm()
		{
			if (!closing)
			{
				closing = true;
				creationContext.Send(new SendOrPostCallback(Close), null);
			}
		}

        private void Close(Object obj)
        {
            base.Close();
        }
    }
}
