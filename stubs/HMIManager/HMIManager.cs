// Stand-in for the HMI manager assembly that HMIActiveX loads by name (HMIManager, same version as the kernel):
// it builds a plain screen control that shows which function it was asked for. When displayed, the screen sends its function
// as one request message to the architecture layer through the messaging, and shows (and prints) the reply and each UI event.
using System;
using System.Drawing;
using System.Linq;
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
            return new Screen("Function " + (string)functionId, Messaging);
        }

        public void Release() { }
    }

    /// <summary>A screen showing its function, the operation phase it is displayed in, and what the architecture layer answers.</summary>
    public class Screen : UserControl, IScreen
    {
        private readonly Label label = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter };
        private readonly IAKUIMessaging messaging;

        public Screen(string text, IAKUIMessaging messaging)
        {
            Name = text;
            this.messaging = messaging;
            label.Text = text;
            Size = new Size(400, 300);
            Controls.Add(label);
        }

        public void Display(IScreenContainer container, string operationPhase)
        {
            label.Text = Name + " (" + operationPhase + ")";
            Console.WriteLine("screen: sends " + Name);
            UiResponseMessage reply = messaging.EndSendMessages(messaging.BeginSendMessages(new[] { new UiRequestMessage { Content = Name } }, null, null)).Single();
            Console.WriteLine("screen: gets " + reply.Content);
            label.Text += "\n" + reply.Content;
            messaging.DtmSpecificEventOccured += events =>
            {
                Console.WriteLine("screen: event " + events.Single().Content);
                BeginInvoke(new Action(() => label.Text += "\n" + events.Single().Content));
            };
        }

        public void SetPresenterProperty(string kind, string propertyId, string value)
        {
            label.Text += "\n" + propertyId + " = " + value;
        }
    }
}
