/*
 * The window on a real server, under Xvfb: what a user drops, removes, writes and pastes.
 */
using System.Reflection;
using System.Windows.Forms;

namespace DirektDrop.Tests;

/// <summary>
/// Each test gives a TransferServer on port 0 its own fresh folders, opens the main window on it
/// through InWindow, and checks both the window's controls and the server's state from inside the
/// steps.
/// </summary>
public class WindowTests
{
    /// <summary>
    /// One UI thread for every window of the run: Mono's Windows Forms stays with the first thread
    /// that starts it.
    /// </summary>
    static readonly System.Collections.Concurrent.BlockingCollection<Action> ui = StartUi();

    /// <summary>
    /// The consumer loop runs queued actions one after another, so a later window only opens once
    /// the earlier action, and with it Application.Run, has returned; IsBackground keeps this
    /// endless loop from holding the process open.
    /// </summary>
    static System.Collections.Concurrent.BlockingCollection<Action> StartUi()
    {
        var queue = new System.Collections.Concurrent.BlockingCollection<Action>();
        var thread = new Thread(() => { foreach (var run in queue.GetConsumingEnumerable()) run(); }) { IsBackground = true };
        // The apartment state has to be set before Start, and Windows Forms expects a
        // single-threaded apartment.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return queue;
    }

    /// <summary>
    /// Runs steps inside Application.Run of the main window and rethrows what they throw.
    /// </summary>
    static void InWindow(TransferServer server, string data, Func<MainForm, Task> steps)
    {
        // The UI thread writes failure and this thread reads it only after closed is set, so the
        // wait orders the write before the read.
        Exception? failure = null;
        using var closed = new ManualResetEventSlim();
        ui.Add(() =>
        {
            try
            {
                var form = new MainForm(server, data);
                // Steps start only once the form is shown, so its controls exist; the finally
                // always closes the form, which ends Application.Run and lets the outer finally
                // set closed.
                form.Shown += async (_, _) =>
                {
                    try { await steps(form); }
                    catch (Exception error) { failure = error; }
                    finally { form.Close(); }
                };
                Application.Run(form);
            }
            catch (Exception error) { failure = error; }
            finally { closed.Set(); }
        });
        // After two minutes the test fails with the window possibly still open, and the UI thread
        // stays busy for any later test.
        Assert.True(closed.Wait(120_000), "window did not close");
        // Wrapping keeps the exception from the UI thread as InnerException, so its stack trace is
        // not lost.
        if (failure != null) throw new Exception("in the window", failure);
    }

    /// <summary>
    /// A wrong field name makes GetField return null and fails with a NullReferenceException, and a
    /// wrong T fails the cast.
    /// </summary>
    static T Field<T>(object owner, string name) => (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(owner)!;

    static async Task Until(Func<bool> done)
    {
        // Polls every 50 ms, at most 300 times, which is about 15 seconds; awaiting lets the UI
        // thread keep pumping messages, and the final check fails the test on timeout.
        for (int i = 0; i < 300 && !done(); i++) await Task.Delay(50);
        Assert.True(done());
    }

    /// <summary>
    /// Walks depth-first and yields each control before its children.
    /// </summary>
    static IEnumerable<Control> All(Control parent) => parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    /// <summary>
    /// First throws when no button has exactly this text.
    /// </summary>
    static void Click(Control form, string text) => All(form).OfType<Button>().First(b => b.Text == text).PerformClick();

    [Fact]
    public async Task DroppedSharesRemovedRowsAndNotes()
    {
        string root = Helpers.NewFolder(), file = Path.Combine(root, "a.txt"), folder = Path.Combine(root, "Paket");
        File.WriteAllText(file, "hallo");
        Directory.CreateDirectory(Path.Combine(folder, "Leer"));
        File.WriteAllText(Path.Combine(folder, "b.txt"), "b");
        File.WriteAllText(Path.Combine(folder, "c.txt"), "c");
        await using var server = new TransferServer(Path.Combine(root, "data"), Path.Combine(root, "received"));
        await server.Start(0, false, 0);
        InWindow(server, Path.Combine(root, "data"), async form =>
        {
            var list = Field<ListView>(form, "list");
            var drop = new DragEventArgs(new DataObject(DataFormats.FileDrop, new[] { file, folder }), 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy);
            // OnDragDrop is protected, so reflection calls it as a user's drop of both paths
            // would.
            typeof(Control).GetMethod("OnDragDrop", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(form, [drop]);
            await Until(() => list.Items.Count == 2);
            // The folder row counts only its two files, b.txt and c.txt, and not the empty
            // subfolder Leer.
            Assert.Equal(["a.txt", "[Ordner] Paket · 2 Dateien"], list.Items.Cast<ListViewItem>().Select(i => i.Text));
            list.Items[1].Selected = true;
            // Removing the selected folder row also drops the folder from the server's shares, and
            // the checks follow the click with no waiting.
            Click(form, "Aus Liste entfernen");
            Assert.True(server.Folders.Length == 0, "folders");
            Assert.True(server.Files.Length == 1, "files");
            Assert.True(list.Items.Count == 1, "rows");

            // Tab 1 holds the notes, and its list fills from the server once the note is saved.
            All(form).OfType<TabControl>().Single().SelectedIndex = 1;
            var notes = Field<ListView>(form, "noteList");
            var search = Field<TextBox>(form, "noteSearch");
            var note = server.Notes.Save(null, "Einkaufsliste", "Milch und Brot");
            await Until(() => notes.Items.Count == 1);
            // The search reads the body and ignores case: "käse" matches nothing, while "MILCH"
            // finds "Milch". Both are checked right after Text is set.
            search.Text = "käse";
            Assert.Empty(notes.Items);
            search.Text = "MILCH";
            Assert.True(notes.Items.Count == 1, "search");
            // A deleted note leaves the normal list and only shows up in the trash view, prefixed
            // with "[Papierkorb]".
            server.Notes.SetDeleted(note.Id, true);
            await Until(() => notes.Items.Count == 0);
            Click(form, "Papierkorb anzeigen / zurück");
            Assert.Equal("[Papierkorb] Einkaufsliste", Assert.Single(notes.Items.Cast<ListViewItem>()).Text);
        });
    }

    [Fact]
    public async Task ReceiveFolderButtonCreatesTheFolderAndHandsItToXdgOpen()
    {
        string root = Helpers.NewFolder(), bin = Path.Combine(root, "bin"), log = Path.Combine(root, "xdg-open.log"), received = Path.Combine(root, "neu empfangen");
        Directory.CreateDirectory(bin);
        // The script writes its first argument into the log, so the test can see which path the
        // button opens.
        File.WriteAllText(Path.Combine(bin, "xdg-open"), "#!/bin/sh\nprintf '%s' \"$1\" > '" + log + "'\n");
        System.Diagnostics.Process.Start("chmod", "+x \"" + Path.Combine(bin, "xdg-open") + "\"")!.WaitForExit();
        await using var server = new TransferServer(Path.Combine(root, "data"), received);
        await server.Start(0, false, 0);
        string path = Environment.GetEnvironmentVariable("PATH")!;
        // Putting bin first makes this script the xdg-open that gets found, and the finally
        // restores PATH even if the window fails.
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        try
        {
            // The folder must not exist before the click, so the button is what creates it.
            Assert.False(Directory.Exists(received));
            InWindow(server, Path.Combine(root, "data"), async form =>
            {
                Click(form, "Empfangsordner");
                await Until(() => File.Exists(log) && File.ReadAllText(log).Length > 0);
            });
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
        Assert.True(Directory.Exists(received));
        // The exact path, space included, arrives as one argument.
        Assert.Equal(received, File.ReadAllText(log));
    }

    [Fact]
    public async Task PastedLinkListsTheOtherDevicesSharesAndSyncsNotes()
    {
        string root = Helpers.NewFolder(), file = Path.Combine(root, "foto.jpg");
        // The 2048 zero bytes are expected to show as "2 KB".
        File.WriteAllBytes(file, new byte[2048]);
        await using var other = new TransferServer(Path.Combine(root, "other"), Path.Combine(root, "other-received"));
        await other.Start(0, false, 0);
        other.Add(file);
        other.Notes.Save(null, "Vom anderen Gerät", "Hallo");
        await using var server = new TransferServer(Path.Combine(root, "data"), Path.Combine(root, "received"));
        await server.Start(0, false, 0);
        InWindow(server, Path.Combine(root, "data"), async form =>
        {
            All(form).OfType<TabControl>().Single().SelectedIndex = 2;
            var panel = All(form).OfType<PeerPanel>().Single();
            var items = Field<ListBox>(panel, "items");
            // Copied by another program, as from the other device's window: Mono's clipboard
            // does not hand text back to the process that set it.
            using (var copy = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("xclip", "-selection clipboard") { UseShellExecute = false, RedirectStandardInput = true })!)
            {
                // Closing standard input lets xclip finish reading the pair code.
                copy.StandardInput.Write(other.PairCode("127.0.0.1"));
                copy.StandardInput.Close();
                copy.WaitForExit();
            }
            // Pasting the code connects to the other server: its shared file fills items, and its
            // note is copied into this server's notes.
            Click(panel, "Link einfügen");
            await Until(() => items.Items.Count == 1);
            Assert.Equal("foto.jpg · 2 KB", items.Items[0].ToString());
            await Until(() => server.Notes.All().Any(n => n.Title == "Vom anderen Gerät"));
        });
    }
}
