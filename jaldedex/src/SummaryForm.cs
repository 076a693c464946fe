/*
 * Shows a message in a small always-on-top window centred on screen, with a label over most of the
 * client area and a Close button that closes the form.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace jaldedex
{
    public class SummaryForm : Form
    {
        public SummaryForm(string message)
        {
            Text = "Copy Summary";
            TopMost = true;
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(330, 150);

            // Sizes come from ClientSize after Size is set, giving the label a 5-pixel margin at
            // the sides and top.
            Label messageLabel = new Label()
            {
                Text = message,
                Width = ClientSize.Width - 10,
                Height = ClientSize.Height - 30,
                Top = 5,
                Left = 5,
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Color.White,
                BackColor = Color.FromArgb(56, 56, 56),
                Font = new Font("Arial", 11f)
            };
            Controls.Add(messageLabel);

            // The left edge is half the client width minus half the 76-pixel button width, which
            // centres it horizontally.
            Button closeButton = new Button()
            {
                Text = "Close",
                BackColor = Color.Green,
                ForeColor = Color.White,
                Size = new Size(76, 25),
                Location = new Point(ClientSize.Width / 2 - 38, ClientSize.Height - 30),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right
            };
            closeButton.Click += CloseButton_Click;
            Controls.Add(closeButton);
        }

        private void CloseButton_Click(object sender, EventArgs e)
        {
            Close();
        }
    }
}
