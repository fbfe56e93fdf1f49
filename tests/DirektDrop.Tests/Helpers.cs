/*
 * What the tests share: a fresh folder per test, free ports, and the program started with mono as
 * a user starts it. Discovery is pointed at the loopback broadcast address, so no probe leaves
 * this machine.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace DirektDrop.Tests;

static class Helpers
{
    static Helpers() => Environment.SetEnvironmentVariable("DIREKTDROP_BROADCAST", "127.255.255.255");

    public static string Exe => Path.Combine(AppContext.BaseDirectory, "DirektDrop.exe");

    public static string NewFolder()
    {
        string path = Path.Combine(Path.GetTempPath(), "DirektDrop-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public static Process Start(params string[] args)
    {
        var info = new ProcessStartInfo("mono", "\"" + Exe + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\""))) { UseShellExecute = false };
        return Process.Start(info)!;
    }

    public static int Finish(Process process, int seconds = 300)
    {
        if (!process.WaitForExit(seconds * 1000)) { process.Kill(); throw new TimeoutException("DirektDrop did not end."); }
        return process.ExitCode;
    }

    /// <summary>
    /// Starts a --serve-test copy and returns it once its pairing link is written.
    /// </summary>
    public static Process Serve(string root, params string[] extra)
    {
        string signal = Path.Combine(root, "signal");
        var process = Start([.. new[] { "--serve-test", signal, "--data", Path.Combine(root, "server"), "--receive-dir", Path.Combine(root, "server-received"),
            "--port", FreePort().ToString(), "--discovery-port", FreePort().ToString() }, .. extra]);
        for (int i = 0; i < 600 && !File.Exists(signal); i++) Thread.Sleep(100);
        Assert.True(File.Exists(signal), "serve-test wrote no link");
        Thread.Sleep(200);
        return process;
    }
}
