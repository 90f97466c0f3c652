using System.Collections.Concurrent;
using System.Drawing;
using System.IO;
using System.Net.Sockets;
using System.Text;
using BraveTro.Shared;

namespace BraveTro.App;

/// <summary>Cliente de acesso remoto: recebe quadros de tela e envia o input de volta ao host.</summary>
public class RemoteClient : IDisposable
{
    public string MachineName { get; private set; } = "";
    public int ScreenW { get; private set; }
    public int ScreenH { get; private set; }
    public bool IsConnected => _ch is { IsOpen: true };
    /// <summary>Conexão via relay (IDs remotos).</summary>
    public bool UsedRelay { get; private set; }
    /// <summary>
    /// Continuations run asynchronously so awaiters of SessionReady never resume inline on the
    /// receive loop, which completes this source from Dispatch.
    /// </summary>
    public TaskCompletionSource SessionReady { get; private set; } =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    public event Action<Bitmap>? FrameReceived;
    public event Action<string>? Log;
    public event Action? Disconnected;

    SecureChannel? _ch;
    TcpClient? _tcp;
    CancellationTokenSource _cts = new();
    Task _loop = Task.CompletedTask;

    readonly ConcurrentDictionary<long, DownloadCtx> _downloads = new();

    // pedidos de RESPOSTA (req/resp sobre o mesmo túnel): id -> aguardador
    readonly ConcurrentDictionary<long, TaskCompletionSource<string?>> _results = new();
    string _target = "", _password = "", _relay = "", _token = "";

    sealed class DownloadCtx
    {
        public FileStream? Stream;
        public long Expected, Received;
        public IProgress<long>? Progress;
        public string LocalPath = "";
        public TaskCompletionSource<string?> Done = new();
    }

    long _nextTid;
    long NextTid() => Interlocked.Increment(ref _nextTid);
    public async Task ConnectAsync(string target, string password, string relayHostPort,
                                   string? token = null, CancellationToken ct = default)
    {
        _target = target; _password = password; _relay = relayHostPort; _token = token ?? "";
        _cts.Dispose(); _cts = new CancellationTokenSource();
        SessionReady = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        Stream stream;
        bool isId = target.All(char.IsDigit) && target.Length >= 6;
        if (isId)
        {
            if (string.IsNullOrWhiteSpace(relayHostPort))
                throw new Exception("Destino é um ID — configure o servidor relay na aba Configurações.");
            if (relayHostPort.StartsWith("http", StringComparison.OrdinalIgnoreCase))   // CDN/Worker
            {
                var eps = await HttpRelayStream.LookupAsync(relayHostPort, target, _token, ct);
                bool direct = false;
                if (eps.Count > 0)
                {   // ignora meu próprio endpoint (LAN/IPv4 externo) — hairpin; e tenta TCP em paralelo
                    // Drop endpoints that are this machine's own addresses (hairpin); the rest are
                    // raced over TCP and the first connect wins.
                    var meus = new HashSet<string>(HttpRelayStream.EndpointsLocais(), StringComparer.OrdinalIgnoreCase);
                    eps.RemoveAll(e => meus.Contains(e.host));
                    _tcp = await TryTcpEndpointsAsync(eps, ct);
                    direct = _tcp != null;
                }
                if (direct)
                {
                    stream = _tcp!.GetStream();
                    UsedRelay = false;
                }
                else
                {
                    // fallback: inversão via relay HTTP pré-existente
                    try { stream = await HttpRelayStream.ConnectAsync(relayHostPort, target, _token, ct); }
                    catch (Exception)
                    {
                        // One retry after 3 s; a second failure propagates to the caller.
                        await Task.Delay(3000, ct);
                        stream = await HttpRelayStream.ConnectAsync(relayHostPort, target, _token, ct);
                    }
                    UsedRelay = true;
                }
            }
            else // relay TCP legado (porta bruta)
            {
                // Default port 4598 applies when the relay value has no ":port" or an unparsable
                // one.
                var (host, port) = ParseHostPort(relayHostPort, 4598);
                _tcp = new TcpClient { NoDelay = true };
                await _tcp.ConnectAsync(host, port, ct);
                var ns = _tcp.GetStream();
                var hello = Encoding.ASCII.GetBytes($"HELLO viewer {target}\n");
                await ns.WriteAsync(hello, ct);
                await ns.FlushAsync(ct);
                // The relay must answer with exactly "PEER"; anything else, including no line,
                // aborts before the handshake.
                var resp = await ReadLineAsync(ns, ct) ?? throw new Exception("Relay não respondeu");
                if (resp == "NOHOST") throw new Exception("Máquina offline ou ID inválido");
                if (resp == "TIMEOUT") throw new Exception("Host não respondeu ao pareamento");
                if (resp != "PEER") throw new Exception($"Resposta inesperada do relay: {resp}");
                stream = ns;
                UsedRelay = true;
            }
        }
        else // conexão direta host:porta
        {
            var (host, port) = ParseHostPort(target, 4599);
            _tcp = new TcpClient { NoDelay = true };
            await _tcp.ConnectAsync(host, port, ct);
            stream = _tcp.GetStream();
            UsedRelay = false;
        }

        try
        {
            using var hsCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The handshake limit is linked to the caller's token, so either one ends it.
            hsCts.CancelAfter(35000);   // tolera teste de chave de USB lento
            _ch = await SecureChannel.ConnectAsync(stream, password, hsCts.Token)
                  ?? throw new Exception("Autenticação falhou (senha de acesso incorreta?)");
        }
        catch { stream.Dispose(); _tcp?.Dispose(); throw; }

        // informa ao controlado que queremos ver a tela
        Send(MsgBuilder.Build(Msg.ViewerHello, w => w.Write(Environment.MachineName)));
        // Not awaited here (ReconnectAsync awaits its end): the loop reports its own end through
        // Disconnected and by failing every pending waiter.
        _loop = ReceiveLoopAsync();
    }

    /// <summary>Derruba a conexão atual e reconecta com os mesmos parâmetros.</summary>
    public async Task ReconnectAsync(CancellationToken ct = default)
    {
        // Disposing the old channel ends its receive loop, whose end is awaited so that its cleanup
        // fails only the old session's waiters. The queue is cleared so input queued for the old
        // session is never sent on the new one.
        try { _ch?.Dispose(); } catch { }
        try { _tcp?.Dispose(); } catch { }
        _ch = null; _tcp = null;
        _outQ.Clear();
        await _loop;
        await ConnectAsync(_target, _password, _relay, _token, ct);
    }

    static async Task<TcpClient?> TryTcpEndpointsAsync(List<(string host, int port)> eps, CancellationToken ct)
    {
        using var race = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var tasks = eps.Select(async ep =>
        {
            var t = new TcpClient { NoDelay = true };
            // Each endpoint gets 2.5 s, and it is also cancelled as soon as another endpoint wins
            // the race.
            try { using var to = CancellationTokenSource.CreateLinkedTokenSource(race.Token); to.CancelAfter(2500);
                  await t.ConnectAsync(ep.host, ep.port, to.Token); return t; }
            catch { t.Dispose(); return null; }
        }).ToList();
        while (tasks.Count > 0)
        {
            var done = await Task.WhenAny(tasks);
            tasks.Remove(done);
            var c = await done;
            // The first non-null client wins and the rest are cancelled. Any that still connected
            // are disposed in the background, so only the winner stays open.
            if (c != null) { race.Cancel(); _ = Task.Run(async () => { foreach (var t in tasks) { var o = await t; if (o != null && o != c) { try { o.Dispose(); } catch { } } } }); return c; }
        }
        // Null when the list is empty or every attempt failed or timed out.
        return null;
    }

    static (string host, int port) ParseHostPort(string s, int defPort)
    {
        var parts = s.Trim().Split(':');
        return (parts[0], parts.Length > 1 && int.TryParse(parts[1], out var p) ? p : defPort);
    }

    internal static async Task<string?> ReadLineAsync(Stream s, CancellationToken ct)
    {
        var sb = new StringBuilder();
        var buf = new byte[1];
        // Reads byte by byte so nothing past the newline is consumed from the stream the handshake
        // uses next. More than 512 bytes without '\n' returns null, the same as a closed stream.
        for (int i = 0; i < 512; i++)                    // linha curta de controle
        {
            if (await s.ReadAsync(buf, ct) <= 0) return null;
            if (buf[0] == '\n') return sb.ToString();
            sb.Append((char)buf[0]);
        }
        return null;
    }

    async Task ReceiveLoopAsync()
    {
        try
        {
            while (!_cts.IsCancellationRequested && _ch != null)
            {
                var msg = await _ch.ReceiveAsync(_cts.Token);
                if (msg == null) break;
                Dispatch(msg);
            }
        }
        catch { }
        // Try* calls make these no-ops for waiters that already completed. Downloads get the
        // message as a result because DownloadAsync reports errors as strings.
        SessionReady.TrySetException(new Exception("Conexão encerrada pelo remoto."));
        var gone = new Exception("Conexão perdida");
        foreach (var t in _results.Values) t.TrySetException(gone);
        _results.Clear();
        foreach (var dl in _downloads.Values) { dl.Stream?.Dispose(); dl.Done.TrySetResult("Conexão perdida"); }
        _downloads.Clear();
        _pendingControl?.TrySetException(gone); _pendingControl = null;
        _pendingList?.TrySetException(gone); _pendingList = null;
        _pendingClip?.TrySetException(gone); _pendingClip = null;
        Disconnected?.Invoke();
    }

    void Dispatch(byte[] msg)
    {
        var (type, r) = MsgBuilder.Parse(msg, out _);
        switch (type)
        {
            // Quadro: [w][h][len][imagem codificada]
            case Msg.Frame:
            {
                // Width and height are read only to advance the reader; the bitmap takes its size
                // from the encoded image.
                r.ReadInt32(); r.ReadInt32();
                int len = r.ReadInt32();
                // The MemoryStream stays referenced by the Bitmap. Ownership of the bitmap passes
                // to FrameReceived subscribers; nothing here disposes it.
                var bmp = new Bitmap(new MemoryStream(r.ReadBytes(len), false));
                FrameReceived?.Invoke(bmp);
                break;
            }
            // Resposta a LIST: [string][erro][n][nome,dir,len,dateTicks]*
            case Msg.FileList:
            {
                // The leading string is skipped.
                r.ReadString();
                var error = r.ReadString();
                int n = r.ReadInt32();
                var list = new List<FsEntry>();
                // All entries are read even when an error is present; an error string takes
                // precedence over the list.
                for (int i = 0; i < n; i++)
                {
                    string name = r.ReadString();
                    bool dir = r.ReadByte() != 0;
                    long len = r.ReadInt64(), ticks = r.ReadInt64();
                    list.Add(new FsEntry(name, dir, len,
                        ticks > 0 ? new DateTime(ticks) : DateTime.MinValue));
                }
                if (!string.IsNullOrEmpty(error)) _pendingList?.TrySetException(new Exception(error));
                else _pendingList?.TrySetResult(list);
                break;
            }
            // início do download: o host informa o tamanho do arquivo
            case Msg.FileBegin:
            {
                long bid = r.ReadInt64(), bsize = r.ReadInt64(); r.ReadString();
                // FileBegin for an unknown id is ignored. If the file cannot be created, Done gets
                // the message and Stream stays null, so later FileData chunks are read and
                // dropped.
                if (_downloads.TryGetValue(bid, out var ctx))
                {
                    ctx.Expected = bsize;
                    try { ctx.Stream = new FileStream(ctx.LocalPath, FileMode.Create,
                                                      FileAccess.Write, FileShare.None);
                    } catch (Exception ex) { ctx.Done.TrySetResult(ex.Message); }
                }
                break;
            }
            // pedaço de download
            case Msg.FileData:
            {
                long did = r.ReadInt64();
                int flen = r.ReadInt32();
                var chunk = r.ReadBytes(flen);
                // The payload is always consumed, even for unknown ids or before FileBegin, so the
                // reader stays aligned.
                if (_downloads.TryGetValue(did, out var dl) && dl.Stream != null)
                {
                    dl.Stream.Write(chunk, 0, chunk.Length);
                    dl.Received += chunk.Length;
                    dl.Progress?.Report(dl.Received);
                }
                break;
            }
            // fim do download
            case Msg.FileEnd:
            {
                long eid = r.ReadInt64();
                // TryRemove makes a repeated FileEnd harmless.
                if (_downloads.TryRemove(eid, out var dl))
                {
                    dl.Stream?.Flush();
                    dl.Stream?.Dispose();
                    dl.Done.TrySetResult(null);
                }
                break;
            }
            // resposta a um pedido em execução
            case Msg.OpResult:
            {
                long oid = r.ReadInt64();
                bool ok = r.ReadByte() != 0;
                var info = r.ReadString();
                string? err = ok ? null : info;
                // A registered id takes priority. Otherwise the reply goes to the single
                // outstanding mkdir/delete/rename.
                if (_results.TryRemove(oid, out var rtcs))
                    rtcs.TrySetResult(err);
                else if (_pendingControl != null)
                {   // sem id registrado: resposta de mkdir/delete/rename
                    // The field is cleared before completing, so a continuation can start a new
                    // control op without it being overwritten.
                    var q = _pendingControl; _pendingControl = null;
                    q.TrySetResult(err);
                }
                // Downloads register the same id in _results, so a failed GET completes both
                // waiters with the same message.
                if (!ok && _downloads.TryRemove(oid, out var fail))   // GET com caminho inválido
                {
                    fail.Stream?.Dispose();
                    fail.Done.TrySetResult(info);
                }
                break;
            }
            // resposta a GetClipboard
            case Msg.ClipText:
                _pendingClip?.TrySetResult(r.ReadString());
                break;

            case Msg.HostHello:
                MachineName = r.ReadString();
                ScreenW = r.ReadInt32();
                ScreenH = r.ReadInt32();
                // Only the first HostHello or Error decides SessionReady; later ones just update
                // fields or log.
                SessionReady.TrySetResult();    // conectou de verdade
                break;

            case Msg.Error:
            {
                string err = r.ReadString();
                SessionReady.TrySetException(new Exception(err));
                Log?.Invoke($"Remoto: {err}");
                break;
            }
        }
    }

    // --- comandos ---
    public void SendQuality(int jpeg, int maxWidth, int fps) =>
        Send(MsgBuilder.Build(Msg.QualityReq, w => { w.Write(jpeg); w.Write(maxWidth); w.Write(fps); }));
    public void SendMouseMove(float nx, float ny) =>
        Send(MsgBuilder.Build(Msg.InputMouseMove, w => { w.Write(nx); w.Write(ny); }));
    public void SendMouseButton(int button, bool down) =>
        Send(MsgBuilder.Build(Msg.InputMouseButton, w => { w.Write((byte)button); w.Write((byte)(down ? 1 : 0)); }));
    public void SendMouseWheel(int delta) =>
        Send(MsgBuilder.Build(Msg.InputMouseWheel, w => w.Write(delta)));
    public void SendKey(int vk, bool down) =>
        Send(MsgBuilder.Build(Msg.InputKey, w => { w.Write(vk); w.Write((byte)(down ? 1 : 0)); }));

    // --- gerenciador de arquivos ---
    static async Task<T> WithTimeout<T>(Task<T> task, int sec = 20)
    {
        // The delay is not cancelled. On timeout the pending source stays in its field until the
        // next request replaces it. The default is 20 s; sec=10 gives 10000 ms.
        var done = await Task.WhenAny(task, Task.Delay(sec * 1000));
        if (done != task) throw new TimeoutException("O remoto não respondeu.");
        return await task;
    }

    public async Task<List<FsEntry>> ListDirAsync(string path)
    {
        var tcs = new TaskCompletionSource<List<FsEntry>>();
        // Only one listing can be outstanding: a second call replaces this source, so the earlier
        // caller can only time out.
        _pendingList = tcs;
        Send(MsgBuilder.Build(Msg.ListDir, w => w.Write(path)));
        return await WithTimeout(tcs.Task);
    }
    public Task<string?> MkdirAsync(string path) => ControlOpAsync(Msg.Mkdir, w => w.Write(path));
    public Task<string?> DeleteAsync(string path) => ControlOpAsync(Msg.Delete, w => w.Write(path));
    public Task<string?> RenameAsync(string oldP, string newP) =>
        ControlOpAsync(Msg.Rename, w => { w.Write(oldP); w.Write(newP); });

    TaskCompletionSource<List<FsEntry>>? _pendingList;
    TaskCompletionSource<string?>? _pendingControl;   // mkdir/delete/rename
    TaskCompletionSource<string?>? _pendingClip;      // GetClipboard
    async Task<string?> ControlOpAsync(Msg type, Action<BinaryWriter> write)
    {
        var tcs = new TaskCompletionSource<string?>();
        _pendingControl = tcs;
        Send(MsgBuilder.Build(type, write));
        return await WithTimeout(tcs.Task);
    }

    /// <summary>Baixa um arquivo do host para localPath. Null = ok, senão mensagem de erro.</summary>
    public async Task<string?> DownloadAsync(string remotePath, string localPath, IProgress<long>? progress)
    {
        long tid = NextTid();
        var dl = new DownloadCtx { LocalPath = localPath, Progress = progress };
        // The context and the waiter are registered before FileGet is sent, so neither FileBegin
        // nor a quick OpResult can arrive before they exist.
        _downloads[tid] = dl;
        var tcs = new TaskCompletionSource<string?>();   // espera o OpResult (erro)
        _results[tid] = tcs;
        Send(MsgBuilder.Build(Msg.FileGet, w => { w.Write(tid); w.Write(remotePath); }));
        var res = await tcs.Task;                        // erro antes do FileBegin
        var outcome = await dl.Done.Task;                // erro durante o download
        // The error from OpResult wins over the download outcome; null means success.
        return res ?? outcome;
    }

    /// <summary>Envia localPath ao host, que grava em remotePath. Null = ok.</summary>
    public async Task<string?> UploadAsync(string localPath, string remotePath, IProgress<long>? progress)
    {
        long tid = NextTid();
        var tcs = new TaskCompletionSource<string?>();
        // The waiter is registered before FilePut is sent, so the host's reply cannot arrive
        // unclaimed.
        _results[tid] = tcs;
        var fi = new FileInfo(localPath);
        Send(MsgBuilder.Build(Msg.FilePut, w => { w.Write(tid); w.Write(remotePath); w.Write(fi.Length); }));
        using var fs = new FileStream(localPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Sent as 64 KiB chunks: a 1 MiB file becomes 16 FileData messages. An empty file sends
        // FilePut and FileEnd only.
        var buf = new byte[64 * 1024];
        long sent = 0;
        int n;
        while ((n = await fs.ReadAsync(buf)) > 0)
        {
            // cada FileData entra na fila de envio compartilhada com o input:
            // espera a fila drenar antes de ler o próximo pedaço, limitando a memória
            Send(MsgBuilder.Build(Msg.FileData, w => { w.Write(tid); w.Write(n); w.Write(buf, 0, n); }));
            sent += n;
            progress?.Report(sent);
            await WaitSendDrainAsync();
        }
        Send(MsgBuilder.Build(Msg.FileEnd, w => w.Write(tid)));
        return await tcs.Task;
    }

    // --- área de transferência ---

    /// <summary>Envia o texto ao host, que grava no clipboard do usuário.</summary>
    public void SetClipboard(string text) =>
        Send(MsgBuilder.Build(Msg.SetClipboard, w => w.Write(text)));

    /// <summary>Pede o texto do clipboard do usuário no host. Null = vazio/erro.</summary>
    public async Task<string?> GetClipboardAsync()
    {
        var tcs = new TaskCompletionSource<string?>();
        _pendingClip = tcs;
        Send(MsgBuilder.Build(Msg.GetClipboard, null));
        return await WithTimeout(tcs.Task, 10);
    }

    // FIFO de envio do viewer: um único bombeador envia as mensagens em ordem.
    readonly ConcurrentQueue<byte[]> _outQ = new();
    int _pumping;

    void Send(byte[] msg)
    {
        _outQ.Enqueue(msg);
        // Only the caller that flips _pumping from 0 to 1 starts a pump. A single sender keeps the
        // message order.
        if (Interlocked.Exchange(ref _pumping, 1) == 0) _ = PumpAsync();
    }

    async Task PumpAsync()
    {
        var ch = _ch;                 // snapshot: ReconnectAsync pode anular o campo no meio
        if (ch is null) { _outQ.Clear(); Interlocked.Exchange(ref _pumping, 0); return; }
        while (_outQ.TryDequeue(out var next))
        {
            try { await ch.SendAsync(next, _cts.Token); }
            catch { _outQ.Clear(); break; }   // socket travado: descarta o que sobrou
        }
        // The flag is released and the queue rechecked, so a message enqueued just after the last
        // dequeue still gets a pump.
        Interlocked.Exchange(ref _pumping, 0);
        if (!_outQ.IsEmpty && Interlocked.Exchange(ref _pumping, 1) == 0) _ = PumpAsync();
    }

    // teto da fila de envio: enquanto passa disso (ex.: upload na rede lenta) o upload
    // pausa — a memória fica limitada
    async Task WaitSendDrainAsync()
    {
        while (_outQ.Count > 300) await Task.Delay(20);
    }

    public void Dispose()
    {
        // Cancel first so the receive loop and pump stop waiting before the channel and socket go
        // away.
        _cts.Cancel();
        _ch?.Dispose();
        _tcp?.Dispose();
    }
}
