// Stand-in for the HMI manager assembly that HMIActiveX loads by name (HMIManager, same version as the kernel):
// it builds a plain screen control that shows which function it was asked for.
using System.Drawing;
using System.Windows.Forms;
using System.Xml.Linq;
using KernelInterfaces;
using KernelInterfaces.Techno;

namespace HMIManager.Manager
{
    public class HMIManager : IPanelLoader
    {
        public HMIManager(IAKUIMessaging messaging)
        {
            Messaging = messaging;
        }

        /// <summary>The messaging the screens use to talk to the architecture layer.</summary>
        public IAKUIMessaging Messaging { get; private set; }

        public void SetHelpFilter() { }

        public void RemoveHelpFilter() { }

        public object RetreiveUseOfScreen(string functionCall)
        {
            XAttribute functionId = XElement.Parse(functionCall).Element(XName.Get("FDTFunctionCall", "x-schema:DTMFunctionCallSchema.xml"))
                ?.Attribute(XName.Get("functionId", "x-schema:DTMFunctionsSchema.xml"));
            return new Screen("Function " + (string)functionId);
        }

        public void Release() { }
    }

    /// <summary>A screen showing its function and the operation phase it is displayed in.</summary>
    public class Screen : UserControl, IScreen
    {
        private readonly Label label = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter };

        public Screen(string text)
        {
            Name = text;
            label.Text = text;
            Size = new Size(400, 300);
            Controls.Add(label);
        }

        public void Display(IScreenContainer container, string operationPhase)
        {
            label.Text = Name + " (" + operationPhase + ")";
        }

        public void SetPresenterProperty(string kind, string propertyId, string value)
        {
            label.Text += "\n" + propertyId + " = " + value;
        }
    }
}
