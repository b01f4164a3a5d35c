/*
 * Builds a borderless white 420×140 confirmation form with no taskbar entry, whose Location is
 * left to the caller because StartPosition is Manual. Its two buttons carry DialogResult values,
 * Yes for "Quitter" and No for "Annuler", so the result of showing it tells the caller whether to
 * quit.
 */
using System.Drawing;
using System.Windows.Forms;

namespace SmartCentral.Desktop
{
    // Bannière de confirmation, style Chrome, avant de quitter : MainForm la place elle-même.
    internal sealed class QuitDialog : Form
    {
        public QuitDialog()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            BackColor = Color.White;
            ClientSize = new Size(420, 140);
            Font = new Font("Segoe UI", 10f);

            var question = new Label
            {
                Text = "Quitter SMART CENTRAL ?",
                Font = new Font("Segoe UI", 13f, FontStyle.Bold),
                Location = new Point(24, 24),
                AutoSize = true
            };
            var quit = new Button
            {
                Text = "Quitter",
                DialogResult = DialogResult.Yes,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(26, 115, 232),
                ForeColor = Color.White,
                Bounds = new Rectangle(296, 84, 100, 32)
            };
            var cancel = new Button
            {
                Text = "Annuler",
                DialogResult = DialogResult.No,
                FlatStyle = FlatStyle.Flat,
                Bounds = new Rectangle(184, 84, 100, 32)
            };
            Controls.AddRange(new Control[] { question, cancel, quit });
            // Enter triggers Quitter and Escape triggers Annuler, through AcceptButton and
            // CancelButton, so the keyboard gives the same two results as the buttons.
            AcceptButton = quit;
            CancelButton = cancel;
        }
    }
}
