/*
 * Shows a small fixed-size dark dialog with a title, a status line and a 0–100 progress bar. The
 * bootstrapper updates it through SetStatus while doing blocking work on the same thread.
 */
using System.Drawing;
using System.Windows.Forms;

namespace GenesisBootstrap
{
    sealed class ProgressWindow : Form
    {
        private readonly Label _title;
        private readonly Label _status;
        private readonly ProgressBar _progress;

        public ProgressWindow()
        {
            Text = "Genesis";
            ClientSize = new Size(430, 130);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = true;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(11, 13, 15);
            ForeColor = Color.White;

            _title = new Label();
            _title.Text = "Genesis Launcher";
            _title.Font = new Font("Segoe UI", 14, FontStyle.Bold);
            _title.AutoSize = true;
            _title.Location = new Point(20, 18);

            _status = new Label();
            _status.Text = "Checking launcher...";
            _status.Font = new Font("Segoe UI", 9, FontStyle.Regular);
            // Fixed size instead of AutoSize, so long status text is clipped rather than resizing
            // the label past the window.
            _status.AutoSize = false;
            _status.Size = new Size(390, 24);
            _status.Location = new Point(20, 55);
            _status.ForeColor = Color.Gainsboro;

            _progress = new ProgressBar();
            _progress.Minimum = 0;
            _progress.Maximum = 100;
            _progress.Value = 0;
            _progress.Size = new Size(390, 18);
            _progress.Location = new Point(20, 88);

            Controls.Add(_title);
            Controls.Add(_status);
            Controls.Add(_progress);
        }

        /// <summary>
        /// Clamps percent because ProgressBar.Value throws outside Minimum..Maximum, so -5 shows 0
        /// and 120 shows 100. Null text shows as empty. DoEvents repaints and handles input between
        /// blocking steps, since no message loop runs otherwise.
        /// </summary>
        public void SetStatus(string text, int percent)
        {
            if (percent < 0) percent = 0;
            if (percent > 100) percent = 100;
            _status.Text = text ?? "";
            _progress.Value = percent;
            Application.DoEvents();
        }
    }
}
