using System.IO;
using System.Text.RegularExpressions;
using BraveTro.App;
using Xunit;

namespace BraveTro.Tests;

[Collection("Ambiente")]
public class ContaTests(Ambiente amb)
{
    [Fact]
    public async Task Entrar_da_token_e_saldo_e_a_sessao_salva_vale_ate_o_logout()
    {
        var (token, contato, gratis, creditos) = await BravofenApi.LoginAsync("maria@exemplo.com", "x");
        Assert.NotEmpty(token);
        Assert.Equal(("maria@exemplo.com", 0, 0), (contato, gratis, creditos));
        Assert.Equal(token, (await BravofenApi.SavedSessionAsync())?.token);
        BravofenApi.Logout();
        Assert.Null(await BravofenApi.SavedSessionAsync());
    }

    [Fact]
    public async Task Entrar_recusado_traz_a_mensagem_do_servico()
    {
        var ex = await Assert.ThrowsAnyAsync<Exception>(() => BravofenApi.LoginAsync("maria@exemplo.com", ""));
        Assert.Contains("inválidos", ex.Message);
    }

    [Fact]
    public async Task Usar_sessao_sem_saldo_e_com_token_desconhecido()
    {
        var nce = await Assert.ThrowsAsync<NoCreditsException>(() => BravofenApi.UseAsync(amb.Token));
        Assert.Contains("Sem créditos", nce.Message);
        await Assert.ThrowsAsync<SessionExpiredException>(() => BravofenApi.UseAsync("desconhecido"));
    }
}

[Collection("Ambiente")]
public class AppConfigTests(Ambiente amb)
{
    [Fact]
    public void Config_nova_tem_id_de_nove_digitos_e_senha_do_alfabeto()
    {
        var c = new AppConfig();
        c.Ensure();
        Assert.Matches(new Regex(@"^\d{9}$"), c.Id);
        Assert.Matches(new Regex(@"^[ABCDEFGHJKMNPQRSTUVWXYZ2-9]{10}$"), c.AccessPassword);
    }

    [Fact]
    public void Config_gravada_e_lida_de_volta()
    {
        var c = new AppConfig { Id = "123456789", AccessPassword = "ABCDEFGHJK", Port = 5123, RelayHost = amb.ApiUrl, RelayPort = 4000, AllowUnattended = true, MinimizeToTray = false };
        c.Save();
        var lida = AppConfig.Load();
        Assert.Equal((c.Id, c.AccessPassword, c.Port, c.RelayHost, c.RelayPort, c.AllowUnattended, c.MinimizeToTray),
                     (lida.Id, lida.AccessPassword, lida.Port, lida.RelayHost, lida.RelayPort, lida.AllowUnattended, lida.MinimizeToTray));
    }

    [Fact]
    public void Ensure_normaliza_o_relay()
    {
        string Norm(string relay) { var c = new AppConfig { RelayHost = relay }; c.Ensure(); return c.RelayHost; }
        Assert.Equal("https://relay.example", Norm(""));
        Assert.Equal("https://relay.example", Norm("http://mal formado"));
        Assert.Equal("https://meu.relay.com", Norm("meu.relay.com/"));
        Assert.Equal("http://127.0.0.1:5080", Norm("http://127.0.0.1:5080"));

        var apiUrl = Path.Combine(AppContext.BaseDirectory, "api_url.txt");
        File.Move(apiUrl, apiUrl + ".fora");
        try
        {
            Assert.Equal("https://relay.example", Norm("http://127.0.0.1:5080"));
            Assert.Equal("https://relay.example", Norm("localhost"));
        }
        finally { File.Move(apiUrl + ".fora", apiUrl); }
    }
}
