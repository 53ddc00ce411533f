/*
 * Waiting dialog for a terminal request. The parameterless constructor builds the message and a
 * hidden Cancel button. The client overload chains to it, keeps the client and makes Cancel
 * visible, so only a form given a client can be cancelled. A click disables Cancel before calling
 * UserCancel, so a second click cannot cancel twice. The form does not close itself.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace LorviRio.Point
{
    /// <summary>
    /// Shown while ProcessTransaction waits on the terminal. With a client, Cancel ends the wait
    /// through the client's UserCancel.
    /// </summary>
    public class StatusForm : Form
    {
        private readonly LorviRioClient client;
        internal readonly Button Cancel;

        public StatusForm()
        {
            Controls.Add(new Label
            {
                Text = "Waiting for the payment terminal.\r\nPlease have the customer follow the prompts on the terminal.",
                Location = new System.Drawing.Point(12, 12),
                Size = new Size(356, 48),
            });
            Cancel = new Button { Text = "Cancel", Location = new System.Drawing.Point(258, 68), Width = 110, Visible = false };
            Cancel.Click += Cancel_Click;
            Controls.Add(Cancel);
            Text = "LorviRio";
            ClientSize = new Size(380, 104);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            // With no control box, the code that showed the form has to close it.
            ControlBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            TopMost = true;
        }

        public StatusForm(LorviRioClient client) : this()
        {
            this.client = client;
            Cancel.Visible = true;
        }

        private void Cancel_Click(object sender, EventArgs e)
        {
            Cancel.Enabled = false;
            client.UserCancel();
        }
    }
}
