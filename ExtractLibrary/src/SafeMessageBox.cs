using System;
using System.Windows.Forms;

namespace ExtractLibrary
{
    /// <summary>
    /// Shows a message box on the thread that owns uiControl, so background-thread callers do not
    /// touch the UI from the wrong thread.
    /// </summary>
    public static class SafeMessageBox
    {
        public static void Show(Control uiControl, string text = "An error occurred", string caption = "Notice", 
			MessageBoxButtons buttons = MessageBoxButtons.OK , MessageBoxIcon icon = MessageBoxIcon.Asterisk)
        {
            // With no owner, or one already disposed, the message is silently dropped.
            if (uiControl == null || uiControl.IsDisposed)
                return;

            if (uiControl.InvokeRequired)
            {
                // Invoke blocks the caller until the user closes the box.
                uiControl.Invoke(new Action(() =>
                {
                    MessageBox.Show(text, caption, buttons, icon);
                }));
            }
            else
            {
                MessageBox.Show(text, caption, buttons, icon);
            }
        }
    }
}
