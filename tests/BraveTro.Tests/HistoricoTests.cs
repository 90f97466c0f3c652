using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using BraveTro.App;
using Xunit;

namespace BraveTro.Tests;

[Collection("Ambiente")]
public class HistoricoTests
{
    [Fact]
    public async Task Linhas_de_varias_tarefas_voltam_todas_mais_nova_primeiro_e_Limpar_esvazia()
    {
        var inicio = new DateTime(2026, 1, 1);
        await Task.WhenAll(Enumerable.Range(0, 20).Select(i => Task.Run(() =>
            History.Add(new HistoryEntry { Quando = inicio.AddMinutes(i), Direcao = "Saída", Peer = "hist-" + i }))));
        var minhas = History.Load().Where(h => h.Peer.StartsWith("hist-")).ToList();
        Assert.Equal(Enumerable.Range(0, 20).Reverse().Select(i => "hist-" + i), minhas.Select(h => h.Peer));
        History.Clear();
        Assert.DoesNotContain(History.Load(), h => h.Peer.StartsWith("hist-"));
    }
}

[Collection("Ambiente")]
public class UpdaterTests(Ambiente amb)
{
    [Fact]
    public async Task Versao_mais_nova_da_versao_e_endereco_e_a_mesma_da_null()
    {
        var nome = new AssemblyName("BraveTro") { Version = new Version(99, 0, 0) };
        var nova = AppDomain.CurrentDomain.DefineDynamicAssembly(nome, AssemblyBuilderAccess.Save, amb.Atualizacoes);
        nova.DefineDynamicModule("BraveTro.exe", "BraveTro.exe");
        nova.Save("BraveTro.exe");
        Assert.Equal(("99.0.0", amb.ApiUrl + "/updates/BraveTro.exe"), await Updater.CheckForUpdateAsync());

        File.Copy(typeof(Updater).Assembly.Location, Path.Combine(amb.Atualizacoes, "BraveTro.exe"), true);
        Assert.Null(await Updater.CheckForUpdateAsync());
    }

    [Fact]
    public async Task Download_que_falha_da_false_e_o_motivo()
    {
        Assert.False(await Updater.DownloadAndApplyAsync(amb.ApiUrl + "/nao-existe.exe", null));
        Assert.False(string.IsNullOrEmpty(Updater.LastDownloadError));
    }
}
