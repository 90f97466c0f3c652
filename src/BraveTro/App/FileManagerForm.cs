/*
 * Provides a two-pane file manager over a remote session: the upper list shows the host's folders
 * through RemoteClient requests, and the lower one shows the local disk. Navigation keeps the
 * current folders in _remotePath and _localPath, and every remote path is built by joining them
 * with a backslash. Downloads go into the current local folder and uploads into the current remote
 * folder, both through TransferAsync, which reports progress and refreshes both lists on success.
 * Rename, delete and new-folder actions each send a single request and reload the remote list only
 * when the host reports no error.
 */
namespace BraveTro.App;

public class FileManagerForm : Form
{
    private readonly RemoteClient _client;
    private readonly TextBox _txtRemote;
    private readonly ListView _lvRemote;
    private readonly TextBox _txtLocal;
    private readonly ListView _lvLocal;
    private readonly ProgressBar _progress;
    private readonly Label _lblStatus;
    /// <summary>
    /// An empty path asks the host for its top-level listing; the form starts there when shown.
    /// </summary>
    private string _remotePath = "";
    private string _localPath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    public FileManagerForm(RemoteClient client)
    {
        _client = client;
        Text = "BraveTro — Arquivos";
        Width = 980; Height = 560;
        StartPosition = FormStartPosition.CenterParent;
        var f = new Font("Segoe UI", 9f);

        var lblR = new Label { Text = "Remoto:", Left = 12, Top = 14, Width = 55, Font = f };
        _txtRemote = new TextBox { Left = 70, Top = 11, Width = 700, Font = f };
        // Enter jumps to a typed remote path, which becomes current only if the listing succeeds.
        _txtRemote.KeyDown += async (_, e) => { if (e.KeyCode == Keys.Enter) await RefreshRemoteAsync(_txtRemote.Text.Trim()); };
        var btnUp = new Button { Text = "↑", Left = 776, Top = 10, Width = 34 };
        btnUp.Click += async (_, _) => await RefreshRemoteAsync(ParentOf(_remotePath));
        var btnRefresh = new Button { Text = "↻", Left = 814, Top = 10, Width = 34 };
        btnRefresh.Click += async (_, _) => await RefreshRemoteAsync(_remotePath);
        var btnMk = new Button { Text = "Nova pasta", Left = 854, Top = 10, Width = 100 };
        btnMk.Click += async (_, _) => await RemoteMkdirAsync();

        _lvRemote = MakeList();
        _lvRemote.Top = 42;
        _lvRemote.DoubleClick += async (_, _) => await RemoteEnterAsync();
        _lvRemote.KeyDown += async (_, e) => { if (e.KeyCode == Keys.Enter) await RemoteEnterAsync(); };
        _lvRemote.ContextMenuStrip = RemoteMenu();

        var btnDownload = new Button { Text = "↓ Baixar", Width = 110, Height = 30 };
        btnDownload.Click += async (_, _) => await DownloadSelectedAsync();
        var btnUpload = new Button { Text = "↑ Enviar", Width = 110, Height = 30 };
        btnUpload.Click += async (_, _) => await UploadSelectedAsync();

        var lblL = new Label { Text = "Local:", Left = 12, Width = 55, Font = f };
        _txtLocal = new TextBox { Left = 70, Width = 640, Font = f };
        _txtLocal.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) RefreshLocal(_txtLocal.Text.Trim()); };
        var btnLocal = new Button { Text = "…", Width = 34 };
        btnLocal.Click += (_, _) =>
        {
            using var fb = new FolderBrowserDialog();
            if (fb.ShowDialog() == DialogResult.OK) RefreshLocal(fb.SelectedPath);
        };
        var btnLocalUp = new Button { Text = "↑", Width = 34 };
        btnLocalUp.Click += (_, _) => RefreshLocal(ParentOf(_localPath));
        _lvLocal = MakeList();
        _lvLocal.DoubleClick += (_, _) => LocalEnter();

        _progress = new ProgressBar { Height = 18 };
        _lblStatus = new Label { Text = "", Width = 500, Font = f };

        // These SetBounds calls give the final layout, overriding the positions set in the
        // initializers above; the anchors let the lists stretch with the window.
        _lvRemote.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        _lvRemote.SetBounds(12, 42, 944, 190);
        btnDownload.SetBounds(320, 238, 110, 30);
        btnUpload.SetBounds(540, 238, 110, 30);
        lblL.Top = 282;
        _txtLocal.Top = 279; _txtLocal.Width = 700;
        btnLocal.SetBounds(776, 278, 34, 25);
        btnLocalUp.SetBounds(814, 278, 34, 25);
        _lvLocal.SetBounds(12, 308, 944, 165);
        _lvLocal.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom;
        _progress.SetBounds(12, 480, 440, 18);
        _progress.Anchor = AnchorStyles.Left | AnchorStyles.Bottom;
        _lblStatus.SetBounds(460, 480, 496, 20);
        _lblStatus.Anchor = AnchorStyles.Right | AnchorStyles.Left | AnchorStyles.Bottom;

        Controls.AddRange(new Control[] { lblR, _txtRemote, btnUp, btnRefresh, btnMk, _lvRemote, btnDownload, btnUpload,
                                         lblL, _txtLocal, btnLocal, btnLocalUp, _lvLocal, _progress, _lblStatus });
        // Both lists are filled once the window is visible: the local one first, then the remote
        // top level.
        Shown += async (_, _) =>
        {
            RefreshLocal(_localPath);
            await RefreshRemoteAsync("");
        };
    }

    private static ListView MakeList()
    {
        var lv = new ListView { View = View.Details, FullRowSelect = true, GridLines = true, Left = 12 };
        lv.Columns.Add("Nome");
        lv.Columns.Add("Tamanho");
        lv.Columns.Add("Modificado");
        lv.Width = 944;
        return lv;
    }

    private ContextMenuStrip RemoteMenu()
    {
        var m = new ContextMenuStrip();
        m.Items.Add("Baixar", null, async (_, _) => await DownloadSelectedAsync());
        m.Items.Add("Renomear", null, async (_, _) => await RemoteRenameAsync());
        m.Items.Add("Excluir", null, async (_, _) => await RemoteDeleteAsync());
        m.Items.Add("Nova pasta", null, async (_, _) => await RemoteMkdirAsync());
        return m;
    }

    // ── Navegação remota ──
    private async Task RefreshRemoteAsync(string path)
    {
        try
        {
            _lblStatus.Text = "Listando…";
            // _remotePath and the text box change only after the host answers, so a failed or
            // timed-out listing leaves the previous folder current and shows the error instead.
            var list = await _client.ListDirAsync(path);
            _remotePath = path;
            _txtRemote.Text = path;
            _lvRemote.Items.Clear();
            foreach (var e in list)
            {
                var it = new ListViewItem(e.Name);
                it.SubItems.Add(e.IsDir ? "" : FormatSize(e.Size));
                // A missing modification time arrives as DateTime.MinValue and is shown blank.
                it.SubItems.Add(e.Mtime == DateTime.MinValue ? "" : e.Mtime.ToString("dd/MM/yyyy HH:mm"));
                // Enter, download, rename and delete all read this FsEntry back from Tag.
                it.Tag = e;
                it.ForeColor = e.IsDir ? Color.DarkBlue : Color.Black;
                _lvRemote.Items.Add(it);
            }
            _lblStatus.Text = $"{list.Count} itens";
        }
        catch (Exception ex) { _lblStatus.Text = "Erro: " + ex.Message; }
    }

    private async Task RemoteEnterAsync()
    {
        if (_lvRemote.SelectedItems.Count == 0) return;
        var e = (FsEntry)_lvRemote.SelectedItems[0].Tag!;
        if (!e.IsDir) return;
        await RefreshRemoteAsync(CombineRemote(_remotePath, e.Name));
    }

    /// <summary>
    /// Joins with exactly one backslash: ("C:\", "Users") and ("C:", "Users") both give "C:\Users".
    /// An empty dir returns the name alone, so top-level entries are used as they are.
    /// </summary>
    private string CombineRemote(string dir, string name)
    {
        if (string.IsNullOrEmpty(dir)) return name;
        return dir.TrimEnd('\\') + "\\" + name;
    }

    /// <summary>
    /// Returns the text before the last backslash, keeping it after a drive letter, or empty at the
    /// top. Examples: "C:\x\y" gives "C:\x", "C:\x" gives "C:\", and "C:\" or "\x" gives "".
    /// </summary>
    private static string ParentOf(string path)
    {
        if (string.IsNullOrEmpty(path)) return "";
        // Trailing backslashes are dropped first, so "C:\x\" gives "C:\" just as "C:\x" does.
        var p = path.TrimEnd('\\');
        int i = p.LastIndexOf('\\');
        return i > 0 ? p[..(p[i - 1] == ':' ? i + 1 : i)] : "";
    }

    // ── Transferência ──
    private async Task DownloadSelectedAsync()
    {
        if (_lvRemote.SelectedItems.Count == 0) return;
        var e = (FsEntry)_lvRemote.SelectedItems[0].Tag!;
        // Only files can be downloaded; selecting a folder just sets a status message.
        if (e.IsDir) { _lblStatus.Text = "Selecione um arquivo (pastas não suportadas ainda)"; return; }
        string remote = CombineRemote(_remotePath, e.Name);
        // Path.GetFileName keeps only the last part of the name the host sent, so the file is
        // written directly into the current local folder; an empty name, "." and ".." are refused.
        string localName = Path.GetFileName(e.Name);
        if (string.IsNullOrEmpty(localName) || localName == "." || localName == "..")
        {
            _lblStatus.Text = "Nome de arquivo inválido: " + e.Name;
            return;
        }
        string local = Path.Combine(_localPath, localName);
        await TransferAsync(prog => _client.DownloadAsync(remote, local, prog), e.Size, "Baixando " + e.Name);
    }

    private async Task UploadSelectedAsync()
    {
        if (_lvLocal.SelectedItems.Count == 0) return;
        // Folders carry a DirectoryInfo tag, so only files pass this check.
        if (_lvLocal.SelectedItems[0].Tag is not FileInfo fi) return;
        string remote = CombineRemote(_remotePath, fi.Name);
        await TransferAsync(prog => _client.UploadAsync(fi.FullName, remote, prog), fi.Length, "Enviando " + fi.Name);
    }

    /// <summary>
    /// op receives the progress sink and returns null on success or an error text; total is the
    /// expected size used for the percentage.
    /// </summary>
    private async Task TransferAsync(Func<IProgress<long>, Task<string?>> op, long total, string label)
    {
        _progress.Maximum = 100;
        // Progress<long> runs this callback on the thread that created it, here the UI thread, so
        // the controls can be updated. For example, 500,000 of 2,000,000 bytes gives 25%; results
        // are capped at 100, and a zero total shows 0.
        var prog = new Progress<long>(n =>
        {
            _progress.Value = total > 0 ? (int)Math.Min(100, n * 100 / total) : 0;
            _lblStatus.Text = $"{label} — {FormatSize(n)}/{FormatSize(total)}";
        });
        var err = await op(prog);
        _lblStatus.Text = err == null ? label + " — concluído" : "Erro: " + err;
        _progress.Value = 0;
        // On success both lists are reloaded so the new file appears on either side.
        if (err == null) { RefreshLocal(_localPath); await RefreshRemoteAsync(_remotePath); }
    }

    private async Task RemoteMkdirAsync()
    {
        string? name = Prompt("Nome da nova pasta:", "Nova pasta");
        // A null (the dialog was closed) or an empty name cancels.
        if (string.IsNullOrEmpty(name)) return;
        var err = await _client.MkdirAsync(CombineRemote(_remotePath, name));
        // The host's error text is shown as it is; null means success.
        _lblStatus.Text = err ?? "Pasta criada";
        if (err == null) await RefreshRemoteAsync(_remotePath);
    }

    private async Task RemoteDeleteAsync()
    {
        if (_lvRemote.SelectedItems.Count == 0) return;
        var e = (FsEntry)_lvRemote.SelectedItems[0].Tag!;
        // Deletion needs an explicit Yes in the confirmation box.
        if (MessageBox.Show($"Excluir '{e.Name}' do remoto?", "Confirmar", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        var err = await _client.DeleteAsync(CombineRemote(_remotePath, e.Name));
        _lblStatus.Text = err ?? "Excluído";
        if (err == null) await RefreshRemoteAsync(_remotePath);
    }

    private async Task RemoteRenameAsync()
    {
        if (_lvRemote.SelectedItems.Count == 0) return;
        var e = (FsEntry)_lvRemote.SelectedItems[0].Tag!;
        string? nn = Prompt("Novo nome:", "Renomear", e.Name);
        // Nothing is sent when the new name is empty or unchanged. Both paths are built in the
        // current remote folder, so the entry is renamed in place.
        if (string.IsNullOrEmpty(nn) || nn == e.Name) return;
        var err = await _client.RenameAsync(CombineRemote(_remotePath, e.Name), CombineRemote(_remotePath, nn));
        _lblStatus.Text = err ?? "Renomeado";
        if (err == null) await RefreshRemoteAsync(_remotePath);
    }

    // ── Local ──
    private void RefreshLocal(string path)
    {
        try
        {
            // Unlike the remote side, the path becomes current before listing, so an unreadable
            // folder still becomes current, with its error in the status label.
            _localPath = path;
            _txtLocal.Text = path;
            _lvLocal.Items.Clear();
            // Folders are listed before files; the DirectoryInfo and FileInfo tags are what
            // LocalEnter and the upload tell apart.
            foreach (var d in Directory.GetDirectories(path))
            {
                var di = new DirectoryInfo(d);
                var it = new ListViewItem(di.Name);
                it.SubItems.Add("");
                it.SubItems.Add(di.LastWriteTime.ToString("dd/MM/yyyy HH:mm"));
                it.ForeColor = Color.DarkBlue;
                it.Tag = di;
                _lvLocal.Items.Add(it);
            }
            foreach (var fn in Directory.GetFiles(path))
            {
                var fi = new FileInfo(fn);
                var it = new ListViewItem(fi.Name);
                it.SubItems.Add(FormatSize(fi.Length));
                it.SubItems.Add(fi.LastWriteTime.ToString("dd/MM/yyyy HH:mm"));
                it.Tag = fi;
                _lvLocal.Items.Add(it);
            }
        }
        catch (Exception ex) { _lblStatus.Text = "Local: " + ex.Message; }
    }

    private void LocalEnter()
    {
        if (_lvLocal.SelectedItems.Count == 0) return;
        if (_lvLocal.SelectedItems[0].Tag is DirectoryInfo di) RefreshLocal(di.FullName);
    }

    /// <summary>
    /// Uses binary units with one decimal, or two for GB: 512 gives "512 B", 1536 gives "1.5 KB"
    /// and 3,221,225,472 gives "3.00 GB". The decimal separator follows the current culture.
    /// </summary>
    private static string FormatSize(long n) =>
        n < 1024 ? $"{n} B" :
        n < 1024 * 1024 ? $"{n / 1024.0:F1} KB" :
        n < 1024L * 1024 * 1024 ? $"{n / (1024.0 * 1024):F1} MB" :
        $"{n / (1024.0 * 1024 * 1024):F2} GB";

    /// <summary>
    /// Returns the text on OK, which Enter also triggers through AcceptButton, or null when the box
    /// is closed; the returned text may be empty.
    /// </summary>
    private static string? Prompt(string label, string title, string def = "")
    {
        using var f = new Form { Text = title, Width = 380, Height = 140, StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog };
        var tb = new TextBox { Left = 16, Top = 34, Width = 330, Text = def };
        var ok = new Button { Text = "OK", Left = 270, Top = 64, Width = 76, DialogResult = DialogResult.OK };
        f.Controls.Add(new Label { Text = label, Left = 16, Top = 12, Width = 330 });
        f.Controls.Add(tb);
        f.Controls.Add(ok);
        f.AcceptButton = ok;
        return f.ShowDialog() == DialogResult.OK ? tb.Text : null;
    }
}
