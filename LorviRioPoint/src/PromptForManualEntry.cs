/*
 * Modal yes/no question asked after a cancel at the terminal. Yes and No close the dialog with
 * DialogResult.Yes and DialogResult.No. The Yes click also sets PromptForCard, so a caller may
 * read either one. Escape acts as No through CancelButton and leaves PromptForCard false.
 */
using System.Drawing;
using System.Windows.Forms;

namespace LorviRio.Point
{
    /// <summary>
    /// After the customer cancelled at the terminal, asks whether to key the card in instead;
    /// PromptForCard is true for yes.
    /// </summary>
    public class PromptForManualEntry : Form
    {
        /// <summary>
        /// Stays false unless Yes was clicked; nothing resets it.
        /// </summary>
        public bool PromptForCard;
        internal readonly Button Yes, No;

        public PromptForManualEntry()
        {
            Controls.Add(new Label { Text = "The card was cancelled at the terminal.\r\nKey the card in instead?", Location = new System.Drawing.Point(12, 12), Size = new Size(356, 36) });
            Yes = new Button { Text = "Yes", Location = new System.Drawing.Point(12, 56), Width = 170, DialogResult = DialogResult.Yes };
            No = new Button { Text = "No", Location = new System.Drawing.Point(198, 56), Width = 170, DialogResult = DialogResult.No };
            Yes.Click += (s, e) => PromptForCard = true;
            Controls.Add(Yes);
            Controls.Add(No);
            CancelButton = No;
            Text = "Manual Entry";
            ClientSize = new Size(380, 92);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ControlBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            TopMost = true;
        }
    }
}
