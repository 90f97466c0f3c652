using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Text;

namespace BraveTro.App;

/// <summary>
/// Um Stream sobre um WebSocket do relay HTTP (http→ws, https→wss). Chamadas, iguais no relay:
/// GET {relay}/relay/lookup?id= devolve os endpoints diretos ["ip:porta"] do host que espera com
/// esse ID; ws {relay}/relay/host?id=&amp;token=&amp;eps=ip:porta,… registra o host, que espera o
/// texto "PEER"; ws {relay}/relay/viewer?id=&amp;token= recebe "PEER" ou "NOHOST". Depois do PEER,
/// os bytes vão nos dois sentidos em mensagens binárias.
/// </summary>
public sealed class HttpRelayStream : Stream
{
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };
    readonly ClientWebSocket _ws;
    readonly byte[] _buf = new byte[64 * 1024];
    int _len, _pos;

    HttpRelayStream(ClientWebSocket ws) => _ws = ws;

    public static async Task<List<(string host, int port)>> LookupAsync(string relayUrl, string id, string token, CancellationToken ct)
    {
        using var resp = await Http.GetAsync(Url(relayUrl, "lookup", id, token), ct);
        var eps = resp.IsSuccessStatusCode ? await resp.Content.ReadFromJsonAsync<List<string>>() : null;
        return (eps ?? new()).Select(e => (e[..e.LastIndexOf(':')], int.Parse(e[(e.LastIndexOf(':') + 1)..]))).ToList();
    }

    /// <summary>Os endereços desta máquina.</summary>
    public static IEnumerable<string> EndpointsLocais() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Select(a => a.Address.ToString());

    /// <summary>Lado do viewer: o túnel até o host que espera com esse ID.</summary>
    public static Task<Stream> ConnectAsync(string relayUrl, string id, string token, CancellationToken ct)
        => OpenAsync(Url(relayUrl, "viewer", id, token), ct);

    /// <summary>Lado do host: registra o ID com seus endpoints diretos e espera um viewer.</summary>
    public static Task<Stream> AcceptAsync(string relayUrl, string id, string token, IEnumerable<string> endpoints, CancellationToken ct)
        => OpenAsync(Url(relayUrl, "host", id, token) + "&eps=" + Uri.EscapeDataString(string.Join(",", endpoints)), ct);

    static string Url(string relayUrl, string call, string id, string token)
        => $"{relayUrl.TrimEnd('/')}/relay/{call}?id={Uri.EscapeDataString(id)}&token={Uri.EscapeDataString(token)}";

    static async Task<Stream> OpenAsync(string url, CancellationToken ct)
    {
        var ws = new ClientWebSocket();
        try
        {
            await ws.ConnectAsync(new Uri("ws" + url.Substring(4)), ct);
            var word = new byte[16];
            var r = await ws.ReceiveAsync(new ArraySegment<byte>(word), ct);
            var text = r.MessageType == WebSocketMessageType.Text ? Encoding.ASCII.GetString(word, 0, r.Count) : "";
            if (text == "PEER") return new HttpRelayStream(ws);
            throw new Exception(text == "NOHOST" ? "Máquina offline ou ID inválido" : "Resposta inesperada do relay: " + text);
        }
        catch { ws.Dispose(); throw; }
    }

    public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken ct)
    {
        while (_pos >= _len)
        {
            var r = await _ws.ReceiveAsync(new ArraySegment<byte>(_buf), ct);
            if (r.MessageType == WebSocketMessageType.Close) return 0;
            _len = r.Count; _pos = 0;
        }
        int n = Math.Min(count, _len - _pos);
        Buffer.BlockCopy(_buf, _pos, buffer, offset, n);
        _pos += n;
        return n;
    }

    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken ct)
        => _ws.SendAsync(new ArraySegment<byte>(buffer, offset, count), WebSocketMessageType.Binary, true, ct);

    public override int Read(byte[] buffer, int offset, int count) => ReadAsync(buffer, offset, count, default).GetAwaiter().GetResult();
    public override void Write(byte[] buffer, int offset, int count) => WriteAsync(buffer, offset, count, default).GetAwaiter().GetResult();
    public override void Flush() { }
    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => true;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        if (disposing) { _ws.Abort(); _ws.Dispose(); }
        base.Dispose(disposing);
    }
}
