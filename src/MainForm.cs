/*
 * Builds the main window: a Files tab, a Notes tab and a tab hosting PeerPanel. The Files tab puts
 * dropped or chosen files and folders into the TransferServer's shared set and shows a pairing QR
 * code for the chosen local address. The Notes tab lists, filters, opens and trashes the notes in
 * server.Notes. After each change, Render rebuilds the download list from server.Files and
 * server.Folders, and each row's Tag holds the item id so Remove can route it back to the server.
 * Server callbacks (Status, Notes.Changed, ApprovePair) are passed to the UI thread with
 * BeginInvoke and are unhooked when the form closes.
 */
using System.Diagnostics;
using System.IO;

namespace DirektDrop;

public sealed class MainForm : System.Windows.Forms.Form
{
    /// <summary>
    /// Shared with PeerPanel; the constructor hooks its events and ApprovePair, and FormClosed
    /// unhooks them.
    /// </summary>
    private readonly TransferServer server;
    /// <summary>
    /// Passed to PeerPanel and to ResetPairing; it is not read anywhere else in this form.
    /// </summary>
    private readonly string directory;
    /// <summary>
    /// True while the Notes tab shows deleted notes; the RenderNotes filter and the delete/restore
    /// button both read it.
    /// </summary>
    private bool trash;
    private readonly System.Windows.Forms.ListView list = new();
    private readonly System.Windows.Forms.Label status = new();
    private readonly System.Windows.Forms.PictureBox qr = new();
    private readonly System.Windows.Forms.ComboBox addresses = new();
    private readonly System.Windows.Forms.ListView noteList = new();
    private readonly System.Windows.Forms.TextBox noteSearch = new();
    /// <summary>
    /// Id and signature string from the last notes render, so a non-forced RenderNotes can skip
    /// rebuilding when nothing changed.
    /// </summary>
    private string notesSignature = "";
    /// <summary>
    /// These three colours are reused by the owner-drawn tabs, every Button, and the pairing
    /// dialog.
    /// </summary>
    private readonly System.Drawing.Color background = System.Drawing.Color.FromArgb(17, 27, 37);
    private readonly System.Drawing.Color card = System.Drawing.Color.FromArgb(29, 43, 56);
    private readonly System.Drawing.Color accent = System.Drawing.Color.FromArgb(125, 226, 205);
    public MainForm(TransferServer server, string directory)
    {
        this.server = server;
        this.directory = directory;
        Text = "DirektDrop";
        Size = new(940, 780);
        MinimumSize = new(820, 650);
        StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
        BackColor = background;
        ForeColor = System.Drawing.Color.WhiteSmoke;
        Font = new("Segoe UI", 10);
        AllowDrop = true;
        AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;

        // Two columns: the left one stretches, the right one is a fixed 270 for the pairing panel.
        // The four rows hold the heading, the drop zone, the list and the action buttons.
        var page = new System.Windows.Forms.TableLayoutPanel
        {
            Dock = System.Windows.Forms.DockStyle.Fill, Padding = new(24), ColumnCount = 2, RowCount = 4
        };
        page.ColumnStyles.Add(new(System.Windows.Forms.SizeType.Percent, 100));
        page.ColumnStyles.Add(new(System.Windows.Forms.SizeType.Absolute, 270));
        page.RowStyles.Add(new(System.Windows.Forms.SizeType.Absolute, 84));
        page.RowStyles.Add(new(System.Windows.Forms.SizeType.Absolute, 118));
        page.RowStyles.Add(new(System.Windows.Forms.SizeType.Percent, 100));
        page.RowStyles.Add(new(System.Windows.Forms.SizeType.Absolute, 90));

        var tabs = new System.Windows.Forms.TabControl();
        tabs.Dock = System.Windows.Forms.DockStyle.Fill;
        // With OwnerDrawFixed the system paints no tab captions, so DrawItem must fill and label
        // every tab. The selected tab gets the card fill and accent text.
        tabs.DrawMode = System.Windows.Forms.TabDrawMode.OwnerDrawFixed;
        tabs.SizeMode = System.Windows.Forms.TabSizeMode.Fixed;
        tabs.ItemSize = new(140, 36);
        var filesTab = new System.Windows.Forms.TabPage("Dateien") { BackColor = background };
        var notesTab = new System.Windows.Forms.TabPage("Notizen") { BackColor = background };
        tabs.TabPages.AddRange([filesTab, notesTab]);
        tabs.DrawItem += (_, e) =>
        {
            using var brush = new System.Drawing.SolidBrush(e.Index == tabs.SelectedIndex ? card : background);
            e.Graphics.FillRectangle(brush, e.Bounds);
            System.Windows.Forms.TextRenderer.DrawText(e.Graphics, tabs.TabPages[e.Index].Text, Font, e.Bounds,
                e.Index == tabs.SelectedIndex ? accent : System.Drawing.Color.WhiteSmoke,
                System.Windows.Forms.TextFormatFlags.HorizontalCenter |
                System.Windows.Forms.TextFormatFlags.VerticalCenter);
        };
        filesTab.Controls.Add(page);
        // The tabs are added before status, so status is docked first along the bottom edge and
        // the tabs fill what is left.
        Controls.Add(tabs);
        // The Notes tab is built here so it comes second; the devices tab is added after it as the
        // third tab.
        BuildNotes(notesTab);
        var peerPanel = new PeerPanel(server, directory);
        var devicesTab = new System.Windows.Forms.TabPage("Andere Geräte") { BackColor = background };
        devicesTab.Controls.Add(peerPanel);
        tabs.TabPages.Add(devicesTab);
        // While PeerPanel reports Busy, closing is cancelled and the window is only minimized, so
        // its work keeps running. The user must close again once it is no longer busy.
        FormClosing += (_, e) =>
        {
            if (peerPanel.Busy)
            {
                e.Cancel = true;
                WindowState = System.Windows.Forms.FormWindowState.Minimized;
            }
        };
        FormClosed += (_, _) => peerPanel.Dispose();

        var heading = new System.Windows.Forms.Label
        {
            Text = "DirektDrop\nDateien und ganze Ordner übertragen.",
            Dock = System.Windows.Forms.DockStyle.Fill, Font = new("Segoe UI", 18, System.Drawing.FontStyle.Bold)
        };
        page.Controls.Add(heading, 0, 0);
        page.SetColumnSpan(heading, 2);

        var dropZone = new System.Windows.Forms.Panel
        {
            Dock = System.Windows.Forms.DockStyle.Fill, BackColor = card, Margin = new(0, 0, 20, 16),
            AllowDrop = true
        };
        var prompt = new System.Windows.Forms.Label
        {
            Text = "↓  Dateien oder Ordner hier reinziehen\nDie Ordnerstruktur bleibt erhalten.",
            TextAlign = System.Drawing.ContentAlignment.MiddleCenter, Dock = System.Windows.Forms.DockStyle.Fill,
            ForeColor = accent, Font = new("Segoe UI", 13, System.Drawing.FontStyle.Bold)
        };
        dropZone.Controls.Add(prompt);
        page.Controls.Add(dropZone, 0, 1);
        // The prompt label covers the whole drop zone, so both need their own click handler to
        // open the file chooser.
        prompt.Click += (_, _) => Choose();
        dropZone.Click += (_, _) => Choose();
        // The form, the zone and the prompt each need AllowDrop and their own handlers. Without
        // them, a drop over that control shows no copy effect and adds nothing.
        DragEnter += ShowDropEffect;
        DragDrop += (sender, e) => { if (e.Data?.GetData(System.Windows.Forms.DataFormats.FileDrop) is string[] paths) Add(paths); };
        dropZone.DragEnter += ShowDropEffect;
        dropZone.DragDrop += (sender, e) => { if (e.Data?.GetData(System.Windows.Forms.DataFormats.FileDrop) is string[] paths) Add(paths); };
        prompt.AllowDrop = true;
        prompt.DragEnter += ShowDropEffect;
        prompt.DragDrop += (sender, e) => { if (e.Data?.GetData(System.Windows.Forms.DataFormats.FileDrop) is string[] paths) Add(paths); };

        list.Dock = System.Windows.Forms.DockStyle.Fill;
        list.View = System.Windows.Forms.View.Details;
        list.FullRowSelect = true;
        list.MultiSelect = true;
        list.HideSelection = false;
        list.BackColor = card;
        list.ForeColor = System.Drawing.Color.WhiteSmoke;
        list.BorderStyle = System.Windows.Forms.BorderStyle.None;
        list.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
        list.Columns.Add("Bereit zum Herunterladen", 340);
        list.Columns.Add("Größe", 110);
        list.Margin = new(0, 0, 20, 0);
        // The Delete key does the same as the context menu and button: it removes every selected
        // row from the share.
        list.KeyDown += (_, e) => { if (e.KeyCode == System.Windows.Forms.Keys.Delete) Remove(); };
        page.Controls.Add(list, 0, 2);

        var panel = new System.Windows.Forms.FlowLayoutPanel
        {
            Dock = System.Windows.Forms.DockStyle.Fill, FlowDirection = System.Windows.Forms.FlowDirection.TopDown,
            WrapContents = false, BackColor = card, Padding = new(14), AutoScroll = true
        };
        page.Controls.Add(panel, 1, 1);
        page.SetRowSpan(panel, 2);
        panel.Controls.Add(new System.Windows.Forms.Label
        {
            Text = "Handy einmal verbinden", Width = 238, Height = 30,
            Font = new("Segoe UI", 12, System.Drawing.FontStyle.Bold)
        });
        qr.Size = new(228, 228);
        qr.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
        qr.BackColor = System.Drawing.Color.White;
        panel.Controls.Add(qr);
        panel.Controls.Add(new System.Windows.Forms.Label
        {
            Text = "DirektDrop-App öffnen →\n„PC verbinden“ → QR scannen.\nBeide Geräte im selben WLAN.",
            Width = 232, Height = 70, Margin = new(0, 12, 0, 0)
        });
        addresses.Width = 230;
        addresses.BackColor = card;
        addresses.ForeColor = System.Drawing.Color.WhiteSmoke;
        addresses.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
        // If no local address is found, loopback is offered so the list is never empty and setting
        // SelectedIndex to 0 cannot throw.
        addresses.Items.AddRange(TransferServer.Addresses());
        if (addresses.Items.Count == 0) addresses.Items.Add("127.0.0.1");
        // The handler is attached before SelectedIndex is set, so that assignment fires it and
        // draws the first QR code.
        addresses.SelectedIndexChanged += (_, _) => UpdateQr();
        panel.Controls.Add(addresses);
        addresses.SelectedIndex = 0;
        var copy = Button("Verbindungslink kopieren", () =>
        {
            // Copies the same PairCode string that UpdateQr encodes, built for the address
            // currently selected.
            System.Windows.Forms.Clipboard.SetText(server.PairCode(addresses.Text));
            status.Text = "Link kopiert – alternativ in der Handy-App einfügen.";
        });
        copy.Width = 230;
        panel.Controls.Add(copy);
        var reset = Button("Verbindung zurücksetzen", () =>
        {
            if (System.Windows.Forms.MessageBox.Show("Das bisher verbundene Handy muss danach neu gekoppelt werden.",
                "Verbindung zurücksetzen?", System.Windows.Forms.MessageBoxButtons.OKCancel) ==
                System.Windows.Forms.DialogResult.OK)
            {
                // The QR code is redrawn right after the reset so it shows whatever PairCode
                // returns afterwards.
                server.ResetPairing(directory);
                UpdateQr();
                status.Text = "Verbindung zurückgesetzt. Neuen QR-Code scannen.";
            }
        });
        reset.Width = 230;
        panel.Controls.Add(reset);
        panel.Controls.Add(new System.Windows.Forms.Label
        {
            Text = "Steam Deck: App öffnen → PC suchen.\nDie 6-stellige Zahl hier bestätigen.", Width = 230,
            Height = 52
        });

        var actions = new System.Windows.Forms.FlowLayoutPanel
        {
            Dock = System.Windows.Forms.DockStyle.Fill, Padding = new(0, 10, 0, 0)
        };
        actions.Controls.Add(Button("Dateien hinzufügen", Choose));
        actions.Controls.Add(Button("Ordner hinzufügen", () =>
        {
            using var dialog = new System.Windows.Forms.FolderBrowserDialog { Description = "Ordner vollständig bereitstellen" };
            // The folder dialog yields one path; it goes through the same Add as dropped paths,
            // where Directory.Exists sends it to AddFolder.
            if (dialog.ShowDialog(this) == System.Windows.Forms.DialogResult.OK) Add([dialog.SelectedPath]);
        }));
        actions.Controls.Add(Button("Aus Liste entfernen", Remove));
        actions.Controls.Add(Button("Empfangsordner", () =>
        {
            try
            {
                // The folder is created first so opening it in the shell does not fail on a
                // missing path; any error is only shown in a message box.
                // Mono's shell execute cannot open a folder, so other systems hand it to xdg-open.
                Directory.CreateDirectory(server.ReceiveDirectory);
                if (OperatingSystem.IsWindows())
                    Process.Start(new ProcessStartInfo(server.ReceiveDirectory) { UseShellExecute = true });
                else
                    Process.Start(new ProcessStartInfo("xdg-open", "\"" + server.ReceiveDirectory + "\"") { UseShellExecute = false });
            }
            catch (Exception error)
            {
                System.Windows.Forms.MessageBox.Show(error.Message);
            }
        }));
        page.Controls.Add(actions, 0, 3);

        status.AutoSize = false;
        status.Dock = System.Windows.Forms.DockStyle.Bottom;
        status.Height = 38;
        status.Padding = new(24, 8, 0, 0);
        status.ForeColor = accent;
        // When the server reports a DiscoveryError, it replaces the ready message at startup.
        status.Text = server.DiscoveryError ??
            "Bereit. Dateien bleiben auf deinem PC. Fenster zum Beenden schließen.";
        Controls.Add(status);

        // The server calls this to confirm a pairing request; it is set back to null on close so
        // no dialog opens on a disposed form.
        server.ApprovePair = ApprovePair;
        server.Status += ServerStatus;
        server.Notes.Changed += NotesChanged;
        FormClosed += (_, _) =>
        {
            server.Status -= ServerStatus;
            server.Notes.Changed -= NotesChanged;
            server.ApprovePair = null;
            // The last QR bitmap is owned by this form and is disposed here; earlier ones are
            // disposed in UpdateQr.
            qr.Image?.Dispose();
        };

        var contextMenu = new System.Windows.Forms.ContextMenuStrip();
        contextMenu.Items.Add("Aus Liste entfernen", null, (_, _) => Remove());
        list.ContextMenuStrip = contextMenu;
        // Fills the list with whatever the server already shares when the window opens.
        Render();
    }

    private void BuildNotes(System.Windows.Forms.TabPage page)
    {
        var layout = new System.Windows.Forms.TableLayoutPanel
        {
            Dock = System.Windows.Forms.DockStyle.Fill, Padding = new(24), ColumnCount = 1, RowCount = 4
        };
        layout.RowStyles.Add(new(System.Windows.Forms.SizeType.Absolute, 55));
        layout.RowStyles.Add(new(System.Windows.Forms.SizeType.Absolute, 45));
        layout.RowStyles.Add(new(System.Windows.Forms.SizeType.Percent, 100));
        layout.RowStyles.Add(new(System.Windows.Forms.SizeType.Absolute, 55));
        page.Controls.Add(layout);
        layout.Controls.Add(new System.Windows.Forms.Label
        {
            Text = "Notizen · automatisch im WLAN abgeglichen",
            Dock = System.Windows.Forms.DockStyle.Fill, Font = new("Segoe UI", 17, System.Drawing.FontStyle.Bold)
        }, 0, 0);
        noteSearch.PlaceholderText = "Notizen durchsuchen";
        noteSearch.Dock = System.Windows.Forms.DockStyle.Fill;
        // A new search text changes the filter but not the notes signature, so the render must be
        // forced.
        noteSearch.TextChanged += (_, _) => RenderNotes(true);
        layout.Controls.Add(noteSearch, 0, 1);
        noteList.Dock = System.Windows.Forms.DockStyle.Fill;
        noteList.View = System.Windows.Forms.View.Details;
        noteList.FullRowSelect = true;
        noteList.MultiSelect = false;
        noteList.BackColor = card;
        noteList.ForeColor = System.Drawing.Color.WhiteSmoke;
        noteList.Columns.Add("Titel", 560);
        noteList.Columns.Add("Zeichen", 130);
        noteList.DoubleClick += (_, _) => OpenNote();
        layout.Controls.Add(noteList, 0, 2);
        var buttons = new System.Windows.Forms.FlowLayoutPanel
        {
            Dock = System.Windows.Forms.DockStyle.Fill, Padding = new(0, 8, 0, 0)
        };
        buttons.Controls.Add(Button("Neue Notiz", () =>
        {
            new NoteEditor(server.Notes, null).Show(this);
        }));
        buttons.Controls.Add(Button("Öffnen", OpenNote));
        buttons.Controls.Add(Button("Papierkorb anzeigen / zurück", () =>
        {
            // Switching between live notes and trash is forced for the same reason: the data
            // signature stays the same.
            trash = !trash;
            RenderNotes(true);
        }));
        buttons.Controls.Add(Button("Löschen / wiederherstellen", () =>
        {
            var selected = SelectedNote();
            if (selected == null) return;
            // Only moving to trash asks for confirmation; restoring from the trash view goes ahead
            // at once. SetDeleted gets !trash, which is true in the normal view and false in
            // trash. No RenderNotes call follows, so the list changes only through NotesChanged or
            // a later forced render.
            if (!trash && System.Windows.Forms.MessageBox.Show("Diese Notiz auf beiden Geräten in den Papierkorb verschieben?",
                "Notiz löschen", System.Windows.Forms.MessageBoxButtons.OKCancel) != System.Windows.Forms.DialogResult.OK)
                return;
            try
            {
                server.Notes.SetDeleted(selected.Id, !trash);
            }
            catch (Exception error)
            {
                System.Windows.Forms.MessageBox.Show(error.Message, "Nicht gespeichert");
            }
        }));
        layout.Controls.Add(buttons, 0, 3);
        RenderNotes(true);
    }

    private Note? SelectedNote()
    {
        if (noteList.SelectedItems.Count == 0) return null;
        // The row Tag holds only the note id, so the current note is looked up again in All(); it
        // is null if the note is no longer there.
        return server.Notes.All().FirstOrDefault(n => n.Id == (string)noteList.SelectedItems[0].Tag!);
    }

    private void OpenNote()
    {
        var selected = SelectedNote();
        if (selected == null) return;
        // Deleted notes are not opened in the editor; they must be restored from the trash view
        // first.
        if (selected.Deleted)
        {
            System.Windows.Forms.MessageBox.Show("Diese Notiz zuerst wiederherstellen.");
            return;
        }
        new NoteEditor(server.Notes, selected).Show(this);
    }

    private void NotesChanged()
    {
        // This may be raised off the UI thread. If the handle is destroyed between the check and
        // BeginInvoke, the InvalidOperationException is ignored. The render is not forced, so
        // unchanged data costs nothing.
        if (IsDisposed || !IsHandleCreated) return;
        try { BeginInvoke(() => RenderNotes(false)); }
        catch (InvalidOperationException) { }
    }

    private void RenderNotes(bool force)
    {
        var notes = server.Notes.All();
        // Each note adds its id directly followed by its Signature, joined by semicolons. For
        // example, ids a and b with signatures 1 and 2 give "a1;b2". Any change to a signature, or
        // any note added or removed, changes the string.
        var signature = string.Join(";", notes.Select(n => n.Id + n.Signature));
        if (!force && signature == notesSignature) return;
        notesSignature = signature;
        // The selected id is remembered so the same note stays selected after the list is cleared
        // and rebuilt.
        var selected = noteList.SelectedItems.Count == 0 ? null : (string)noteList.SelectedItems[0].Tag!;
        noteList.BeginUpdate();
        noteList.Items.Clear();
        // A note is kept when its deleted state matches the current view, and the search box is
        // empty or its text appears in the title or body, ignoring case in the current culture.
        foreach (var note in notes.Where(n => n.Deleted == trash && (noteSearch.Text.Length == 0 ||
            n.Title.Contains(noteSearch.Text, StringComparison.CurrentCultureIgnoreCase) ||
            n.Text.Contains(noteSearch.Text, StringComparison.CurrentCultureIgnoreCase))))
        {
            var item = new System.Windows.Forms.ListViewItem((trash ? "[Papierkorb] " : "") + note.Title)
            { Tag = note.Id, Selected = note.Id == selected };
            // The character count is shown with the current culture's group separators, for
            // example 12345 as 12,345 in English.
            item.SubItems.Add(note.Text.Length.ToString("N0"));
            noteList.Items.Add(item);
        }
        noteList.EndUpdate();
    }
    /// <summary>
    /// Every button in the window and the pairing dialog comes from here, so they share the flat
    /// dark style; click runs the given action with no arguments.
    /// </summary>
    private System.Windows.Forms.Button Button(string text, Action click)
    {
        var button = new System.Windows.Forms.Button
        {
            Text = text, AutoSize = true, Height = 34, FlatStyle = System.Windows.Forms.FlatStyle.Flat,
            BackColor = card, ForeColor = System.Drawing.Color.WhiteSmoke, Padding = new(5),
            Margin = new(0, 3, 8, 3)
        };
        button.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(72, 96, 111);
        button.Click += (_, _) => click();
        return button;
    }

    private void ServerStatus(string text)
    {
        if (IsDisposed || !IsHandleCreated) return;
        try { BeginInvoke(() => status.Text = text); }
        catch (InvalidOperationException) { }
    }

    private void Choose()
    {
        using var dialog = new System.Windows.Forms.OpenFileDialog { Multiselect = true };
        dialog.Title = "Dateien fürs Handy auswählen";
        if (dialog.ShowDialog(this) == System.Windows.Forms.DialogResult.OK) Add(dialog.FileNames);
    }

    /// <summary>
    /// Checking and adding paths runs on a pool thread so large folders do not freeze the window.
    /// The code after the await runs on the UI thread. Only the listed exception types are
    /// collected as per-item errors.
    /// </summary>
    private async void Add(string[] paths)
    {
        status.Text = "Dateien und Ordner werden geprüft …";
        var errors = new List<string>();
        await Task.Run(() =>
        {
            foreach (var path in paths)
            {
                try
                {
                    if (Directory.Exists(path)) server.AddFolder(path);
                    else server.Add(path);
                }
                catch (Exception exception) when (exception is InvalidDataException or IOException or UnauthorizedAccessException
                    or ArgumentException or OverflowException)
                {
                    errors.Add(Path.GetFileName(path) + ": " + exception.Message);
                }
            }
        });
        // The window may have closed while the work ran; then its controls must not be touched.
        if (IsDisposed) return;
        Render();
        // Only the first two errors are shown, each as file name and message; otherwise the
        // current totals from the server are shown.
        status.Text = errors.Count > 0 ? "Nicht hinzugefügt: " + string.Join("; ", errors.Take(2)) :
            $"{server.Files.Length} Datei(en), {server.Folders.Length} Ordner bereit.";
    }

    private void Remove()
    {
        foreach (System.Windows.Forms.ListViewItem item in list.SelectedItems)
        {
            var tag = (string)item.Tag!;
            // Folder rows are tagged "folder:" plus the id, so slicing from index 7 drops that
            // seven-character prefix.
            if (tag.StartsWith("folder:")) server.RemoveFolder(tag[7..]);
            else server.Remove(tag);
        }
        Render();
        status.Text = "Aus der Freigabe entfernt. Originale bleiben erhalten.";
    }

    private void Render()
    {
        list.BeginUpdate();
        list.Items.Clear();
        foreach (var file in server.Files)
        {
            var item = new System.Windows.Forms.ListViewItem(file.Name) { Tag = file.Id };
            item.SubItems.Add(SizeText(file.Size));
            list.Items.Add(item);
        }
        // A folder row's size is the sum of the sizes in its manifest, for example files of 1000
        // and 536 bytes give SizeText(1536), "1.5 KB".
        foreach (var folder in server.Folders)
        {
            var item = new System.Windows.Forms.ListViewItem("[Ordner] " + folder.Manifest.Name + " · " +
                folder.Manifest.Files.Length + " Dateien") { Tag = "folder:" + folder.Id };
            item.SubItems.Add(SizeText(folder.Manifest.Files.Sum(x => x.Size)));
            list.Items.Add(item);
        }
        list.EndUpdate();
    }

    /// <summary>
    /// Returns a task that the pairing dialog completes on the UI thread.
    /// RunContinuationsAsynchronously keeps the server's continuation from running inside
    /// TrySetResult on the UI thread. If the form is gone, the request is refused at once with
    /// false.
    /// </summary>
    private Task<bool> ApprovePair(string name, string digits)
    {
        var result = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (IsDisposed || !IsHandleCreated) return Task.FromResult(false);
        BeginInvoke(() =>
        {
            using var dialog = new System.Windows.Forms.Form
            {
                Text = "Steam Deck verbinden", Width = 460, Height = 310,
                StartPosition = System.Windows.Forms.FormStartPosition.CenterParent,
                BackColor = background, ForeColor = System.Drawing.Color.WhiteSmoke, Font = Font
            };
            var panel = new System.Windows.Forms.FlowLayoutPanel
            {
                Dock = System.Windows.Forms.DockStyle.Fill, Padding = new(20),
                FlowDirection = System.Windows.Forms.FlowDirection.TopDown, WrapContents = false
            };
            dialog.Controls.Add(panel);
            panel.Controls.Add(new System.Windows.Forms.Label
            {
                Text = name + " möchte sich verbinden.\nSteht auf dem Gerät genau diese Zahl?",
                Width = 390, Height = 54
            });
            panel.Controls.Add(new System.Windows.Forms.Label
            {
                Text = digits, Font = new("Segoe UI", 30, System.Drawing.FontStyle.Bold), ForeColor = accent,
                Width = 390, Height = 68
            });
            var ok = Button("Ja, Zahl stimmt überein", () =>
            {
                // Only the confirm button sets true. Declining, closing the dialog or the timeout
                // just closes it, and the TrySetResult(false) after ShowDialog then wins; after a
                // confirm that call has no effect.
                result.TrySetResult(true);
                dialog.Close();
            });
            panel.Controls.Add(ok);
            panel.Controls.Add(Button("Ablehnen", () => dialog.Close()));
            // 80,000 ms is 80 seconds, after which an unanswered dialog closes itself and counts
            // as declined.
            using var timeout = new System.Windows.Forms.Timer { Interval = 80_000 };
            timeout.Tick += (_, _) => dialog.Close();
            timeout.Start();
            dialog.ShowDialog(this);
            result.TrySetResult(false);
        });
        return result.Task;
    }

    private void UpdateQr()
    {
        using var generator = new QRCoder.QRCodeGenerator();
        // Error-correction level L; the code encodes the PairCode for the address chosen in the
        // combo box.
        using var data = generator.CreateQrCode(server.PairCode(addresses.Text), QRCoder.QRCodeGenerator.ECCLevel.L);
        using var code = new QRCoder.QRCode(data);
        var old = qr.Image;
        // Each QR module is drawn 5 pixels wide. The new image is assigned before the old one is
        // disposed, so the PictureBox never shows a disposed bitmap.
        qr.Image = code.GetGraphic(5, System.Drawing.Color.Black, System.Drawing.Color.White, false);
        old?.Dispose();
    }

    /// <summary>
    /// Binary thresholds with at most one decimal, two for GB, in the current culture's format. For
    /// example 1023 gives "1023 B", 1536 gives "1.5 KB", and 5,000,000 gives 4.768 MB, shown as
    /// "4.8 MB".
    /// </summary>
    public static string SizeText(long bytes) => bytes switch
    {
        < 1024 => $"{bytes} B",
        < 1024 * 1024 => $"{bytes / 1024.0:0.#} KB",
        < 1024 * 1024 * 1024 => $"{bytes / 1048576.0:0.#} MB",
        _ => $"{bytes / 1073741824.0:0.##} GB"
    };

    /// <summary>
    /// Only file-list drags show the copy cursor; anything else gets None, so DragDrop does not
    /// fire for it.
    /// </summary>
    internal static void ShowDropEffect(object? sender, System.Windows.Forms.DragEventArgs e) =>
        e.Effect = e.Data?.GetDataPresent(System.Windows.Forms.DataFormats.FileDrop) == true
            ? System.Windows.Forms.DragDropEffects.Copy : System.Windows.Forms.DragDropEffects.None;
}
