using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;

namespace BraveTro.App;

/// <summary>
/// Atualização automática: pergunta ao serviço (o mesmo endereço de BravofenApi) a última versão
/// e, se for mais nova, baixa o executável, troca pelo atual (guardando o antigo em .old) e o inicia.
/// </summary>
public static class Updater
{
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(5) };

    public static string LocalVersion => typeof(Updater).Assembly.GetName().Version!.ToString(3);

    public static string? LastDownloadError { get; private set; }

    public static async Task<(string, string)?> CheckForUpdateAsync()
    {
        try
        {
            var v = await Http.GetFromJsonAsync<Dictionary<string, string>>(BravofenApi.BaseUrl + "/api/versao");
            if (v == null || !v.TryGetValue("versao", out var versao) || !v.TryGetValue("url", out var url)) return null;
            return Version.Parse(versao) > Version.Parse(LocalVersion) ? (versao, url) : null;
        }
        catch { return null; }
    }

    public static async Task<bool> DownloadAndApplyAsync(string url, IProgress<int>? progress)
    {
        try
        {
            var exe = typeof(Updater).Assembly.Location;
            var novo = exe + ".new";
            var bytes = await Http.GetByteArrayAsync(url);
            File.WriteAllBytes(novo, bytes);
            progress?.Report(100);
            var velho = exe + ".old";
            if (File.Exists(velho)) File.Delete(velho);
            File.Move(exe, velho);
            File.Move(novo, exe);
            Process.Start(exe);
            LastDownloadError = null;
            return true;
        }
        catch (Exception ex)
        {
            LastDownloadError = ex.Message;
            return false;
        }
    }
}
