/*
 * A UserControl that finds peers, pairs with them or reconnects, shows the connected peer's shared
 * catalog, and downloads selected items or sends this machine's shares. All work runs on the UI
 * thread through async button handlers built by a local helper. The handlers share two flags:
 * `transfer`, set only while a download or send loop runs, and `refreshing`, set only while the
 * list is being rebuilt. Both flags make refresh, a new transfer and the five-second timer step
 * aside for one another, and Pause cancels through `transfer`.
 */
namespace DirektDrop;

sealed class PeerPanel : UserControl
{
    private readonly DeckClient client;
    private readonly TransferServer server;
    private readonly ComboBox devices = new() { Width = 330, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ListBox items = new() { Dock = DockStyle.Fill, SelectionMode = SelectionMode.MultiExtended };
    private readonly Label info = new() { AutoSize = false, Height = 80, Dock = DockStyle.Top };
    private readonly System.Windows.Forms.Timer timer = new() { Interval = 5000 };
    /// <summary>
    /// Set only while a download or send loop runs. `Busy` derives from it, so at most one transfer
    /// loop runs at a time, and Pause cancels its token.
    /// </summary>
    private CancellationTokenSource? transfer;
    /// <summary>
    /// Set during RefreshFiles so a timer tick and a button click cannot rebuild the list at the
    /// same time while a catalog request is awaited.
    /// </summary>
    private bool refreshing;
    public bool Busy => transfer is not null;
    public PeerPanel(TransferServer server, string data)
    {
        this.server = server;
        client = new(data, server.ReceiveDirectory, server.Notes);
        Dock = DockStyle.Fill; BackColor = Color.FromArgb(17, 27, 37); ForeColor = Color.WhiteSmoke;
        var panel = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Padding = new(12) };
        Controls.Add(items); Controls.Add(info); Controls.Add(panel); panel.Controls.Add(devices);
        // Each button disables itself until its action ends, so it cannot re-enter. A cancellation
        // shows the paused text and any other exception shows its message.
        void button(string text, Func<Task> action)
        {
            var buttonControl = new Button { Text = text, AutoSize = true, Height = 40, BackColor = Color.FromArgb(29, 43, 56), ForeColor = Color.WhiteSmoke, FlatStyle = FlatStyle.Flat };
            buttonControl.Click += async (_, _) => { buttonControl.Enabled = false; try { await action(); } catch (Exception ex) { info.Text = ex is OperationCanceledException ? "Pausiert. Der nächste Download setzt fort." : ex.Message; } finally { buttonControl.Enabled = true; } };
            panel.Controls.Add(buttonControl);
        }
        button("Geräte suchen", async () =>
        {
            var found = await DeckClient.Discover(38481, client.Connection?.Host);
            devices.Items.Clear();
            // Hides this instance's own server by comparing ids.
            foreach (var peer in found.Where(p => p.Id != server.ServerId)) devices.Items.Add(peer);
            // Saved connections that did not answer discovery are still listed, so they can be
            // tried again.
            foreach (var saved in client.Connections.Where(c => !found.Any(p => p.Id == c.Id))) devices.Items.Add(new FoundPc(saved.Host, saved.Port, saved.Id, "Gespeichertes Gerät"));
            if (devices.Items.Count > 0) devices.SelectedIndex = 0;
            info.Text = devices.Items.Count > 0 ? "Gerät wählen und verbinden." : "Kein Gerät gefunden. DirektDrop auf dem anderen Gerät öffnen.";
        });
        button("Verbinden", async () =>
        {
            if (devices.SelectedItem is not FoundPc peer)
            {
                return;
            }
            // A known peer is remembered with its current host and port and tried first. Any
            // failure in that try falls through to pairing.
            var saved = client.Connections.FirstOrDefault(p => p.Id == peer.Id);
            if (saved is not null)
            {
                try { client.Remember(saved with { Host = peer.Host, Port = peer.Port }); await client.Catalog(); await RefreshFiles(); return; } catch { }
            }
            info.Text = "Vergleichszahl auf dem anderen Gerät bestätigen.";
            // Progress callbacks go through BeginInvoke so that the label is always updated on the
            // UI thread.
            await client.Pair(peer, d => BeginInvoke(new Action(() => info.Text = $"Auf beiden Geräten vergleichen: {d}")));
            await RefreshFiles();
        });
        button("Link einfügen", async () => { if (!Clipboard.ContainsText()) { throw new IOException("Zuerst den Verbindungslink des anderen Geräts kopieren."); } client.ImportLink(Clipboard.GetText()); await RefreshFiles(); });
        button("Aktualisieren", RefreshFiles);
        button("Auswahl herunterladen / fortsetzen", async () =>
        {
            if (Busy) return;
            // Ids are de-duplicated, so two list entries with the same id lead to one download.
            var selected = items.SelectedItems.Cast<RemoteItem>().DistinctBy(i => i.Id).ToArray();
            if (selected.Length == 0) return;
            // The finally below clears this again, so Busy returns to false after success, an
            // error or a pause.
            transfer = new();
            try
            {
                foreach (var item in selected)
                {
                    info.Text = $"Herunterladen: {item.Name}";
                    var saved = await client.Download(item, p => BeginInvoke(new Action(() => info.Text = p)), transfer.Token);
                    info.Text = $"Gespeichert: {saved}";
                }
            }
            finally { transfer.Dispose(); transfer = null; }
        });
        button("Freigaben an Gerät senden", async () =>
        {
            if (Busy) return;
            // Combines single file paths with the folder roots, and each path is sent in turn.
            var paths = server.Files.Select(f => f.Path).Concat(server.Folders.Select(f => f.Root)).ToArray();
            if (paths.Length == 0) throw new IOException("Zuerst im Dateien-Tab Dateien oder Ordner hinzufügen.");
            transfer = new();
            try
            {
                foreach (var path in paths)
                {
                    await client.Send(path, p => BeginInvoke(new Action(() => info.Text = p)), transfer.Token);
                }
                info.Text = "Auf dem anderen Gerät gespeichert.";
            }
            finally { transfer.Dispose(); transfer = null; }
        });
        // Cancels the running loop's token. The awaited call then throws
        // OperationCanceledException, which the helper shows as paused.
        button("Pausieren", () => { transfer?.Cancel(); return Task.CompletedTask; });
        // Ticks are skipped while busy, while refreshing or while not connected, and refresh
        // errors are ignored.
        timer.Tick += async (_, _) => { if (!Busy && !refreshing && client.Connection is not null) try { await RefreshFiles(); } catch { } };
        timer.Start(); info.Text = "Windows, Linux oder Steam Deck verbinden. Dateien und Ordner werden direkt übertragen.";
    }
    private async Task RefreshFiles()
    {
        if (refreshing || Busy || client.Connection is null) return;
        refreshing = true;
        try
        {
            var catalog = await client.Catalog();
            // Selected ids are captured before the list is cleared and then re-selected by id. If
            // items 2 and 5 were selected and 5 is gone, only 2 stays selected.
            var selected = items.SelectedItems.Cast<RemoteItem>().Select(i => i.Id).ToHashSet();
            items.BeginUpdate();
            items.Items.Clear();
            foreach (var item in catalog)
            {
                var index = items.Items.Add(item);
                if (selected.Contains(item.Id)) items.SetSelected(index, true);
            }
            items.EndUpdate();
            await client.SyncNotes();
            info.Text = $"Verbunden · {client.Connection.Host} · {catalog.Count} Freigaben";
        }
        finally { refreshing = false; }
    }
    protected override void Dispose(bool disposing)
    {
        // The timer stops before the client is disposed, so no later tick reaches a disposed
        // client.
        if (disposing) { timer.Stop(); timer.Dispose(); client.Dispose(); transfer?.Cancel(); }
        base.Dispose(disposing);
    }
}
