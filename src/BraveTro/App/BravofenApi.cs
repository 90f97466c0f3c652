using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;

namespace BraveTro.App;

/// <summary>
/// Cliente do serviço de contas: login e sessão salva, saldo, consumo de uma sessão por conexão
/// e logs. O endereço base é o oficial, ou o que estiver em api_url.txt ao lado do executável.
/// </summary>
public static class BravofenApi
{
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    static readonly Lazy<string> Base = new(() =>
    {
        var f = Path.Combine(AppContext.BaseDirectory, "api_url.txt");
        return (File.Exists(f) ? File.ReadAllText(f).Trim() : "https://remote-host.example").TrimEnd('/');
    });

    public static string BaseUrl => Base.Value;

    static string Dir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BraveTro");
    static string SessionPath => Path.Combine(Dir, "sessao.txt");

    record Resposta(string? Token, string? Contato, int Gratis, int Creditos, string? Erro);

    /// <summary>Entra com e-mail e senha; a sessão fica salva para a próxima abertura.</summary>
    public static async Task<(string token, string contato, int gratis, int creditos)> LoginAsync(string email, string senha)
    {
        var r = await PostAsync("/api/login", new { email, senha });
        Directory.CreateDirectory(Dir);
        File.WriteAllText(SessionPath, r.Token);
        return (r.Token!, r.Contato ?? email, r.Gratis, r.Creditos);
    }

    /// <summary>A sessão salva, conferida no serviço; null se não há ou se foi recusada.</summary>
    public static async Task<(string token, string contato, int gratis, int creditos)?> SavedSessionAsync()
    {
        try
        {
            if (!File.Exists(SessionPath)) return null;
            var token = File.ReadAllText(SessionPath).Trim();
            var r = await PostAsync("/api/saldo", new { token });
            return (token, r.Contato ?? "", r.Gratis, r.Creditos);
        }
        catch { return null; }
    }

    public static void Logout()
    {
        try { File.Delete(SessionPath); } catch { }
    }

    /// <summary>Consome um uso. Sem saldo: NoCreditsException; token desconhecido: SessionExpiredException.</summary>
    public static async Task<(bool, int gratis, int creditos)> UseAsync(string token)
    {
        var r = await PostAsync("/api/use", new { token });
        return (true, r.Gratis, r.Creditos);
    }

    public static void LogClient(string id, string evento, string detalhe)
        => _ = Quiet(PostAsync("/api/log", new { id, evento, detalhe }));

    public static Task LogAccessAsync(string token, string papel, string id, string maquina, string modo, int segundos, string resultado)
        => Quiet(PostAsync("/api/acesso", new { token, papel, id, maquina, modo, segundos, resultado }));

    public static void LogLocal(string evento, string detalhe)
    {
        try
        {
            Directory.CreateDirectory(Dir);
            File.AppendAllText(Path.Combine(Dir, "bravetro.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {evento} {detalhe}{Environment.NewLine}");
        }
        catch { }
    }

    static async Task<Resposta> PostAsync(string path, object body)
    {
        using var resp = await Http.PostAsJsonAsync(BaseUrl + path, body);
        var r = await resp.Content.ReadFromJsonAsync<Resposta>() ?? throw new Exception("Resposta vazia do servidor.");
        if (resp.StatusCode == HttpStatusCode.Unauthorized && path != "/api/login") throw new SessionExpiredException();
        if (resp.StatusCode == HttpStatusCode.PaymentRequired) throw new NoCreditsException(r.Erro ?? "Sem créditos.");
        if (!resp.IsSuccessStatusCode) throw new Exception(r.Erro ?? $"Erro do servidor ({(int)resp.StatusCode}).");
        return r;
    }

    static async Task Quiet(Task t)
    {
        try { await t; } catch { }
    }
}
