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

/// <summary>
/// A window whose message loop runs on its own thread, as the host's does. It answers each
/// message box that opens on that thread, as a user would, and keeps their captions.
/// </summary>
sealed class Window
{
    public Form Form;
    public readonly System.Collections.Generic.List<string> Answered = new System.Collections.Generic.List<string>();

    public Window()
    {
        var shown = new System.Threading.ManualResetEventSlim();
        var thread = new System.Threading.Thread(() =>
        {
            Form = new Form();
            var timer = new Timer { Interval = 100, Enabled = true };
            var seen = new System.Collections.Generic.HashSet<Form>();
            timer.Tick += (s, e) =>
            {
                foreach (Form box in System.Linq.Enumerable.ToList(System.Linq.Enumerable.OfType<Form>(Application.OpenForms)))
                {
                    if (box == Form || box.InvokeRequired) continue; // another window's box
                    if (seen.Add(box)) lock (Answered) Answered.Add(box.Text);
                    box.Close(); // again on the next tick if the box was not yet ready to close
                }
            };
            Form.Shown += (s, e) => shown.Set();
            Application.Run(Form);
        }) { IsBackground = true };
        thread.SetApartmentState(System.Threading.ApartmentState.STA);
        thread.Start();
        Assert.True(shown.Wait(10000));
    }
}

/// <summary>
/// Posts to a window's thread and runs what it posts under itself again, as a window's own
/// context does; with no window it posts to the thread pool.
/// </summary>
class WindowContext : System.Threading.SynchronizationContext
{
    public Form Window;

    public override void Post(System.Threading.SendOrPostCallback d, object state)
    {
        if (Window == null) { base.Post(d, state); return; }
        Window.BeginInvoke(new System.Action(() => Run(() => d(state))));
    }

    public void Run(System.Action action)
    {
        var previous = Current;
        SetSynchronizationContext(this);
        try { action(); }
        finally { SetSynchronizationContext(previous); }
    }
}
