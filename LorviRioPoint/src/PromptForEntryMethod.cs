/*
 * Modal choice between presenting the card at the terminal and keying it in. Both buttons close
 * the dialog with OK, so DialogResult cannot tell them apart. Only PromptForCard, set by the Keyed
 * click handler, records the choice. Enter picks the terminal.
 */
using System.Drawing;
using System.Windows.Forms;

namespace LorviRio.Point
{
    /// <summary>
    /// Asks whether the card is presented at the terminal or keyed in; PromptForCard is true for
    /// keyed in.
    /// </summary>
    public class PromptForEntryMethod : Form
    {
        public bool PromptForCard;
        internal readonly Button Terminal, Keyed;

        public PromptForEntryMethod()
        {
            Controls.Add(new Label { Text = "How will the card be entered?", Location = new System.Drawing.Point(12, 12), AutoSize = true });
            Terminal = new Button { Text = "At the terminal", Location = new System.Drawing.Point(12, 44), Width = 170, DialogResult = DialogResult.OK };
            Keyed = new Button { Text = "Keyed in", Location = new System.Drawing.Point(198, 44), Width = 170, DialogResult = DialogResult.OK };
            // PromptForCard stays false for the terminal button and is never reset, so a reused
            // instance keeps a true from an earlier click.
            Keyed.Click += (s, e) => PromptForCard = true;
            Controls.Add(Terminal);
            Controls.Add(Keyed);
            AcceptButton = Terminal;
            Text = "Card Entry";
            ClientSize = new Size(380, 80);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ControlBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            TopMost = true;
        }
    }
}
