/*
 * Shows a remote machine's screen in a window and forwards local mouse, keyboard, clipboard and
 * dropped files to it through the shared client object. Frames arrive through the client's frame
 * event, are swapped into a lock-guarded bitmap and drawn letterboxed in a panel, with the remote
 * pointer drawn locally on top. Mouse positions are turned into 0..1 coordinates against the last
 * drawn image rectangle, so input matches what the user sees. A two-second timer and the client's
 * disconnect event both feed one reconnect loop, guarded by a flag so that only one loop runs at a
 * time. Closing the form stops that loop and frees the image but leaves the connection to the
 * client.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using BraveTro.Shared;

namespace BraveTro.App;

public class RemoteForm : Form
{
    /// <summary>
    /// The connection is shared with the file manager window and is never disconnected here.
    /// </summary>
    private readonly RemoteClient _client;
    private readonly Panel _screen;
    /// <summary>
    /// Guards _frame, because frames can be swapped off the UI thread while Paint draws.
    /// </summary>
    private readonly object _frameLock = new();
    private Bitmap? _frame;
    /// <summary>
    /// The letterboxed rectangle from the last paint. Norm maps mouse points against it, so input
    /// lines up with the image on screen.
    /// </summary>
    private Rectangle _imgRect;
    private long _lastMove;
    /// <summary>
    /// Virtual-key codes currently held, so they can all be released when the window loses focus.
    /// </summary>
    private readonly HashSet<int> _downKeys = new();
    private bool _fullscreen;
    private readonly ToolStrip _toolbar;
    private FileManagerForm? _fileMgr;
    private bool _closing;
    private bool _reconnecting;
    /// <summary>
    /// While non-null, Paint dims the screen, shows this text and hides the drawn pointer.
    /// </summary>
    private string? _reconnectMsg;
    /// <summary>
    /// Tick of the last received frame, read by the stall timer.
    /// </summary>
    private long _ultimoFrame;
    private bool _stallLogged;
    private readonly System.Windows.Forms.Timer _stallTimer;
    private readonly ToolStripLabel _lblXfer;

    [DllImport("user32.dll")]
    private static extern IntPtr CreateCursor(IntPtr hInst, int xHotSpot, int yHotSpot,
        int nWidth, int nHeight, byte[] pvANDPlane, byte[] pvXORPlane);

    private static Cursor InvisibleCursor()
    {
        // AND-mask todo em 1 e XOR zerado = transparente
        var and = new byte[32 * 32 / 8];
        // Builds two 32x32 one-bit masks of 128 bytes each. If the cursor cannot be created, the
        // normal arrow is used instead.
        Array.Fill(and, (byte)0xFF);
        var xor = new byte[32 * 32 / 8];
        var h = CreateCursor(IntPtr.Zero, 0, 0, 32, 32, and, xor);
        return h != IntPtr.Zero ? new Cursor(h) : Cursors.Arrow;
    }

    // Ponteiro remoto: desenhado pelo cliente no vídeo (latência zero).
    private float _curNx = -1, _curNy = -1;
    private long _lastPtrPaint;

    private void TrackPointer(float nx, float ny)
    {
        // The position is stored on every call, but repaints are limited to one per 33 ms. The
        // newest position appears at the next paint, which can also be caused by a frame arrival.
        _curNx = nx;
        _curNy = ny;
        var now = Environment.TickCount64;
        if (now - _lastPtrPaint < 33) return; // ~30ms entre repaints no máx
        _lastPtrPaint = now;
        _screen.Invalidate();
    }

    public RemoteForm(RemoteClient client)
    {
        _client = client;
        Text = "BraveTro";
        Width = 1280;
        Height = 800;
        StartPosition = FormStartPosition.CenterScreen;
        KeyPreview = true;
        BackColor = Color.Black;

        // Toolbar
        _toolbar = new ToolStrip { Dock = DockStyle.Top, GripStyle = ToolStripGripStyle.Hidden };
        var btnFiles = new ToolStripButton("Arquivos");
        btnFiles.Click += (_, _) => OpenFileManager();
        var btnClipTo = new ToolStripButton("Clipboard → Remoto");
        btnClipTo.Click += (_, _) =>
        {
            try { _client.SetClipboard(Clipboard.GetText()); } catch { }
        };
        var btnClipFrom = new ToolStripButton("Clipboard ← Remoto");
        btnClipFrom.Click += async (_, _) =>
        {
            var t = await _client.GetClipboardAsync();
            try { if (!string.IsNullOrEmpty(t)) Clipboard.SetText(t); } catch { }
        };
        var btnSas = new ToolStripButton("Ctrl+Alt+Del");
        btnSas.Click += (_, _) => SendCtrlAltDel();
        var cmbQuality = new ToolStripComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 110 };
        cmbQuality.Items.AddRange(new object[] { "Alta", "Média", "Baixa" });
        // Conexão via relay (tecnico fora da rede): começa em Média.
        cmbQuality.SelectedIndex = _client.UsedRelay ? 1 : 0;
        cmbQuality.SelectedIndexChanged += (_, _) => ApplyQuality(cmbQuality.SelectedIndex);
        var btnFull = new ToolStripButton("Tela cheia");
        btnFull.Click += (_, _) => ToggleFullscreen();
        var btnDisconnect = new ToolStripButton("Desconectar") { ForeColor = Color.DarkRed };
        btnDisconnect.Click += (_, _) => Close();
        _lblXfer = new ToolStripLabel("") { ForeColor = Color.DimGray };
        _toolbar.Items.AddRange(new ToolStripItem[]
        {
            btnFiles, new ToolStripSeparator(), btnClipTo, btnClipFrom, btnSas, new ToolStripSeparator(),
            new ToolStripLabel("Qualidade:"), cmbQuality, btnFull, new ToolStripSeparator(),
            _lblXfer, new ToolStripSeparator(), btnDisconnect
        });
        Controls.Add(_toolbar);

        // Sized to the client area under the toolbar and anchored on all sides, so it follows
        // window resizes. The local cursor is hidden because the pointer is drawn inside the
        // video.
        _screen = new Panel
        {
            Left = 0,
            Top = _toolbar.Height,
            Width = ClientSize.Width,
            Height = ClientSize.Height - _toolbar.Height,
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom,
            BackColor = Color.Black,
            Cursor = InvisibleCursor()
        };
        // duplo buffer para reduzir flicker
        _screen.GetType().GetProperty("DoubleBuffered",
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
            ?.SetValue(_screen, true);
        // DoubleBuffered is a protected property, so it is set through reflection just above.
        _screen.Paint += Screen_Paint;
        _screen.MouseMove += Screen_MouseMove;
        _screen.MouseDown += Screen_MouseDown;
        _screen.MouseUp += Screen_MouseUp;
        _screen.MouseWheel += Screen_MouseWheel;
        // Arrastar-e-soltar arquivos do tecnico → area de trabalho do cliente
        _screen.AllowDrop = true;
        _screen.DragEnter += Screen_DragEnter;
        _screen.DragDrop += Screen_DragDrop;
        Controls.Add(_screen);

        _client.FrameReceived += OnFrame;
        // The event can be raised off the UI thread, so the reconnect is started through
        // BeginInvoke. The disposed check avoids invoking on a form that is already gone.
        _client.Disconnected += () =>
        {
            if (IsDisposed) return;
            BeginInvoke(new Action(() =>
            {
                if (_closing) return;
                _ = TryReconnectAsync();
            }));
        };

        // Watchdog de vídeo: se o canal está vivo mas o remoto não manda
        // frame (tela "congelada"), reconecta e re-registra.
        _ultimoFrame = Environment.TickCount64;
        // With ticks every 2 s and a frame at t=0: the tick at 6 s sees an idle time above 4000 ms
        // and logs once. The tick at 14 s is the first above 12000 ms and starts a reconnect. A
        // new frame clears the log flag.
        _stallTimer = new System.Windows.Forms.Timer { Interval = 2000 };
        _stallTimer.Tick += (_, _) =>
        {
            if (_closing) return;
            var idle = Environment.TickCount64 - _ultimoFrame;
            if (!_client.IsConnected) return; // o evento Disconnected já trata
            if (idle > 4000 && !_stallLogged)
            {
                _stallLogged = true;
                BravofenApi.LogLocal("video_stall", $"sem frame ha {idle / 1000}s");
            }
            if (idle > 12000 && !_reconnecting)
            {
                BravofenApi.LogLocal("video_stall", $"canal vivo, sem frame {idle / 1000}s — reconectando");
                _ = TryReconnectAsync();
            }
        };
        _stallTimer.Start();

        // Aplica a qualidade inicial escolhida
        ApplyQuality(cmbQuality.SelectedIndex);
    }

    private void Screen_DragEnter(object? sender, System.Windows.Forms.DragEventArgs e)
    {
        if (e.Data?.GetDataPresent(System.Windows.Forms.DataFormats.FileDrop) == true)
            e.Effect = System.Windows.Forms.DragDropEffects.Copy;
    }

    private void Screen_DragDrop(object? sender, System.Windows.Forms.DragEventArgs e)
    {
        // Only file drops are handled, as marked in DragEnter. An empty or missing list is
        // ignored.
        var paths = e.Data?.GetData(System.Windows.Forms.DataFormats.FileDrop) as string[];
        if (paths == null || paths.Length == 0) return;
        _ = UploadDroppedAsync(paths);
    }

    private async System.Threading.Tasks.Task UploadDroppedAsync(string[] paths)
    {
        try
        {
            // Monta a lista (arquivo local → destino na area de trabalho do cliente),
            // expandindo pastas preservando a estrutura. Pasta soltada → sobe como pasta.
            var jobs = new List<(string local, string remoto)>();
            foreach (var p in paths)
            {
                if (System.IO.File.Exists(p))
                {
                    // Example: dropping folder C:\x\Fotos that holds a\b.jpg gives the remote path
                    // @recv\Fotos\a\b.jpg, and the directory @recv\Fotos\a is created first.
                    jobs.Add((p, "@recv\\" + System.IO.Path.GetFileName(p)));
                }
                else if (System.IO.Directory.Exists(p))
                {
                    var baseName = System.IO.Path.GetFileName(p.TrimEnd('\\', '/'));
                    foreach (var f in System.IO.Directory.GetFiles(p, "*", System.IO.SearchOption.AllDirectories))
                        jobs.Add((f, "@recv\\" + System.IO.Path.Combine(baseName,
                            System.IO.Path.GetRelativePath(p, f))));
                }
            }
            if (jobs.Count == 0) return;
            // The total is measured before any upload. A file that disappears throws here and ends
            // up in the failure label.
            long totalBytes = jobs.Sum(j => new System.IO.FileInfo(j.local).Length);
            long feitos = 0;
            int n = 0;
            foreach (var (local, remoto) in jobs)
            {
                n++;
                var relDir = System.IO.Path.GetDirectoryName(remoto);
                if (!string.IsNullOrEmpty(relDir))
                    await _client.MkdirAsync(relDir);
                var erro = await _client.UploadAsync(local, remoto,
                    new Progress<long>(done => {
                        // done counts the bytes of the current file, and feitos adds the files
                        // already finished, so the label shows overall progress. For example, 3 MB
                        // done after 10 MB of finished files shows 13.0 of the total.
                        var totalMB = (feitos + done) / 1048576.0;
                        var allMB = totalBytes / 1048576.0;
                        try { BeginInvoke(() => _lblXfer.Text = $"Enviando {n}/{jobs.Count} — {totalMB:F1}/{allMB:F1} MB"); }
                        catch { }
                    }));
                feitos += new System.IO.FileInfo(local).Length;
                // The first file that fails stops the remaining uploads, and its name and error go
                // to the label.
                if (erro != null) throw new Exception($"{System.IO.Path.GetFileName(local)}: {erro}");
            }
            BeginInvoke(() => _lblXfer.Text = $"✓ {jobs.Count} arquivo(s) → Desktop\\BraveTro-Recebidos");
        }
        catch (Exception ex) { BeginInvoke(() => _lblXfer.Text = "Falha no envio: " + ex.Message); }
    }

    private async System.Threading.Tasks.Task TryReconnectAsync()
    {
        // Called from the timer and from the disconnect handler. The flag stops a second loop from
        // starting while one is running.
        if (_reconnecting) return;
        _reconnecting = true;
        const int maxTentativas = 15;
        // Each try waits up to 45 s for the session, then 4 s after a failure. That is about 49 s
        // per failed try and roughly 12 minutes for 15 tries, plus the reconnect call itself.
        for (int tent = 1; tent <= maxTentativas; tent++)
        {
            if (_closing || IsDisposed) { _reconnecting = false; return; }
            _reconnectMsg = $"Conexão perdida — reconectando (tentativa {tent}/{maxTentativas})…";
            _screen.Invalidate();
            try
            {
                await _client.ReconnectAsync();
                // Aguarda o remoto confirmar o canal (até 45 s).
                var timeoutShow = System.Threading.Tasks.Task.Delay(45000);
                if (await System.Threading.Tasks.Task.WhenAny(_client.SessionReady.Task, timeoutShow)
                    != _client.SessionReady.Task)
                    throw new TimeoutException("O remoto não respondeu.");
                // WhenAny does not throw, so this await is what raises the error if the session
                // task failed.
                await _client.SessionReady.Task;
                _reconnectMsg = null;
                _reconnecting = false;
                _screen.Invalidate();
                return;
            }
            catch (Exception ex)
            {
                // Recusa do usuario remoto: nao adianta insistir.
                if (ex.Message.Contains("negad", StringComparison.OrdinalIgnoreCase))
                {
                    _reconnectMsg = null;
                    _reconnecting = false;
                    MessageBox.Show("O acesso foi negado na máquina remota.", "BraveTro",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    Close();
                    return;
                }
                _reconnectMsg = $"Reconectando ({tent}/{maxTentativas}): {ex.Message}";
                _screen.Invalidate();
                await System.Threading.Tasks.Task.Delay(4000);
            }
        }
        _reconnectMsg = null;
        _reconnecting = false;
        // The loop also exits here when all tries fail. A form that is already closing is left
        // alone.
        if (!_closing && !IsDisposed)
        {
            MessageBox.Show("Não foi possível reconectar à máquina remota.", "BraveTro",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            Close();
        }
    }

    private void OnFrame(Bitmap bmp)
    {
        // The client hands over ownership of each bitmap. The previous one is disposed under the
        // lock, so Paint never draws a disposed image.
        _ultimoFrame = Environment.TickCount64;
        _stallLogged = false;
        lock (_frameLock)
        {
            _frame?.Dispose();
            _frame = bmp;
        }
        // The title is set once the client reports a machine name, and stays the same while the
        // name is unchanged.
        if (!string.IsNullOrEmpty(_client.MachineName) && !Text.Contains(_client.MachineName))
        {
            try { BeginInvoke(new Action(() => Text = $"BraveTro — {_client.MachineName}")); } catch { }
        }
        // This may run off the UI thread. BeginInvoke on a form whose handle is gone throws, hence
        // the empty catches and the check.
        if (IsDisposed) return; // form fechando em background
        try { _screen.BeginInvoke(new Action(_screen.Invalidate)); } catch { }
    }

    private void Screen_Paint(object? sender, PaintEventArgs e)
    {
        lock (_frameLock)
        {
            if (_frame != null)
            {
                // letterbox: preserva proporção
                var rect = _screen.ClientSize;
                // Example: a 1280x752 panel with a 1920x1080 frame gives a ratio of min(0.667,
                // 0.696) = 0.667. The image is then 1280x720 at (0,16), with 16 px bars above and
                // below.
                double ratio = Math.Min((double)rect.Width / _frame.Width, (double)rect.Height / _frame.Height);
                int w = (int)(_frame.Width * ratio);
                int h = (int)(_frame.Height * ratio);
                _imgRect = new Rectangle((rect.Width - w) / 2, (rect.Height - h) / 2, w, h);

                e.Graphics.InterpolationMode = InterpolationMode.Bilinear;
                e.Graphics.DrawImage(_frame, _imgRect);

                // Ponteiro remoto desenhado por cima (local → latência zero).
                // Some durante reconexão.
                if (_curNx >= 0 && _reconnectMsg == null)
                {
                    // The stored coordinates are scaled into the current image rectangle, so the
                    // pointer stays correct after a resize.
                    int px = _imgRect.X + (int)(_curNx * _imgRect.Width);
                    int py = _imgRect.Y + (int)(_curNy * _imgRect.Height);
                    Cursors.Arrow.Draw(e.Graphics, new Rectangle(px, py, 18, 18));
                }
            }
        }

        // Indicador discreto de reconexão (overlay enquanto o canal é reerguido)
        if (_reconnectMsg != null)
        {
            // The overlay is drawn even before any frame has arrived, over the black background.
            using var dim = new SolidBrush(Color.FromArgb(190, 20, 25, 35));
            using var f = new Font("Segoe UI", 13, FontStyle.Bold);
            var msg = _reconnectMsg;
            var sz = e.Graphics.MeasureString(msg, f);
            var rc = _screen.ClientRectangle;
            float x = rc.Left + (rc.Width - sz.Width) / 2;
            float y = rc.Top + (rc.Height - sz.Height) / 2;
            e.Graphics.FillRectangle(dim, rc);
            e.Graphics.DrawString(msg, f, Brushes.White, x, y);
        }
    }

    private (float nx, float ny) Norm(Point p)
    {
        // Returns (0,0) before the first frame or paint. Points in the black bars are clamped to
        // the nearest image edge.
        if (_imgRect.Width <= 0 || _frame == null) return (0, 0);
        float nx = (float)(p.X - _imgRect.X) / _imgRect.Width;
        float ny = (float)(p.Y - _imgRect.Y) / _imgRect.Height;
        return (Math.Clamp(nx, 0, 1), Math.Clamp(ny, 0, 1));
    }

    private void Screen_MouseMove(object? sender, MouseEventArgs e)
    {
        var now = Environment.TickCount64;
        var (nx, ny) = Norm(e.Location);
        TrackPointer(nx, ny);
        // The drawn pointer follows every event, but moves are sent to the remote at most once per
        // 30 ms, and only after a frame has set the mapping.
        if (now - _lastMove < 30 || _frame == null) return;
        _lastMove = now;
        if (_client.IsConnected)
            _client.SendMouseMove(nx, ny);
    }

    private void Screen_MouseDown(object? sender, MouseEventArgs e)
    {
        _screen.Focus();
        if (!_client.IsConnected) return;
        var (nx, ny) = Norm(e.Location);
        TrackPointer(nx, ny);
        // An exact move is sent before the button, because the last throttled move may have been
        // skipped and the click must land where the user pressed.
        _client.SendMouseMove(nx, ny);
        int btn = MapButton(e.Button);
        // Buttons other than left, right and middle map to -1 and are not sent.
        if (btn >= 0) _client.SendMouseButton(btn, true);
    }

    private void Screen_MouseUp(object? sender, MouseEventArgs e)
    {
        int btn = MapButton(e.Button);
        if (btn >= 0 && _client.IsConnected)
        {
            var (nx, ny) = Norm(e.Location);
            TrackPointer(nx, ny);
            _client.SendMouseMove(nx, ny);
            _client.SendMouseButton(btn, false);
        }
    }

    private void Screen_MouseWheel(object? sender, MouseEventArgs e)
    {
        if (_client.IsConnected)
            _client.SendMouseWheel(e.Delta);
    }

    private static int MapButton(MouseButtons b) => b switch
    {
        MouseButtons.Left => 0,
        MouseButtons.Right => 1,
        MouseButtons.Middle => 2,
        _ => -1
    };

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // The key is recorded and sent as down, and then suppressed so that no local control acts
        // on it.
        SendKey(e.KeyValue, true);
        e.Handled = true;
        e.SuppressKeyPress = true;
        base.OnKeyDown(e);
    }

    protected override void OnKeyUp(KeyEventArgs e)
    {
        SendKey(e.KeyValue, false);
        e.Handled = true;
        base.OnKeyUp(e);
    }

    // Teclas de comando/sistema (Alt+F4, F10…) vão direto para o remoto.
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        const int WM_KEYDOWN = 0x100, WM_SYSKEYDOWN = 0x104;
        if (msg.Msg == WM_KEYDOWN || msg.Msg == WM_SYSKEYDOWN)
        {
            // Modifier bits are masked off, leaving only the key code that the remote expects.
            int vk = (int)(keyData & Keys.KeyCode);
            SendKey(vk, true);
            return true;
        }
        return false;
    }

    private void SendKey(int vk, bool down)
    {
        // Each key sent goes through here, so _downKeys always matches what the remote was told is
        // held.
        if (down) _downKeys.Add(vk); else _downKeys.Remove(vk);
        if (_client.IsConnected)
            _client.SendKey(vk, down);
    }

    protected override void OnDeactivate(EventArgs e)
    {
        // ao perder o foco, solta todas as teclas para não ficar "preso"
        foreach (var k in _downKeys)
            _client.SendKey(k, false);
        _downKeys.Clear();
        base.OnDeactivate(e);
    }

    private void SendCtrlAltDel()
    {
        // envia sequência Ctrl+Alt+End como teclas pressionadas
        int[] ctrl = { (int)Keys.ControlKey, (int)Keys.Menu }; // Ctrl, Alt
        // Presses Ctrl and Alt, taps End, then releases Ctrl and Alt in reverse order. Because it
        // uses SendKey, the held-key set stays accurate.
        foreach (var c in ctrl) SendKey(c, true);
        SendKey((int)Keys.End, true);
        SendKey((int)Keys.End, false);
        foreach (var c in ctrl.Reverse()) SendKey(c, false);
    }

    private void ApplyQuality(int idx)
    {
        // Indexes 0, 1 and 2 match the Alta, Média and Baixa entries. Any other index sends
        // nothing.
        switch (idx)
        {
            case 0: _client.SendQuality(65, 1600, 8); break;
            case 1: _client.SendQuality(45, 1280, 10); break;
            case 2: _client.SendQuality(30, 960, 10); break;
        }
    }

    private void ToggleFullscreen()
    {
        _fullscreen = !_fullscreen;
        if (_fullscreen)
        {
            FormBorderStyle = FormBorderStyle.None;
            WindowState = FormWindowState.Maximized;
            // Hiding the toolbar gives the whole window to the remote screen. A second toggle
            // brings back the normal border, size and toolbar.
            _toolbar.Visible = false;
        }
        else
        {
            FormBorderStyle = FormBorderStyle.Sizable;
            WindowState = FormWindowState.Normal;
            _toolbar.Visible = true;
        }
    }

    private void OpenFileManager()
    {
        // Only one file manager is kept. A second click brings the open one forward instead of
        // creating another.
        if (_fileMgr != null && !_fileMgr.IsDisposed)
        {
            _fileMgr.Focus();
            return;
        }
        _fileMgr = new FileManagerForm(_client);
        _fileMgr.Show(this);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Set first so that the reconnect loop, the timer and pending disconnect callbacks all
        // stop acting on this form.
        _closing = true;
        _stallTimer?.Stop();
        _stallTimer?.Dispose();
        _fileMgr?.Close();
        lock (_frameLock)
        {
            // Frees the last frame under the lock, in case a frame is still being handed over.
            _frame?.Dispose();
            _frame = null;
        }
        // NÃO desconecta o cliente aqui: a janela pode fechar com o cliente
        // ainda mandando frames em background. A limpeza é só da imagem;
        // o cliente é dono da vida TCP.
        base.OnFormClosed(e);
    }
}
