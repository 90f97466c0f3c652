// Stand-in for the services BraveTro talks to, none of which can be had here: the account service
// (sign-in, balance, sessions, logs), the HTTP relay and the legacy TCP relay, and the update
// service. Not the vendor's code: a small replacement that listens on 127.0.0.1 only.
// - Accounts: any e-mail with a non-empty password signs in and gets a token; every account is
//   unpaid (0 free sessions, 0 credits), so /api/use always answers 402; an unknown token gets 401.
// - Relay: hosts wait under their ID with their direct endpoints, a viewer is paired with the
//   host and the bytes go both ways; NOHOST when no host waits. The token is not checked.
// - Updates: the BraveTro.exe found in the folder given by --updates, with the version read off it.
// Start: dotnet StandIn.dll --urls http://127.0.0.1:5080 [--relayPort 4598] [--updates DIR]
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.ClearProviders();
var app = builder.Build();
app.UseWebSockets();

// ── Accounts ──
var tokens = new ConcurrentDictionary<string, string>();
const string SemCreditos = "Sem créditos: esta conta não tem sessões disponíveis.";

app.MapPost("/api/login", (Login b) =>
{
    if (string.IsNullOrWhiteSpace(b.Email) || string.IsNullOrEmpty(b.Senha))
        return Results.Json(new { erro = "E-mail ou senha inválidos." }, statusCode: 401);
    var token = Guid.NewGuid().ToString("N");
    tokens[token] = b.Email.Trim();
    Console.WriteLine($"login {b.Email}");
    return Results.Json(new { token, contato = b.Email.Trim(), gratis = 0, creditos = 0 });
});
app.MapPost("/api/saldo", (TokenBody b) => tokens.TryGetValue(b.Token ?? "", out var email)
    ? Results.Json(new { contato = email, gratis = 0, creditos = 0 })
    : Results.Json(new { erro = "Sessão expirada." }, statusCode: 401));
app.MapPost("/api/use", (TokenBody b) => tokens.ContainsKey(b.Token ?? "")
    ? Results.Json(new { erro = SemCreditos, gratis = 0, creditos = 0 }, statusCode: 402)
    : Results.Json(new { erro = "Sessão expirada." }, statusCode: 401));
app.MapPost("/api/log", async (HttpRequest req) => { Console.WriteLine("log " + await new StreamReader(req.Body).ReadToEndAsync()); return Results.Json(new { }); });
app.MapPost("/api/acesso", async (HttpRequest req) => { Console.WriteLine("acesso " + await new StreamReader(req.Body).ReadToEndAsync()); return Results.Json(new { }); });

// ── Updates ──
var updates = app.Configuration["updates"];
string? UpdateFile() => updates != null && File.Exists(Path.Combine(updates, "BraveTro.exe")) ? Path.Combine(updates, "BraveTro.exe") : null;
app.MapGet("/api/versao", (HttpRequest req) => UpdateFile() is { } f
    ? Results.Json(new { versao = AssemblyName.GetAssemblyName(f).Version!.ToString(3), url = $"{req.Scheme}://{req.Host}/updates/BraveTro.exe" })
    : Results.NotFound());
app.MapGet("/updates/BraveTro.exe", () => UpdateFile() is { } f ? Results.File(File.ReadAllBytes(f), "application/octet-stream") : Results.NotFound());

// ── HTTP relay ──
var hosts = new ConcurrentDictionary<string, Waiting>();
app.MapGet("/relay/lookup", (string id) => Results.Json(hosts.TryGetValue(id, out var w) ? w.Endpoints : Array.Empty<string>()));
app.Map("/relay/host", async (HttpContext ctx, string id, string? eps) =>
{
    using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
    var w = new Waiting(ws, (eps ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries));
    if (hosts.TryRemove(id, out var old)) old.Socket.Abort();
    hosts[id] = w;
    try
    {
        // The host sends nothing before the viewer does; what it sends goes to its viewer.
        var buf = new byte[64 * 1024];
        while (true)
        {
            var r = await ws.ReceiveAsync(buf, CancellationToken.None);
            if (r.MessageType == WebSocketMessageType.Close) break;
            var viewer = await w.Viewer.Task;
            await viewer.SendAsync(buf.AsMemory(0, r.Count), WebSocketMessageType.Binary, r.EndOfMessage, CancellationToken.None);
        }
    }
    catch { }
    finally
    {
        hosts.TryRemove(new KeyValuePair<string, Waiting>(id, w));
        if (w.Viewer.Task.IsCompleted) w.Viewer.Task.Result.Abort();
    }
});
app.Map("/relay/viewer", async (HttpContext ctx, string id) =>
{
    using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
    if (!hosts.TryRemove(id, out var w))
    {
        await ws.SendAsync(Encoding.ASCII.GetBytes("NOHOST"), WebSocketMessageType.Text, true, CancellationToken.None);
        await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
        return;
    }
    Console.WriteLine($"relay: viewer paired with {id}");
    try
    {
        var peer = Encoding.ASCII.GetBytes("PEER");
        await ws.SendAsync(peer, WebSocketMessageType.Text, true, CancellationToken.None);
        await w.Socket.SendAsync(peer, WebSocketMessageType.Text, true, CancellationToken.None);
        w.Viewer.SetResult(ws);
        var buf = new byte[64 * 1024];
        while (true)
        {
            var r = await ws.ReceiveAsync(buf, CancellationToken.None);
            if (r.MessageType == WebSocketMessageType.Close) break;
            await w.Socket.SendAsync(buf.AsMemory(0, r.Count), WebSocketMessageType.Binary, r.EndOfMessage, CancellationToken.None);
        }
    }
    catch { }
    finally { w.Socket.Abort(); }
});

// ── Legacy TCP relay: "HELLO host <id>" waits, "HELLO viewer <id>" gets PEER or NOHOST ──
var tcpHosts = new ConcurrentDictionary<string, NetworkStream>();
var tcp = new TcpListener(IPAddress.Loopback, int.Parse(app.Configuration["relayPort"] ?? "4598"));
tcp.Start();
_ = Task.Run(async () =>
{
    while (true)
    {
        var client = await tcp.AcceptTcpClientAsync();
        _ = Task.Run(async () =>
        {
            var ns = client.GetStream();
            try
            {
                var parts = (await ReadLineAsync(ns) ?? "").Split(' ');
                if (parts.Length != 3 || parts[0] != "HELLO") { client.Dispose(); return; }
                if (parts[1] == "host")
                {
                    if (tcpHosts.TryRemove(parts[2], out var old)) old.Dispose();
                    tcpHosts[parts[2]] = ns;
                    return;
                }
                if (!tcpHosts.TryRemove(parts[2], out var host))
                {
                    await ns.WriteAsync(Encoding.ASCII.GetBytes("NOHOST\n"));
                    client.Dispose();
                    return;
                }
                Console.WriteLine($"tcp relay: viewer paired with {parts[2]}");
                var peer = Encoding.ASCII.GetBytes("PEER\n");
                await host.WriteAsync(peer);
                await ns.WriteAsync(peer);
                await Task.WhenAny(ns.CopyToAsync(host), host.CopyToAsync(ns));
                host.Dispose();
                client.Dispose();
            }
            catch { client.Dispose(); }
        });
    }
});

app.Run();

static async Task<string?> ReadLineAsync(Stream s)
{
    var sb = new StringBuilder();
    var b = new byte[1];
    while (sb.Length < 512 && await s.ReadAsync(b) > 0)
    {
        if (b[0] == '\n') return sb.ToString();
        sb.Append((char)b[0]);
    }
    return null;
}

record Login(string? Email, string? Senha);
record TokenBody(string? Token);
record Waiting(WebSocket Socket, string[] Endpoints)
{
    public TaskCompletionSource<WebSocket> Viewer { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
}
