/*
 * Runs the copy program's entry point, the static Main of the assembly's Program type found by
 * reflection, on an STA thread with a source folder, a destination folder and a third argument. It
 * polls Application.OpenForms for up to 30 seconds until a SummaryForm appears, reads the form's
 * one label on the form's own thread, then closes it so Main can return. The label reports three
 * files copied (a, b and c), two folders created (sub and deep), and one failure: d.txt, whose
 * target is a dangling link. An existing a.txt is overwritten with the source's text.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class PartTests
{
    [Fact]
    public void CopiesANestedTreeOverwritingAndShowsTheCounts()
    {
        string src = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        string dst = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        File.WriteAllText(Path.Combine(src, "a.txt"), "new a");
        Directory.CreateDirectory(Path.Combine(src, "sub", "deep"));
        File.WriteAllText(Path.Combine(src, "sub", "b.txt"), "b");
        File.WriteAllText(Path.Combine(src, "sub", "deep", "c.txt"), "c");
        File.WriteAllText(Path.Combine(dst, "a.txt"), "old a");
        File.WriteAllText(Path.Combine(src, "d.txt"), "d");
        // A dangling link in the destination makes this one copy fail: it is counted as not copied.
        System.Diagnostics.Process.Start("ln", $"-s /nonexistent/dir/d \"{Path.Combine(dst, "d.txt")}\"").WaitForExit();

        var main = typeof(SummaryForm).Assembly.GetType("Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
        var run = new Thread(() => main.Invoke(null, new object[] { new[] { src, dst, "ignored" } }));
        // Windows Forms needs a single-threaded apartment on the thread that runs the program's
        // forms.
        run.SetApartmentState(ApartmentState.STA);
        run.Start();
        SummaryForm summary = null;
        for (int i = 0; i < 300 && summary == null; i++)
        {
            Thread.Sleep(100);
            summary = Application.OpenForms.OfType<SummaryForm>().FirstOrDefault();
        }
        Assert.NotNull(summary);
        // The label is read through Invoke because the form belongs to the program's thread.
        string text = (string)summary.Invoke(new System.Func<string>(() => summary.Controls.OfType<Label>().Single().Text));
        summary.Invoke(new MethodInvoker(summary.Close));
        Assert.True(run.Join(10000));

        Assert.Equal("Files copied: 3\nFolders created: 2\nFiles not copied: 1", text);
        Assert.Equal("new a", File.ReadAllText(Path.Combine(dst, "a.txt")));
        Assert.Equal("c", File.ReadAllText(Path.Combine(dst, "sub", "deep", "c.txt")));
    }
}
