using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Xunit;

/// <summary>
/// Starts stubs/server.py when nothing listens on port 5000, and stops what it started.
/// </summary>
public sealed class StubServer : IDisposable
{
    readonly Process started;

    public StubServer()
    {
        if (Listening()) return;
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "stubs", "server.py"))) dir = Path.GetDirectoryName(dir);
        started = Process.Start(new ProcessStartInfo("python3", $"\"{Path.Combine(dir, "stubs", "server.py")}\"") { UseShellExecute = false, RedirectStandardOutput = true });
        for (int i = 0; i < 100 && !Listening(); i++) Thread.Sleep(100);
    }

    static bool Listening()
    {
        try { using (new TcpClient("127.0.0.1", 5000)) return true; }
        catch (SocketException) { return false; }
    }

    public void Dispose()
    {
        // Only a process this fixture started is killed. A server that was already listening is
        // left running.
        if (started != null && !started.HasExited) started.Kill();
    }
}

[CollectionDefinition("stub")]
public class StubCollection : ICollectionFixture<StubServer> { }
