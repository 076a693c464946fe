/*
 * Runs jaldedex.exe under mono with a temporary file's path as its one argument, and checks that
 * the file is gone once the process exits within a minute.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

public class JaldedexTests
{
    [Fact]
    public void DeletesTheFileItIsGiven()
    {
        string file = Path.GetTempFileName();
        using (var run = Process.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "jaldedex.exe")}\" \"{file}\"") { UseShellExecute = false }))
        {
            Assert.True(run.WaitForExit(60000));
        }
        Assert.False(File.Exists(file));
    }
}
