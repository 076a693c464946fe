/*
 * Shows a given message in a fixed-size, always-on-top window centred on screen, with a dark label
 * filling most of the client area and a Close button along the bottom that closes the form.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

public class SummaryForm : Form
{
    public SummaryForm(string message)
    {
        this.Text = "Copy Summary";
        this.TopMost = true;
        this.StartPosition = FormStartPosition.CenterScreen;
        // The label and button below are sized and placed from ClientSize, so this size must be
        // set before they are built.
        this.Size = new Size(330, 150);

        Label lblMessage = new Label()
        {
            Text = message,
            Width = ClientSize.Width - 10,
            Height = ClientSize.Height - 30,
            Top = 5,
            Left = 5,
            TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = Color.White,
            BackColor = Color.FromArgb(56, 56, 56),
            Font = new Font("Arial", 11)
        };

        this.Controls.Add(lblMessage);

        // Subtracting 38, half the 76-pixel width, centres the button horizontally.
        Button btnClose = new Button()
        {
            Text = "Close",
            BackColor = Color.Green,
            ForeColor = Color.White,
            Size = new System.Drawing.Size(76, 25),
            Location = new Point(ClientSize.Width / 2 - 38, ClientSize.Height - 30),
            Anchor = AnchorStyles.Bottom | AnchorStyles.Right
        };
        btnClose.Click += new EventHandler(this.CloseButton_Click);

        this.Controls.Add(btnClose);
    }

    private void CloseButton_Click(object sender, EventArgs e)
    {
        this.Close();
    }
}
