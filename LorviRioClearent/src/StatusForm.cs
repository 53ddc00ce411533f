using System.Drawing;
using System.Windows.Forms;

namespace LorviRio.Clearent
{
    /// <summary>
    /// Shown while a request is under way: names the transaction and, for a device request, tells
    /// the user that the customer follows the prompts on the card terminal.
    /// </summary>
    public class StatusForm : Form
    {
        internal readonly Label Message;

        public StatusForm(LorviRioClient client)
        {
            string transaction = string.IsNullOrWhiteSpace(client.TransactionType) ? "request" : client.TransactionType;
            Message = new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                Text = "Processing " + transaction + "..." +
                    (client.isDeviceRequest ? "\r\nPlease have the customer follow the prompts on the card terminal." : ""),
            };
            Controls.Add(Message);
            Text = "LorviRio";
            ClientSize = new Size(380, 110);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ControlBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            TopMost = true;
        }
    }
}
