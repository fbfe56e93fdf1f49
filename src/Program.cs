/*
 * Chooses a run mode from the command-line switches: a peer client test, the self-tests, or
 * starting the transfer server and then either waiting for a stop file (serve-test) or showing the
 * main window. A named mutex allows one desktop copy, except in serve-test mode. The test switches
 * change the server only after it has started. Failures go to an ".error" file in test modes and
 * to a message box otherwise, and the finally block always releases the server and the mutex.
 */
using System.Text.Json;

namespace DirektDrop;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        // "--data" overrides the default folder under the user's local application data.
        var dataDir = Option(args, "--data") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DirektDrop");
        TransferServer? server = null;
        Mutex? instance = null;
        try
        {
            if (args.Contains("--client-test"))
            {
                return PeerClientTest.Run(args).GetAwaiter().GetResult();
            }

            if (args.Contains("--self-test"))
            {
                SelfTests.Run();
                return 0;
            }

            if (Option(args, "--serve-test") is null)
            {
                // The Local\ prefix scopes the mutex to the current session. firstInstance is
                // false when another process already holds the name.
                instance = new Mutex(true, @"Local\DirektDrop-Desktop", out var firstInstance);
                if (!firstInstance)
                {
                    System.Windows.Forms.MessageBox.Show("DirektDrop ist bereits geöffnet.", "DirektDrop");
                    return 0;
                }
            }

            server = new TransferServer(dataDir, Option(args, "--receive-dir"));
            // Ports 38480 and 38481 are used when a switch is missing or is not a number.
            server.Start(
                int.TryParse(Option(args, "--port"), out var fixedPort) ? fixedPort : 38480,
                true,
                int.TryParse(Option(args, "--discovery-port"), out var discoveryPort) ? discoveryPort : 38481).GetAwaiter().GetResult();
            if (int.TryParse(Option(args, "--throttle-ms"), out var throttle))
            {
                server.TestDelayMilliseconds = throttle;
            }

            if (long.TryParse(Option(args, "--break-once"), out var breakAfter))
            {
                server.TestBreakOnceAfterBytes = breakAfter;
            }

            if (Option(args, "--range-log") is { } rangeLog)
            {
                // Both callbacks take one lock, so that overlapping downloads never append to the
                // log files at the same time.
                var gate = new object();
                server.TestTrace = line => { lock (gate) File.AppendAllText(rangeLog + ".http", line + Environment.NewLine); };
                server.DownloadStarted += (id, offset) =>
                {
                    lock (gate)
                    {
                        File.AppendAllText(rangeLog, id + " " + offset + Environment.NewLine);
                    }
                };
            }

            if (Option(args, "--files") is { } listFile)
            {
                // The list file holds a JSON string array. Existing directories go to AddFolder
                // and every other path goes to Add.
                foreach (var path in JsonSerializer.Deserialize<string[]>(File.ReadAllText(listFile))!)
                {
                    if (Directory.Exists(path)) server.AddFolder(path); else server.Add(path);
                }
            }

            if (Option(args, "--seed-note") is { } note)
            {
                server.Notes.Save(null, "PC-Testnotiz", File.ReadAllText(note));
            }

            if (Option(args, "--serve-test") is { } signalFile)
            {
                // Writing the pair code tells a test harness the server is ready. The loop then
                // polls every 100 ms until a ".stop" file appears or eight minutes pass.
                File.WriteAllText(signalFile, server.PairCode("127.0.0.1"));
                var deadline = DateTime.UtcNow.AddMinutes(8);
                while (!File.Exists(signalFile + ".stop") && DateTime.UtcNow < deadline)
                {
                    Thread.Sleep(100);
                }

                return 0;
            }

            ApplicationConfiguration.Initialize();
            using var form = new MainForm(server, dataDir);
            System.Windows.Forms.Application.Run(form);
            return 0;
        }
        catch (Exception error)
        {
            // Self-test errors land in "self-test.error" next to the executable.
            var testOutput = Option(args, "--serve-test")
                ?? (args.Contains("--self-test") ? Path.Combine(AppContext.BaseDirectory, "self-test") : null);
            if (testOutput is not null)
            {
                File.WriteAllText(testOutput + ".error", error.ToString());
            }
            else
            {
                System.Windows.Forms.MessageBox.Show(
                    "DirektDrop konnte nicht starten.\n\n" + error.Message + "\n\nIst DirektDrop schon geöffnet oder der Netzwerkport belegt?",
                    "DirektDrop",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Error);
            }
            return 1;
        }
        finally
        {
            if (server is not null)
            {
                // Because this runs after every return, the server is also shut down after a test
                // mode ends.
                server.DisposeAsync().AsTask().GetAwaiter().GetResult();
            }
            instance?.Dispose();
        }
    }

    /// <summary>
    /// Returns the value after the first occurrence of key, or null. For example, {"--port","5000"}
    /// gives "5000" and {"--port"} gives null.
    /// </summary>
    private static string? Option(string[] args, string key)
    {
        var index = Array.IndexOf(args, key);
        return index >= 0 && index + 1 < args.Length ? args[index + 1] : null;
    }
}
