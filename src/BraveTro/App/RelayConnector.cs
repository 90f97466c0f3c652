using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace BraveTro.App;

/// <summary>
/// Mantém esta máquina acessível pelo ID no relay configurado. A cada registro lê getServer():
/// vazio é só LAN; uma URL http(s) é o relay HTTP; o resto é o relay TCP legado em host:porta.
/// Cada sessão vai para onSession sem ser aguardada e o registro recomeça na hora; uma falha
/// vai para o log e é tentada de novo após 5 s, até Stop().
/// </summary>
public class RelayConnector
{
    readonly Func<(string, int)> _getServer;
    readonly Func<string> _getId, _getToken;
    readonly Func<int> _getLocalPort;
    readonly Func<Stream, string, Task> _onSession;
    readonly Action<string> _log;
    CancellationTokenSource? _cts;

    public RelayConnector(Func<(string, int)> getServer, Func<string> getId, Func<int> getLocalPort,
                          Func<string> getToken, Func<Stream, string, Task> onSession, Action<string> log)
    {
        _getServer = getServer; _getId = getId; _getLocalPort = getLocalPort;
        _getToken = getToken; _onSession = onSession; _log = log;
    }

    public void Start()
    {
        var cts = new CancellationTokenSource();
        _cts = cts;
        _ = Task.Run(() => LoopAsync(cts.Token));
    }

    public void Stop()
    {
        _cts?.Cancel();
        _cts = null;
    }

    public void Restart()
    {
        Stop();
        Start();
    }

    async Task LoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            var (host, port) = _getServer();
            if (string.IsNullOrEmpty(host)) return;
            try
            {
                var stream = host.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                    ? await HttpRelayStream.AcceptAsync(host, _getId(), _getToken(), DirectEndpoints(), ct)
                    : await WaitLegacyAsync(host, port, ct);
                _ = _onSession(stream, "relay");
            }
            catch (Exception ex)
            {
                if (ct.IsCancellationRequested) return;
                _log("Relay: " + ex.Message);
                try { await Task.Delay(5000, ct); } catch { return; }
            }
        }
    }

    /// <summary>Os endereços IPv4 desta máquina, fora o loopback, com a porta LAN.</summary>
    IEnumerable<string> DirectEndpoints() =>
        HttpRelayStream.EndpointsLocais()
            .Where(a => IPAddress.TryParse(a, out var ip) && ip.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(ip))
            .Select(a => $"{a}:{_getLocalPort()}");

    /// <summary>Relay TCP legado: "HELLO host &lt;id&gt;" e espera a linha PEER.</summary>
    async Task<Stream> WaitLegacyAsync(string host, int port, CancellationToken ct)
    {
        var tcp = new TcpClient { NoDelay = true };
        try
        {
            using var reg = ct.Register(tcp.Dispose);
            await tcp.ConnectAsync(host, port);
            var ns = tcp.GetStream();
            await ns.WriteAsync(Encoding.ASCII.GetBytes($"HELLO host {_getId()}\n"), ct);
            var resp = await RemoteClient.ReadLineAsync(ns, ct) ?? throw new Exception("Relay não respondeu");
            if (resp != "PEER") throw new Exception($"Resposta inesperada do relay: {resp}");
            return ns;
        }
        catch { tcp.Dispose(); throw; }
    }
}
