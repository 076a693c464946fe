using System.Reflection;
using System.Windows.Forms;
using Xunit;

// Windows Forms under Mono: the tests that build windows run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Ui
{
    /// <summary>Raises a control's event the way Windows Forms does, through its protected OnXxx method.</summary>
    public static void Raise(Control control, string onMethod, System.EventArgs e)
    {
        typeof(Control).GetMethod(onMethod, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { e });
    }

    public static MouseEventArgs Left(int y) => new MouseEventArgs(MouseButtons.Left, 1, 0, y, 0);
}
