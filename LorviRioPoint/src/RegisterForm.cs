/*
 * Dialog that shows a pairing entry code in large bold type for the user to key in at the
 * terminal. It has no buttons and no control box, so it offers the user no way to close it; the
 * code that showed it has to close it.
 */
using System.Drawing;
using System.Windows.Forms;

namespace LorviRio.Point
{
    /// <summary>
    /// Shows the entry code to key in at the terminal while OpenDevice pairs with it.
    /// </summary>
    public class RegisterForm : Form
    {
        public RegisterForm(string entryCode)
        {
            Controls.Add(new Label
            {
                Text = "Pairing with the payment terminal.\r\nKey in this entry code at the terminal:",
                Location = new System.Drawing.Point(12, 12),
                Size = new Size(356, 36),
            });
            // The entry code is shown exactly as passed, with no formatting; a null code shows an
            // empty label.
            Controls.Add(new Label
            {
                Text = entryCode,
                Font = new Font(FontFamily.GenericSansSerif, 24F, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleCenter,
                Location = new System.Drawing.Point(12, 52),
                Size = new Size(356, 48),
            });
            Text = "LorviRio";
            ClientSize = new Size(380, 112);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ControlBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            TopMost = true;
        }
    }
}
