/*
 * Builds the main window of a remote-access app and runs both of its roles: a host that accepts
 * incoming sessions and a viewer that opens outgoing ones through RemoteClient. Incoming streams
 * arrive through a dual-stack LAN TcpListener or through a RelayConnector, and both paths converge
 * on RunIncomingAsync. That method throttles after repeated wrong passwords, authenticates with
 * SecureChannel, asks the local user for consent unless unattended mode or a recent approval
 * applies, and tracks each SessionHandler in a locked list until it ends. Both directions write
 * HistoryEntry rows and log to BravofenApi, and the history grid is rebuilt on the UI thread.
 * Closing can hide the window to the tray; network teardown happens in FormClosed only when
 * _reallyClose is set or tray mode is off.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Drawing;
using System.Windows.Forms;
using BraveTro.Shared;

namespace BraveTro.App;

public class MainForm : Form
{
    /// <summary>
    /// Shared configuration object; each setting change in this form calls Save right away, and
    /// RunIncomingAsync reads AccessPassword and AllowUnattended fresh for every incoming
    /// connection.
    /// </summary>
    readonly AppConfig _cfg;
    readonly string _token;
    string _contato;
    /// <summary>
    /// Balance shown on the Conta tab; set at construction and overwritten with the values returned
    /// by BravofenApi.UseAsync after each successful outgoing session.
    /// </summary>
    int _gratis, _creditos;

    readonly Label _lblId, _lblAccessPwd, _lblListenStatus;
    readonly TextBox _txtTarget, _txtTargetPwd;
    readonly Button _btnConnect;
    readonly Label _lblConnStatus;
    readonly CheckBox _chkUnattended;
    readonly DataGridView _gridHist;
    /// <summary>
    /// Assigned in the constructor; ConnectFromHistory still null-checks them before switching
    /// tabs.
    /// </summary>
    TabControl _tabs = null!;
    TabPage _tabAcesso = null!;
    readonly TextBox _txtRelay;
    readonly NumericUpDown _numPort;
    readonly CheckBox _chkTray;
    readonly Label _lblConta, _lblSaldo;

    /// <summary>
    /// Replaced whenever SaveNetworkConfig runs; each AcceptLoopAsync captures its own instance, so
    /// stopping an old listener ends only that listener's loop.
    /// </summary>
    TcpListener? _listener;
    RelayConnector? _relay;
    /// <summary>
    /// Sessions and the _active count are changed from background session tasks, so every access
    /// goes through _lockObj.
    /// </summary>
    readonly List<SessionHandler> _sessions = new();
    readonly object _lockObj = new();
    int _active;
    /// <summary>
    /// Static, so wrong-password counting is shared by LAN and relay connections alike; a
    /// successful handshake resets it to zero.
    /// </summary>
    static int _falhasAuth;
    static DateTime _falhaAuthEm = DateTime.MinValue;
    NotifyIcon? _tray;
    /// <summary>
    /// Set before Close when the app must really exit, so MainForm_FormClosing does not turn the
    /// close into a hide-to-tray.
    /// </summary>
    bool _reallyClose;
    /// <summary>
    /// Guards the async timer handler, which can fire again while a download is still running;
    /// cleared only when applying the update fails.
    /// </summary>
    bool _updatePendente;
    /// <summary>
    /// Maps peerLabel to the time of its last accepted session; entries are never removed, and the
    /// 10-minute window is checked when read.
    /// </summary>
    readonly Dictionary<string, DateTime> _consentidos = new();

    static readonly Color Azul = Color.FromArgb(24, 52, 92);
    static readonly Color AzulClaro = Color.FromArgb(234, 241, 251);
    static readonly Color Verde = Color.FromArgb(46, 175, 110);
    static readonly Color VerdeClaro = Color.FromArgb(234, 247, 238);
    static readonly Color Fundo = Color.FromArgb(240, 242, 246);
    static readonly Color Vermelho = Color.FromArgb(220, 70, 60);

    public MainForm(AppConfig cfg, string token, string contato, int gratis, int creditos)
    {
        _cfg = cfg; _token = token; _contato = contato; _gratis = gratis; _creditos = creditos;

        Text = "BraveTro — Acesso Remoto";
        Width = 900; Height = 560; MinimumSize = new Size(860, 540);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Fundo; Font = new Font("Segoe UI", 9.5f);
        // Extraction can throw; the form then keeps the default icon, which SetupTray also reuses
        // for the tray.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

        // cabeçalho
        var head = new Panel { Dock = DockStyle.Top, Height = 64, BackColor = Azul };
        head.Controls.Add(new Label { Text = "BraveTro", ForeColor = Color.White, Font = new Font("Segoe UI", 18, FontStyle.Bold), AutoSize = true, Left = 18, Top = 14 });
        head.Controls.Add(new Label { Text = $"Acesso remoto e transferência de arquivos — v{Updater.LocalVersion}", ForeColor = Color.FromArgb(170, 195, 230), Font = new Font("Segoe UI", 9f), AutoSize = true, Left = 195, Top = 30 });
        Controls.Add(head);

        // Fills the client area below the 64-pixel header and stretches on resize through its
        // anchors.
        var tabs = new TabControl { Left = 0, Top = 64, Width = ClientSize.Width, Height = ClientSize.Height - 64, Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right, Font = new Font("Segoe UI", 10f), Padding = new Point(16, 6) };
        Controls.Add(tabs);
        _tabs = tabs;

        // === Aba Acesso Remoto ===
        var tabRemote = new TabPage("Acesso Remoto") { BackColor = Fundo };
        _tabAcesso = tabRemote;
        tabs.TabPages.Add(tabRemote);

        // Card esquerda: ESTE COMPUTADOR (host)
        var cardHost = Card(20, 20, 410, 370, VerdeClaro, "Este computador", Verde);
        var bigFont = new Font("Consolas", 24f, FontStyle.Bold);
        cardHost.Controls.Add(new Label { Text = "SEU ID", Left = 18, Top = 46, AutoSize = true, ForeColor = Color.Gray, Font = new Font("Segoe UI", 8f, FontStyle.Bold) });
        // Shows the ID grouped in threes for reading; the Copiar button copies the raw ID without
        // spaces.
        _lblId = new Label { Text = FormatId(_cfg.Id), Left = 18, Top = 62, Width = 300, Height = 40, Font = bigFont, ForeColor = Azul };
        cardHost.Controls.Add(_lblId);
        var btnCopy = new Button { Text = "Copiar", Left = 318, Top = 68, Width = 70, Height = 30 };
        btnCopy.FlatStyle = FlatStyle.Flat;
        // Clipboard access can fail when another process holds it; the error is ignored.
        btnCopy.Click += (_, _) => { try { Clipboard.SetText(_cfg.Id); } catch { } };
        cardHost.Controls.Add(btnCopy);

        cardHost.Controls.Add(new Label { Text = "SENHA DE ACESSO", Left = 18, Top = 112, AutoSize = true, ForeColor = Color.Gray, Font = new Font("Segoe UI", 8f, FontStyle.Bold) });
        _lblAccessPwd = new Label { Text = _cfg.AccessPassword, Left = 18, Top = 128, Width = 200, Height = 40, Font = bigFont, ForeColor = Color.FromArgb(30, 110, 70) };
        cardHost.Controls.Add(_lblAccessPwd);
        var btnNewPwd = new Button { Text = "Nova", Left = 220, Top = 134, Width = 70, Height = 30 };
        btnNewPwd.FlatStyle = FlatStyle.Flat;
        // The new password applies to the next handshake, since RunIncomingAsync passes
        // _cfg.AccessPassword to SecureChannel.AcceptAsync at each connection.
        btnNewPwd.Click += (_, _) => { _cfg.AccessPassword = AppConfig.NewPassword(); _cfg.Save(); _lblAccessPwd.Text = _cfg.AccessPassword; };
        cardHost.Controls.Add(btnNewPwd);

        _chkUnattended = new CheckBox { Text = "Permitir conexões sem solicitação", Left = 18, Top = 182, Width = 360, Checked = _cfg.AllowUnattended };
        _chkUnattended.CheckedChanged += (_, _) => { _cfg.AllowUnattended = _chkUnattended.Checked; _cfg.Save(); };
        cardHost.Controls.Add(_chkUnattended);

        // Besides the listen summary, this label receives the rolling log that SetStatus prepends.
        _lblListenStatus = new Label { Text = "", Left = 18, Top = 216, Width = 370, Height = 130, ForeColor = Color.DimGray, Font = new Font("Segoe UI", 9f) };
        cardHost.Controls.Add(_lblListenStatus);
        tabRemote.Controls.Add(cardHost);

        // Card direita: CONTROLAR REMOTO (client)
        var cardClient = Card(450, 20, 410, 370, AzulClaro, "Controlar computador remoto", Azul);
        cardClient.Controls.Add(new Label { Text = "ID OU IP:PORTA DO DESTINO", Left = 18, Top = 46, AutoSize = true, ForeColor = Color.Gray, Font = new Font("Segoe UI", 8f, FontStyle.Bold) });
        _txtTarget = new TextBox { Left = 18, Top = 64, Width = 370, Font = new Font("Segoe UI", 12f), PlaceholderText = "Ex.: 148 072 913  ou  192.168.1.10:4599" };
        _txtTarget.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) _txtTargetPwd?.Focus(); };
        cardClient.Controls.Add(_txtTarget);

        cardClient.Controls.Add(new Label { Text = "SENHA DE ACESSO DA MÁQUINA REMOTA", Left = 18, Top = 104, AutoSize = true, ForeColor = Color.Gray, Font = new Font("Segoe UI", 8f, FontStyle.Bold) });
        _txtTargetPwd = new TextBox { Left = 18, Top = 122, Width = 370, Font = new Font("Segoe UI", 12f), UseSystemPasswordChar = true };
        // Fire-and-forget; ConnectAsync ignores a second call while the connect button is
        // disabled.
        _txtTargetPwd.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) _ = ConnectAsync(); };
        cardClient.Controls.Add(_txtTargetPwd);

        _btnConnect = new Button { Text = "Conectar", Left = 18, Top = 168, Width = 370, Height = 52 };
        _btnConnect.FlatStyle = FlatStyle.Flat; _btnConnect.BackColor = Verde; _btnConnect.ForeColor = Color.White;
        _btnConnect.Font = new Font("Segoe UI", 14f, FontStyle.Bold);
        _btnConnect.Click += async (_, _) => await ConnectAsync();
        cardClient.Controls.Add(_btnConnect);

        _lblConnStatus = new Label { Text = "", Left = 18, Top = 232, Width = 370, Height = 110, ForeColor = Color.DimGray };
        cardClient.Controls.Add(_lblConnStatus);

        tabRemote.Controls.Add(cardClient);

        // === Aba Histórico ===
        var tabHist = new TabPage("Histórico") { BackColor = Fundo };
        tabs.TabPages.Add(tabHist);
        _gridHist = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, BackgroundColor = Color.White, BorderStyle = BorderStyle.None, RowHeadersVisible = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect };
        _gridHist.Columns.Add("quando", "Data/Hora");
        _gridHist.Columns.Add("dir", "Direção");
        _gridHist.Columns.Add("peer", "Destino/Origem");
        _gridHist.Columns.Add("maq", "Máquina");
        _gridHist.Columns.Add("modo", "Modo");
        _gridHist.Columns.Add("dur", "Duração");
        _gridHist.Columns.Add("res", "Resultado");
        // RowIndex is -1 for the header row, so double-clicking a column header does nothing.
        _gridHist.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) ConnectFromHistory(); };
        var hbar = new Panel { Dock = DockStyle.Top, Height = 40, BackColor = Fundo };
        var btnReconnect = new Button { Text = "Conectar", Left = 8, Top = 6, Width = 100 }; btnReconnect.FlatStyle = FlatStyle.Flat; btnReconnect.BackColor = Color.FromArgb(220, 240, 255);
        btnReconnect.Click += (_, _) => ConnectFromHistory();
        var btnRefresh = new Button { Text = "Atualizar", Left = 116, Top = 6, Width = 100 }; btnRefresh.FlatStyle = FlatStyle.Flat;
        btnRefresh.Click += (_, _) => RefreshHistory();
        var btnClear = new Button { Text = "Limpar", Left = 224, Top = 6, Width = 100 }; btnClear.FlatStyle = FlatStyle.Flat;
        btnClear.Click += (_, _) => { History.Clear(); RefreshHistory(); };
        var lblTip = new Label { Text = "Duplo clique conecta direto (senha salva quando a sessão foi bem-sucedida)", Left = 334, Top = 11, Width = 400, ForeColor = Color.Gray };
        hbar.Controls.Add(btnReconnect); hbar.Controls.Add(btnRefresh); hbar.Controls.Add(btnClear); hbar.Controls.Add(lblTip);
        tabHist.Controls.Add(_gridHist); tabHist.Controls.Add(hbar);

        // === Aba Configurações ===
        var tabCfg = new TabPage("Configurações") { BackColor = Fundo };
        tabs.TabPages.Add(tabCfg);
        var cardCfg = Card(20, 20, 560, 300, Color.White, "Rede e comportamento", Azul);
        cardCfg.Controls.Add(new Label { Text = "Servidor relay — para acesso via internet (já vem configurado):", Left = 18, Top = 46, Width = 520 });
        // Shows a URL or an empty value as stored and a plain host as host:port, the same form
        // used by ConnectAsync and UpdateListenStatus; SaveNetworkConfig parses it back.
        _txtRelay = new TextBox { Left = 18, Top = 68, Width = 300, Text = _cfg.RelayHost.StartsWith("http", StringComparison.OrdinalIgnoreCase) || string.IsNullOrEmpty(_cfg.RelayHost) ? _cfg.RelayHost : $"{_cfg.RelayHost}:{_cfg.RelayPort}", PlaceholderText = "https://remote-host.example" };
        cardCfg.Controls.Add(_txtRelay);
        cardCfg.Controls.Add(new Label { Text = "Porta local (LAN direto):", Left = 340, Top = 46, Width = 200 });
        _numPort = new NumericUpDown { Left = 340, Top = 68, Width = 110, Minimum = 1024, Maximum = 65535, Value = _cfg.Port };
        cardCfg.Controls.Add(_numPort);
        _chkTray = new CheckBox { Text = "Manter rodando em segundo plano (bandeja) ao fechar a janela", Left = 18, Top = 110, Width = 520, Checked = _cfg.MinimizeToTray };
        cardCfg.Controls.Add(_chkTray);
        var noteCfg = new Label { Text = "O relay já vem configurado com o site da G-TEC — não precisa mexer.\nPara usar só rede local, apague o campo. Avançado: host:porta para relay próprio.", Left = 18, Top = 142, Width = 520, Height = 50, ForeColor = Color.DimGray };
        cardCfg.Controls.Add(noteCfg);
        var btnSaveCfg = new Button { Text = "Salvar e reiniciar rede", Left = 18, Top = 200, Width = 200, Height = 36 };
        btnSaveCfg.FlatStyle = FlatStyle.Flat; btnSaveCfg.BackColor = Azul; btnSaveCfg.ForeColor = Color.White;
        btnSaveCfg.Click += (_, _) => SaveNetworkConfig();
        cardCfg.Controls.Add(btnSaveCfg);
        tabCfg.Controls.Add(cardCfg);

        // === Aba Conta ===
        var tabConta = new TabPage("Conta") { BackColor = Fundo };
        tabs.TabPages.Add(tabConta);
        var cardConta = Card(20, 20, 560, 300, Color.White, "Sua conta", Azul);
        _lblConta = new Label { Left = 18, Top = 48, Width = 520, Font = new Font("Segoe UI", 11f) };
        cardConta.Controls.Add(_lblConta);
        _lblSaldo = new Label { Left = 18, Top = 80, Width = 520, Height = 60, Font = new Font("Segoe UI", 11f) };
        cardConta.Controls.Add(_lblSaldo);
        var btnBuy = new Button { Text = "Comprar sessões", Left = 18, Top = 150, Width = 200, Height = 40 };
        btnBuy.FlatStyle = FlatStyle.Flat; btnBuy.BackColor = Verde; btnBuy.ForeColor = Color.White; btnBuy.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
        // Opens the page in the default browser through the shell; a failure to launch is ignored.
        btnBuy.Click += (_, _) => { try { Process.Start(new ProcessStartInfo("https://remote-host.example/bravetro_creditos.php") { UseShellExecute = true }); } catch { } };
        cardConta.Controls.Add(btnBuy);
        var btnLogout = new Button { Text = "Sair da conta", Left = 230, Top = 150, Width = 160, Height = 40 };
        btnLogout.FlatStyle = FlatStyle.Flat; btnLogout.ForeColor = Vermelho;
        // _reallyClose makes the close skip tray hiding and run the network teardown in FormClosed
        // before the app restarts.
        btnLogout.Click += (_, _) => { BravofenApi.Logout(); _reallyClose = true; Application.Restart(); };
        cardConta.Controls.Add(btnLogout);
        tabConta.Controls.Add(cardConta);

        UpdateContaTab();
        RefreshHistory();

        // Verificação periódica de atualização (a cada 5 min)
        var updTimer = new System.Windows.Forms.Timer { Interval = 300000 };
        updTimer.Tick += async (_, _) =>
        {
            try
            {
                if (_updatePendente) return;
                var found = await Updater.CheckForUpdateAsync();
                // Item1 is the version text used in logs and the balloon; Item2 is what
                // DownloadAndApplyAsync receives.
                if (found is not { } upd) return;
                _updatePendente = true;
                BravofenApi.LogClient(_cfg.Id, "update_encontrada", $"v{upd.Item1}");
                // On success the form really closes; on failure the pending flag is cleared so a
                // later tick retries.
                if (await Updater.DownloadAndApplyAsync(upd.Item2, null))
                {
                    BravofenApi.LogClient(_cfg.Id, "update_aplicada", $"v{upd.Item1}");
                    _tray?.ShowBalloonTip(4000, "BraveTro", $"Atualizado para v{upd.Item1} — o app vai reiniciar.", ToolTipIcon.Info);
                    _reallyClose = true;
                    Close();
                }
                else
                {
                    BravofenApi.LogClient(_cfg.Id, "update_erro", $"v{upd.Item1}: {Updater.LastDownloadError ?? "falha"}");
                    _updatePendente = false;
                }
            }
            catch { }
        };
        updTimer.Start();

        // Heartbeat de diagnóstico (a cada 1h)
        var diagTimer = new System.Windows.Forms.Timer { Interval = 3600000 };
        diagTimer.Tick += (_, _) => BravofenApi.LogClient(_cfg.Id, "heartbeat", $"sessoes_ativas={_active} uptime={Environment.TickCount64 / 3600000}h relay={_cfg.RelayHost}");
        diagTimer.Start();

        // Tray
        SetupTray();

        // Start network after form shown
        Shown += (_, _) => StartNetwork();
        FormClosing += MainForm_FormClosing;
        FormClosed += (_, _) =>
        {
            // The teardown is skipped when the window was only hidden to the tray; otherwise
            // listener, relay and all sessions are stopped.
            if (_reallyClose || !_cfg.MinimizeToTray)
            {
                _tray?.Dispose();
                _listener?.Stop();
                _relay?.Stop();
                DisconnectAllSessions();
            }
        };
    }

    /// <summary>
    /// Builds a card panel with a 4-pixel accent strip and a bold title at the top; callers place
    /// their controls from Top 46 down so they sit below the title.
    /// </summary>
    Panel Card(int x, int y, int w, int h, Color bg, string title, Color accent)
    {
        var p = new Panel { Left = x, Top = y, Width = w, Height = h, BackColor = bg };
        var bar = new Panel { Left = 0, Top = 0, Width = w, Height = 4, BackColor = accent };
        var lbl = new Label { Text = title, Left = 18, Top = 14, AutoSize = true, Font = new Font("Segoe UI", 12f, FontStyle.Bold), ForeColor = Azul };
        p.Controls.Add(bar); p.Controls.Add(lbl);
        return p;
    }

    // ================= Network =================

    void StartNetwork()
    {
        // LAN listener (escuta em IPv4 + IPv6)
        try
        {
            // IPv6Any with DualMode accepts both IPv6 and IPv4 clients on the same port.
            _listener = new TcpListener(IPAddress.IPv6Any, _cfg.Port);
            _listener.Server.DualMode = true;
            _listener.Start();
            // The accept loop runs in the background; StartNetwork returns at once.
            _ = AcceptLoopAsync();
        }
        catch (Exception ex)
        {
            // The relay connector below is still started, so the machine can stay reachable
            // through the relay even when the LAN port fails.
            SetStatus($"Erro ao abrir porta {_cfg.Port}: {ex.Message}");
        }

        // Relay connector
        _relay = new RelayConnector(
            getServer: () => (_cfg.RelayHost, _cfg.RelayPort),
            getId: () => _cfg.Id,
            getLocalPort: () => _cfg.Port,
            getToken: () => _token,
            onSession: OnRelaySession,
            log: msg => SetStatus(msg)
        );
        // Delegates above are read by RelayConnector when it needs them, so a later Restart picks
        // up changed host, port or ID from _cfg.
        _relay.Start();
        UpdateListenStatus();
    }

    void SaveNetworkConfig()
    {
        // Example parses: "myhost:5000" gives host myhost and port 5000; "myhost" or "myhost:abc"
        // falls back to port 4598.
        var relay = _txtRelay.Text.Trim();
        if (string.IsNullOrEmpty(relay) || relay.StartsWith("http", StringComparison.OrdinalIgnoreCase))
        {
            _cfg.RelayHost = relay; // URL do website OU em branco (desativa o relay)
        }
        else
        {
            var parts = relay.Split(':');
            _cfg.RelayHost = parts[0];
            _cfg.RelayPort = parts.Length > 1 && int.TryParse(parts[1], out var rp) ? rp : 4598;
        }
        _cfg.Port = (int)_numPort.Value;
        _cfg.MinimizeToTray = _chkTray.Checked;
        _cfg.Save();

        // Stopping the old listener makes its pending accept throw, which ends its loop before the
        // new one starts.
        try { _listener?.Stop(); } catch { }
        try
        {
            _listener = new TcpListener(IPAddress.IPv6Any, _cfg.Port);
            _listener.Server.DualMode = true;
            _listener.Start();
            _ = AcceptLoopAsync();
        }
        catch (Exception ex) { SetStatus("Porta: " + ex.Message); }

        // Null when StartNetwork never ran; UpdateListenStatus then rewrites the summary with the
        // new values.
        _relay?.Restart();
        UpdateListenStatus();
        SetStatus("Configurações salvas.");
    }

    /// <summary>
    /// Loops until any exception, including the one raised when its listener is stopped, and
    /// disposes a half-accepted client on the way out.
    /// </summary>
    async Task AcceptLoopAsync()
    {
        var listener = _listener;
        if (listener == null) return;
        while (true)
        {
            TcpClient? tcp = null;
            try
            {
                tcp = await listener.AcceptTcpClientAsync();
                // Disables Nagle batching so small interactive messages are sent immediately.
                tcp.NoDelay = true;
                var peer = tcp.Client.RemoteEndPoint?.ToString() ?? "?";
                // The TcpClient is handed to RunIncomingAsync, whose finally block disposes it.
                _ = RunIncomingAsync(tcp.GetStream(), peer, "LAN", tcp);
            }
            catch { tcp?.Dispose(); break; }
        }
    }

    /// <summary>
    /// Relay sessions have no TcpClient, so only the stream and channel are disposed.
    /// </summary>
    Task OnRelaySession(Stream stream, string peerDesc)
        => RunIncomingAsync(stream, peerDesc, "Relay", null);

    async Task RunIncomingAsync(Stream stream, string peer, string modo, TcpClient? tcp)
    {
        SecureChannel? ch = null;
        var inicio = DateTime.Now;
        var resultado = "Erro";
        var viewerName = "";
        try
        {
            // Anti-brute-force: backoff global após 3 senhas erradas (vale para relay e LAN — vários viewers)
            if (Volatile.Read(ref _falhasAuth) >= 3 && (DateTime.Now - _falhaAuthEm).TotalSeconds < 60)
                await Task.Delay(15000);

            // The handshake must finish within 15 s or the token cancels it.
            using var hsCts = new CancellationTokenSource(15000);
            var (accepted, reason) = await SecureChannel.AcceptAsync(stream, _cfg.AccessPassword, hsCts.Token);
            ch = accepted;
            if (ch == null)
            {
                if (reason == SecureChannel.AcceptResult.PasswordMismatch)
                {
                    SetStatus("Senha incorreta de " + peer);
                    // Counts the failure and stamps the time that the backoff window above
                    // measures from.
                    var n = Interlocked.Increment(ref _falhasAuth); _falhaAuthEm = DateTime.Now;
                    resultado = "Senha incorreta";
                    if (n >= 3) BravofenApi.LogClient(_cfg.Id, "auth_brute", $"{n} tentativas de senha falhas — throttled");
                }
                // No channel owns the raw stream on this path, so it is disposed here.
                stream.Dispose();
                return;
            }
            // Exchange resets the counter in one step and returns the old value, so a success
            // after three or more failures is logged once.
            if (Interlocked.Exchange(ref _falhasAuth, 0) >= 3) BravofenApi.LogClient(_cfg.Id, "auth_ok", "tentativa bem-sucedida após falhas");

            // Tenta ler intro do viewer (nome da máquina) — opcional, retrocompatível
            try
            {
                // Waits at most 2.5 s for an optional ViewerHello; a timeout or bad message is
                // swallowed and viewerName stays empty.
                using var introCts = new CancellationTokenSource(2500);
                var first = await ch.ReceiveAsync(introCts.Token);
                if (first != null)
                {
                    var (msg1, r1) = MsgBuilder.Parse(first, out _);
                    if (msg1 == Msg.ViewerHello) viewerName = r1.ReadString();
                }
            }
            catch { /* viewer antigo não envia Hello */ }

            var peerLabel = string.IsNullOrEmpty(viewerName) ? peer : viewerName + " (" + peer + ")";

            // Modo não-atendido: aceita se ligado OU se autorizou esse peer há pouco (10 min)
            var preAccepted = _cfg.AllowUnattended
                || (_consentidos.TryGetValue(peerLabel, out var t) && (DateTime.Now - t).TotalMinutes < 10);

            // The handler exists before consent is asked so a refusal can be reported to the
            // viewer through SendErrorAsync.
            var handler = new SessionHandler(ch, this, msg => SetStatus(msg), usedRelay: modo == "Relay") { ViewerName = viewerName };

            if (!preAccepted)
            {
                var accept = await AskConsentAsync(peerLabel);
                if (!accept)
                {
                    await handler.SendErrorAsync("Acesso negado pelo usuário remoto.");
                    resultado = "Negado";
                    SetStatus("Acesso negado para " + peerLabel);
                    ch.Dispose();
                    return;
                }
            }
            // Refreshed for every accepted session, including unattended ones, which restarts that
            // peer's 10-minute window.
            _consentidos[peerLabel] = DateTime.Now;
            resultado = "Conectado";

            SetStatus($"Conectado: {peerLabel} ({modo})");
            lock (_lockObj) { _sessions.Add(handler); _active++; }
            UpdateSessionStatus();

            // The finally block keeps the list and counter consistent even when RunAsync throws.
            try
            {
                await handler.RunAsync();
            }
            finally
            {
                lock (_lockObj) { _sessions.Remove(handler); _active--; }
                UpdateSessionStatus();
                SetStatus("Desconectado: " + peerLabel);
            }
        }
        catch (Exception ex)
        {
            SetStatus($"Sessão {peer}: {ex.Message}");
        }
        finally
        {
            // Runs on every outcome; each attempt, whether refused, denied or completed, adds one
            // history row and one access log with its duration in seconds.
            ch?.Dispose();
            tcp?.Dispose();
            var segs = (int)(DateTime.Now - inicio).TotalSeconds;
            History.Add(new HistoryEntry { Quando = inicio, Direcao = "Entrada", Peer = peer, Maquina = viewerName, Modo = modo, DuracaoSeg = segs, Resultado = resultado });
            SafeRefreshHistory();
            // Fire-and-forget; when the viewer sent no name, the local machine name is logged
            // instead.
            _ = BravofenApi.LogAccessAsync(_token, "host", _cfg.Id, string.IsNullOrEmpty(viewerName) ? Environment.MachineName : viewerName, modo, segs, resultado);
        }
    }

    /// <summary>
    /// Shows the consent dialog on the UI thread through BeginInvoke and bridges the answer back
    /// through a TaskCompletionSource, so the awaiting session task never blocks the UI; any
    /// exception counts as a refusal.
    /// </summary>
    Task<bool> AskConsentAsync(string peer)
    {
        var tcs = new TaskCompletionSource<bool>();
        BeginInvoke(new Action(() =>
        {
            try
            {
                using var dlg = new ConsentForm(peer);
                var r = dlg.ShowDialog(this);
                // Yes with "don't ask again" turns on unattended mode for good; setting the
                // checkbox also raises its CheckedChanged handler, which saves again.
                if (dlg.DontAskAgain && r == DialogResult.Yes)
                {
                    _cfg.AllowUnattended = true;
                    _cfg.Save();
                    _chkUnattended.Checked = true;
                }
                tcs.SetResult(r == DialogResult.Yes);
            }
            catch { tcs.SetResult(false); }
        }));
        return tcs.Task;
    }

    // ================= Connect to remote =================

    async Task ConnectAsync()
    {
        // The button's Enabled state serves as the in-progress flag; it is cleared before the
        // first await.
        if (!_btnConnect.Enabled) return;   // uma conexão já está em andamento
        // Spaces are removed so a grouped ID such as "148 072 913" becomes "148072913".
        var target = _txtTarget.Text.Trim().Replace(" ", "");
        var pwd = _txtTargetPwd.Text;
        if (string.IsNullOrEmpty(target)) { SetConnStatus("Informe o ID ou IP:porta.", Vermelho); return; }
        if (string.IsNullOrEmpty(pwd)) { SetConnStatus("Informe a senha de acesso da máquina remota.", Vermelho); return; }

        _btnConnect.Enabled = false;
        var inicio = DateTime.Now;
        RemoteClient? client = null;
        var resultado = "Erro";
        try
        {
            SetConnStatus("Conectando…", Color.DimGray);
            client = new RemoteClient();
            // Same relay formatting as the settings field: a URL or empty value as-is, otherwise
            // host:port.
            var relayHost = _cfg.RelayHost.StartsWith("http", StringComparison.OrdinalIgnoreCase) || string.IsNullOrEmpty(_cfg.RelayHost) ? _cfg.RelayHost : $"{_cfg.RelayHost}:{_cfg.RelayPort}";
            BravofenApi.LogClient(_cfg.Id, "viewer_tentativa", target);
            await client.ConnectAsync(target, pwd, relayHost, _token);
            SetConnStatus("Autenticado. Aguardando autorização do remoto…", Color.DimGray);
            // Gives the remote 45 s to accept; the second await then surfaces SessionReady's own
            // exception if it faulted.
            var first = await Task.WhenAny(client.SessionReady.Task, Task.Delay(45000));
            if (first != client.SessionReady.Task)
                throw new TimeoutException("O remoto não respondeu à solicitação (45s).");
            await client.SessionReady.Task;

            SetConnStatus("Verificando saldo…", Color.DimGray);
            // Runs only after the remote accepted, so a use is charged only for sessions that
            // actually open; a NoCreditsException from any awaited call is handled by the first
            // catch.
            var (_, usosGratis, usosCred) = await BravofenApi.UseAsync(_token);
            _gratis = usosGratis; _creditos = usosCred;
            UpdateContaTab();
            resultado = "Conectado";
            SetConnStatus("", Color.DimGray);

            LogStatus($"Sessão iniciada com {target} ({(client.UsedRelay ? "Relay" : "LAN")})");
            // From here the client belongs to the RemoteForm; its close handler records the
            // session and disposes the client.
            var form = new RemoteForm(client);
            form.FormClosed += async (_, _) =>
            {
                var segs = (int)(DateTime.Now - inicio).TotalSeconds;
                // This success row is the only place a password is stored, which is what lets
                // ConnectFromHistory reconnect directly.
                History.Add(new HistoryEntry { Quando = inicio, Direcao = "Saída", Peer = target, Maquina = client.MachineName, Modo = client.UsedRelay ? "Relay" : "LAN", DuracaoSeg = segs, Resultado = "Conectado", Senha = pwd });
                SafeRefreshHistory();
                await BravofenApi.LogAccessAsync(_token, "viewer", target, client.MachineName, client.UsedRelay ? "Relay" : "LAN", segs, "Conectado");
                client.Dispose();
            };
            form.Show(this);
        }
        catch (NoCreditsException nce)
        {
            resultado = "Sem créditos";
            SetConnStatus(nce.Message + "\nCompre sessões na aba Conta.", Vermelho);
            BravofenApi.LogClient(_cfg.Id, "viewer_sem_credito", target);
            client?.Dispose();
        }
        catch (Exception ex)
        {
            // A message containing "negad" is recorded as "Negado"; anything else as "Erro: " plus
            // the message, cut to 40 characters below.
            resultado = ex.Message.Contains("negad") ? "Negado" : "Erro: " + ex.Message;
            SetConnStatus(ex.Message, Vermelho);
            BravofenApi.LogClient(_cfg.Id, "viewer_falha", $"{target}: {ex.Message}");
            client?.Dispose();
        }
        finally
        {
            _btnConnect.Enabled = true;
            // Successful sessions are recorded when RemoteForm closes, so this skips them to avoid
            // a duplicate row.
            if (resultado != "Conectado")
            {
                // Example: a 55-character result keeps only its first 40 characters.
                History.Add(new HistoryEntry { Quando = inicio, Direcao = "Saída", Peer = target, Maquina = client?.MachineName ?? "", Modo = client?.UsedRelay == true ? "Relay" : "LAN", DuracaoSeg = (int)(DateTime.Now - inicio).TotalSeconds, Resultado = resultado.Length > 40 ? resultado[..40] : resultado });
                SafeRefreshHistory();
            }
        }
    }

    /// <summary>
    /// Stops every session under the lock; each session's own finally in RunIncomingAsync then
    /// removes it again (a no-op on the cleared list) and decrements _active.
    /// </summary>
    void DisconnectAllSessions()
    {
        lock (_lockObj)
        {
            foreach (var s in _sessions) s.Stop();
            _sessions.Clear();
        }
    }

    // ================= Tray / Close =================

    void SetupTray()
    {
        _tray = new NotifyIcon { Text = "BraveTro", Icon = Icon, Visible = true };
        var menu = new ContextMenuStrip();
        menu.Items.Add("Abrir BraveTro", null, (_, _) => ShowFromTray());
        menu.Items.Add("Desconectar sessões", null, (_, _) => DisconnectAllSessions());
        menu.Items.Add(new ToolStripSeparator());
        // Sets _reallyClose first so the close is not turned into a hide.
        menu.Items.Add("Sair", null, (_, _) => { _reallyClose = true; Close(); });
        _tray.ContextMenuStrip = menu;
        _tray.DoubleClick += (_, _) => ShowFromTray();
    }

    void ShowFromTray()
    {
        Show();
        WindowState = FormWindowState.Normal;
        // Undoes the hide done in MainForm_FormClosing, which also removed the taskbar button.
        ShowInTaskbar = true;
        Activate();
    }

    void MainForm_FormClosing(object? sender, FormClosingEventArgs e)
    {
        // Only user-initiated closes are turned into a hide; closes from other reasons proceed
        // normally.
        if (!_reallyClose && _cfg.MinimizeToTray && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            ShowInTaskbar = false;
            Hide();
            _tray?.ShowBalloonTip(2500, "BraveTro", "Continua rodando em segundo plano. Duplo clique no ícone para abrir.", ToolTipIcon.Info);
        }
    }

    // ================= UI helpers =================

    void UpdateContaTab()
    {
        _lblConta.Text = $"Conta: {_contato}";
        // Both numbers come from the values last stored in the balance fields.
        _lblSaldo.Text = $"Sessões grátis restantes: {_gratis}   •   Créditos: {_creditos}\nCada sessão remota iniciada consome 1 uso.";
    }

    void UpdateListenStatus()
    {
        var lan = $"LAN: escutando na porta {_cfg.Port}";
        var rel = string.IsNullOrEmpty(_cfg.RelayHost) ? "Relay: não configurado (só LAN)" : (_cfg.RelayHost.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? "Relay: " + _cfg.RelayHost : $"Relay: {_cfg.RelayHost}:{_cfg.RelayPort}");
        _lblListenStatus.Text = lan + "\n" + rel + "\n\nInforme seu ID e senha a quem for acessar.\nMáquina acessível enquanto este app estiver aberto\n(ou minimizado na bandeja).";
    }

    void UpdateSessionStatus()
    {
        // Called from background session tasks, so it re-posts itself to the UI thread first.
        if (InvokeRequired) { BeginInvoke(new Action(UpdateSessionStatus)); return; }
        Text = _active > 0 ? $"BraveTro — {_active} sessão(ões) ativa(s)" : "BraveTro — Acesso Remoto";
        if (_tray != null) _tray.Text = _active > 0 ? $"BraveTro — {_active} sessão ativa" : "BraveTro";
    }

    void SetStatus(string msg)
    {
        // Prepends a timestamped line and keeps only the first 600 characters, so the oldest text,
        // including the listen summary, is trimmed from the end.
        if (InvokeRequired) { BeginInvoke(new Action(() => SetStatus(msg))); return; }
        var line = DateTime.Now.ToString("HH:mm:ss") + " " + msg + "\n";
        _lblListenStatus.Text = (line + _lblListenStatus.Text).Length > 600 ? (line + _lblListenStatus.Text)[..600] : line + _lblListenStatus.Text;
    }

    /// <summary>
    /// Always posts through BeginInvoke, even from the UI thread, and writes to the connection
    /// label rather than the listen label.
    /// </summary>
    void LogStatus(string msg)
    {
        // Wrapper seguro: se o form está fechando/fechado, ignora silenciosamente
        if (IsDisposed) return;
        try
        {
            BeginInvoke(new Action(() =>
            {
                var line = DateTime.Now.ToString("HH:mm:ss") + " " + msg + "\n";
                _lblConnStatus.Text = (line + _lblConnStatus.Text).Length > 600 ? (line + _lblConnStatus.Text)[..600] : line + _lblConnStatus.Text;
            }));
        }
        catch { /* handle já liberado / form fechado */ }
    }

    void SetConnStatus(string msg, Color color)
    {
        // Unlike LogStatus, this replaces the label text and colour instead of prepending.
        if (InvokeRequired) { BeginInvoke(new Action(() => SetConnStatus(msg, color))); return; }
        _lblConnStatus.ForeColor = color;
        _lblConnStatus.Text = msg;
    }

    /// <summary>
    /// Used from background finally blocks and the RemoteForm close handler, where the form may
    /// already be disposed.
    /// </summary>
    void SafeRefreshHistory()
    {
        if (IsDisposed) return;
        try { BeginInvoke(new Action(RefreshHistory)); } catch { }
    }

    /// <summary>
    /// Rebuilds the grid from History.Load each time; each row's Tag keeps its HistoryEntry for
    /// ConnectFromHistory.
    /// </summary>
    void RefreshHistory()
    {
        _gridHist.Rows.Clear();
        foreach (var h in History.Load())
        {
            // Example: 125 seconds shows as "2m05s"; zero or negative durations show a dash.
            var idx = _gridHist.Rows.Add(h.Quando.ToString("dd/MM/yyyy HH:mm"), h.Direcao, h.Peer, h.Maquina, h.Modo, h.DuracaoSeg > 0 ? $"{h.DuracaoSeg / 60}m{h.DuracaoSeg % 60:D2}s" : "—", h.Resultado);
            _gridHist.Rows[idx].Tag = h;
        }
    }

    /// <summary>
    /// Only outgoing entries can be repeated; it fills target and password, switches to the access
    /// tab, and connects only when a saved password exists.
    /// </summary>
    void ConnectFromHistory()
    {
        var h = _gridHist.CurrentRow?.Tag as HistoryEntry;
        if (h == null) return;
        if (h.Direcao != "Saída") { SetConnStatus("Conexões de entrada não podem ser refeitas daqui.", Vermelho); return; }
        _txtTarget.Text = h.Peer;
        _txtTargetPwd.Text = h.Senha;
        if (_tabs != null && _tabAcesso != null) _tabs.SelectedTab = _tabAcesso;
        if (string.IsNullOrEmpty(h.Senha)) { _txtTargetPwd.Focus(); SetConnStatus("Informe a senha de acesso do remoto.", Color.DimGray); return; }
        _ = ConnectAsync();
    }

    /// <summary>
    /// Example: "148072913" becomes "148 072 913"; IDs of any other length are shown unchanged.
    /// </summary>
    static string FormatId(string id) => id.Length == 9 ? $"{id[..3]} {id[3..6]} {id[6..9]}" : id;
}
