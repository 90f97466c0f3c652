namespace BraveTro.App;

internal static class Program
{
    /// <summary>
    /// Carrega (e grava, para o ID e a senha novos durarem) a configuração, entra na conta com a
    /// sessão salva ou pelo diálogo de login, e abre a janela principal.
    /// </summary>
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();
        var cfg = AppConfig.Load();
        cfg.Save();
        var conta = BravofenApi.SavedSessionAsync().GetAwaiter().GetResult();
        if (conta == null)
        {
            using var login = new LoginForm();
            if (login.ShowDialog() != DialogResult.OK) return;
            conta = login.Conta;
        }
        var (token, contato, gratis, creditos) = conta.Value;
        Application.Run(new MainForm(cfg, token, contato, gratis, creditos));
    }
}
