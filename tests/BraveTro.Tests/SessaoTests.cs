using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows.Forms;
using BraveTro.App;
using BraveTro.Shared;
using Xunit;

namespace BraveTro.Tests;

[Collection("Ambiente")]
public class SessaoTests(Ambiente amb)
{
    string Lan => "127.0.0.1:" + amb.HostHttp.Port;

    [Fact]
    public async Task Senha_certa_da_HostHello_e_quadros()
    {
        using var c = await amb.ConectarAsync(Lan, amb.HostHttp.AccessPassword);
        Assert.Equal((ScreenCapturer.VirtualBounds.Width, ScreenCapturer.VirtualBounds.Height), (c.ScreenW, c.ScreenH));
        var quadro = new TaskCompletionSource<bool>();
        c.FrameReceived += bmp => { quadro.TrySetResult(bmp.Width > 0); bmp.Dispose(); };
        Assert.Same(quadro.Task, await Task.WhenAny(quadro.Task, Task.Delay(10000)));
        Assert.True(quadro.Task.Result);
    }

    [Fact]
    public async Task Senha_errada_falha_e_fica_no_historico()
    {
        var ex = await Assert.ThrowsAnyAsync<Exception>(() => amb.ConectarAsync(Lan, "ERRADA2345"));
        Assert.Contains("Autenticação falhou", ex.Message);
        await Task.Delay(500);
        Assert.Contains(History.Load(), h => h.Direcao == "Entrada" && h.Resultado == "Senha incorreta");
    }

    [Fact]
    public async Task Arquivos_ida_e_volta()
    {
        using var c = await amb.ConectarAsync(Lan, amb.HostHttp.AccessPassword);
        var local = Ambiente.NovaPasta();
        var remoto = Ambiente.NovaPasta().Replace('/', '\\');
        var dados = new byte[300_000];
        new Random(7).NextBytes(dados);
        File.WriteAllBytes(Path.Combine(local, "a.bin"), dados);

        Assert.Null(await c.UploadAsync(Path.Combine(local, "a.bin"), remoto + "\\a.bin", null));
        Assert.Contains(await c.ListDirAsync(remoto), e => e.Name == "a.bin" && !e.IsDir && e.Size == dados.Length);
        Assert.Null(await c.DownloadAsync(remoto + "\\a.bin", Path.Combine(local, "b.bin"), null));
        Assert.Equal(dados, File.ReadAllBytes(Path.Combine(local, "b.bin")));

        Assert.Null(await c.MkdirAsync(remoto + "\\pasta"));
        Assert.Null(await c.RenameAsync(remoto + "\\a.bin", remoto + "\\pasta\\c.bin"));
        Assert.Contains(await c.ListDirAsync(remoto + "\\pasta"), e => e.Name == "c.bin");
        Assert.Null(await c.DeleteAsync(remoto + "\\pasta"));
        Assert.Empty(await c.ListDirAsync(remoto));
        Assert.NotEmpty(await c.ListDirAsync(""));
    }

    [Fact]
    public async Task Arquivos_soltos_na_tela_vao_para_BraveTro_Recebidos_com_as_pastas()
    {
        using var c = await amb.ConectarAsync(Lan, amb.HostHttp.AccessPassword);
        var local = Path.Combine(Ambiente.NovaPasta(), "a.txt");
        File.WriteAllText(local, "solto");
        Assert.Null(await c.MkdirAsync("@recv\\Docs\\sub"));
        Assert.Null(await c.UploadAsync(local, "@recv\\Docs\\sub\\a.txt", null));
        var destino = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "BraveTro-Recebidos", "Docs", "sub", "a.txt");
        Assert.StartsWith(amb.Dados, destino);
        Assert.Equal("solto", File.ReadAllText(destino));
    }

    [Fact]
    public async Task Erros_de_arquivo_voltam_como_mensagem_do_host()
    {
        using var c = await amb.ConectarAsync(Lan, amb.HostHttp.AccessPassword);
        var local = Ambiente.NovaPasta();
        var remoto = Ambiente.NovaPasta().Replace('/', '\\');
        File.WriteAllText(Path.Combine(local, "a.txt"), "a");

        var lista = await Assert.ThrowsAnyAsync<Exception>(() => c.ListDirAsync(remoto + "\\nao-existe"));
        Assert.Contains("nao-existe", lista.Message);
        Assert.NotNull(await c.DownloadAsync(remoto + "\\nao-existe.txt", Path.Combine(local, "x.txt"), null));
        Assert.NotNull(await c.UploadAsync(Path.Combine(local, "a.txt"), remoto + "\\nao-existe\\a.txt", null));
        Assert.NotNull(await c.DeleteAsync(remoto + "\\nao-existe"));
        // A failed upload is answered once: the next operation gets its own answer.
        Assert.Null(await c.MkdirAsync(remoto + "\\nova"));
        Assert.True(Directory.Exists(Path.Combine(remoto.Replace('\\', '/'), "nova")));
    }

    [Fact]
    public async Task Area_de_transferencia_nos_dois_sentidos()
    {
        using var c = await amb.ConectarAsync(Lan, amb.HostHttp.AccessPassword);
        c.SetClipboard("texto do técnico");
        Assert.Equal("texto do técnico", await c.GetClipboardAsync());
    }

    [Fact]
    public async Task Envio_sem_conexao_nao_trava_os_envios_da_proxima_conexao()
    {
        // As while RemoteForm shows "reconectando": a send with no channel, then a connect.
        using var c = new RemoteClient();
        c.SetClipboard("antes");
        await c.ConnectAsync(Lan, amb.HostHttp.AccessPassword, "", amb.Token);
        Assert.Same(c.SessionReady.Task, await Task.WhenAny(c.SessionReady.Task, Task.Delay(15000)));
    }

    [Fact]
    public async Task Reconectar_abre_uma_sessao_que_o_fim_da_antiga_nao_derruba()
    {
        // On the window's thread, as RemoteForm reconnects when the video stalls.
        var janela = Application.OpenForms.OfType<MainForm>().First();
        await (Task)janela.Invoke(new Func<Task>(async () =>
        {
            using var c = await amb.ConectarAsync(Lan, amb.HostHttp.AccessPassword);
            await c.ReconnectAsync();
            Assert.Same(c.SessionReady.Task, await Task.WhenAny(c.SessionReady.Task, Task.Delay(15000)));
            await c.SessionReady.Task;
        }));
    }

    [Fact]
    public async Task Conexao_que_cai_no_meio_do_download_solta_o_arquivo_local()
    {
        using var c = await amb.ConectarAsync(Lan, amb.HostHttp.AccessPassword);
        var remoto = Ambiente.NovaPasta();
        File.WriteAllBytes(Path.Combine(remoto, "grande.bin"), new byte[2_000_000]);
        var local = Path.Combine(Ambiente.NovaPasta(), "grande.bin");
        var caiu = new TaskCompletionSource<bool>();
        c.Disconnected += () => caiu.TrySetResult(true);
        _ = c.DownloadAsync(remoto.Replace('/', '\\') + "\\grande.bin", local, new AoReceber(c.Dispose));
        Assert.Same(caiu.Task, await Task.WhenAny(caiu.Task, Task.Delay(15000)));
        using var f = new FileStream(local, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
    }

    sealed class AoReceber(Action acao) : IProgress<long>
    {
        public void Report(long value) => acao();
    }

    [Fact]
    public async Task Enter_repetido_na_senha_da_janela_conecta_uma_vez_so()
    {
        var janela = Application.OpenForms.OfType<MainForm>().First();
        var alvo = "127.0.0.1:" + amb.HostTcp.Port;
        TextBox Campo(string nome) => (TextBox)typeof(MainForm).GetField(nome, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(janela)!;
        var teclar = typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance)!;
        janela.Invoke(new Action(() =>
        {
            Campo("_txtTarget").Text = alvo;
            Campo("_txtTargetPwd").Text = amb.HostTcp.AccessPassword;
            teclar.Invoke(Campo("_txtTargetPwd"), new object[] { new KeyEventArgs(Keys.Enter) });
            teclar.Invoke(Campo("_txtTargetPwd"), new object[] { new KeyEventArgs(Keys.Enter) });
        }));
        int Tentativas() => History.Load().Count(h => h.Direcao == "Saída" && h.Peer == alvo && h.Resultado == "Sem créditos");
        for (var fim = DateTime.Now.AddSeconds(20); Tentativas() == 0 && DateTime.Now < fim; ) await Task.Delay(200);
        await Task.Delay(1500);
        Assert.Equal(1, Tentativas());
    }

    [Fact]
    public async Task Mensagem_adulterada_encerra_o_canal()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        using var viewerTcp = new TcpClient();
        var aceito = l.AcceptTcpClientAsync();
        await viewerTcp.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)l.LocalEndpoint).Port);
        using var hostTcp = await aceito;
        l.Stop();
        var host = SecureChannel.AcceptAsync(hostTcp.GetStream(), "SENHA", CancellationToken.None);
        using var viewer = await SecureChannel.ConnectAsync(viewerTcp.GetStream(), "SENHA", CancellationToken.None);
        var (ch, _) = await host;
        using var hostCh = ch!;

        await viewer!.SendAsync(new byte[] { 1, 2, 3 }, CancellationToken.None);
        Assert.Equal(new byte[] { 1, 2, 3 }, await hostCh.ReceiveAsync(CancellationToken.None));
        var falso = new byte[4 + 64];
        BitConverter.GetBytes(64).CopyTo(falso, 0);
        await viewerTcp.GetStream().WriteAsync(falso, 0, falso.Length);
        await Assert.ThrowsAsync<CryptographicException>(() => hostCh.ReceiveAsync(CancellationToken.None));
        Assert.False(hostCh.IsOpen);
    }
}

[Collection("Ambiente")]
public class RelayTests(Ambiente amb)
{
    [Fact]
    public async Task Por_ID_pelo_relay_HTTP()
    {
        using var c = await amb.ConectarPorIdAsync(amb.HostHttp.Id, amb.HostHttp.AccessPassword, amb.ApiUrl);
        Assert.True(c.UsedRelay);
        Assert.Equal(Environment.MachineName, c.MachineName);
    }

    [Fact]
    public async Task Por_ID_pelo_relay_TCP_legado()
    {
        using var c = await amb.ConectarPorIdAsync(amb.HostTcp.Id, amb.HostTcp.AccessPassword, "127.0.0.1:" + amb.RelayTcpPort);
        Assert.True(c.UsedRelay);
        Assert.Equal(Environment.MachineName, c.MachineName);
    }

    [Fact]
    public async Task ID_sem_host_da_maquina_offline()
    {
        var http = await Assert.ThrowsAnyAsync<Exception>(() => amb.ConectarAsync("999999999", "X", amb.ApiUrl));
        Assert.Equal("Máquina offline ou ID inválido", http.Message);
        var tcp = await Assert.ThrowsAnyAsync<Exception>(() => amb.ConectarAsync("999999999", "X", "127.0.0.1:" + amb.RelayTcpPort));
        Assert.Equal("Máquina offline ou ID inválido", tcp.Message);
    }
}
