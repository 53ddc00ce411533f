/*
 * Collects the card for a Clearent client in one of two ways and leaves the outcome in public
 * fields that the caller reads after the dialog closes. A swipe ends when the reader sends Enter.
 * The masked text box's content is then stored on the client as EncryptedTrackData, and
 * MsrFormResult becomes CardSwiped. Manual entry opens HppForm modally, and only its OK copies the
 * form's Result into HppResult. Closing by Cancel or Escape leaves MsrFormResult at Cancelled and
 * HppResult empty.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace LorviRio.Clearent
{
    /// <summary>
    /// Waits for a swipe from a keyboard-wedge card reader; the reader's Enter ends the swipe. The
    /// manual-entry button runs the hosted payment page instead.
    /// </summary>
    public class MsrForm : Form
    {
        public MsrFormResult MsrFormResult = MsrFormResult.Cancelled;
        public string HppResult = string.Empty;

        private readonly LorviRioClient client;
        internal readonly TextBox Swipe;

        public MsrForm(LorviRioClient client)
        {
            this.client = client;
            var prompt = new Label { Text = "Please swipe the card.", Location = new Point(12, 12), AutoSize = true };
            Swipe = new TextBox { Location = new Point(12, 40), Width = 356, UseSystemPasswordChar = true };
            Swipe.KeyDown += Swipe_KeyDown;
            var manual = new Button { Text = "Manual Entry", Location = new Point(12, 76), Width = 110 };
            manual.Click += Manual_Click;
            var cancel = new Button { Text = "Cancel", Location = new Point(258, 76), Width = 110, DialogResult = DialogResult.Cancel };
            Controls.AddRange(new Control[] { prompt, Swipe, manual, cancel });
            CancelButton = cancel;
            Text = "Swipe Card";
            ClientSize = new Size(380, 112);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            TopMost = true;
        }

        private void Swipe_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Enter)
                return;
            // Marking the Enter as handled stops it from going on to the text box as a key press.
            e.SuppressKeyPress = true;
            client.EncryptedTrackData = Swipe.Text;
            MsrFormResult = MsrFormResult.CardSwiped;
            DialogResult = DialogResult.OK;
        }

        private void Manual_Click(object sender, EventArgs e)
        {
            using (var hpp = new Gui.HppForm(client))
            {
                // If the payment page closes with anything but OK, control returns here and this
                // dialog stays open, so the user can still swipe or cancel.
                if (hpp.ShowDialog(this) != DialogResult.OK)
                    return;
                HppResult = hpp.Result;
                MsrFormResult = MsrFormResult.HppTransaction;
                DialogResult = DialogResult.OK;
            }
        }
    }
}
