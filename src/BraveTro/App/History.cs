using System.IO;
using System.Text.Json;

namespace BraveTro.App;

public class HistoryEntry
{
    public DateTime Quando { get; set; }
    public string Direcao { get; set; } = "";
    public string Peer { get; set; } = "";
    public string Maquina { get; set; } = "";
    public string Modo { get; set; } = "";
    public int DuracaoSeg { get; set; }
    public string Resultado { get; set; } = "";
    public string Senha { get; set; } = "";
}

/// <summary>
/// Histórico de sessões num JSON ao lado da configuração, mais novo primeiro, até 300 linhas.
/// Add vem de tarefas em segundo plano, por isso tudo passa por um lock. Um arquivo ilegível
/// conta como histórico vazio.
/// </summary>
public static class History
{
    const int Max = 300;
    static readonly object Lock = new();

    static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "BraveTro", "historico.json");

    public static List<HistoryEntry> Load()
    {
        lock (Lock)
        {
            try { return JsonSerializer.Deserialize<List<HistoryEntry>>(File.ReadAllText(FilePath)) ?? new(); }
            catch { return new(); }
        }
    }

    public static void Add(HistoryEntry entry)
    {
        lock (Lock)
        {
            var list = Load();
            list.Add(entry);
            Save(list.OrderByDescending(h => h.Quando).Take(Max).ToList());
        }
    }

    public static void Clear()
    {
        lock (Lock) Save(new());
    }

    static void Save(List<HistoryEntry> list)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(list));
        }
        catch { }
    }
}
