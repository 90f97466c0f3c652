/*
 * Keeps the app settings as JSON in the user's local application data folder, copying a file from
 * the program directory there once when only that one exists. Load deserializes the settings and
 * repairs them through Ensure, falling back to fresh defaults on a missing file, a JSON null or
 * any exception. Save writes them indented and ignores errors. Ensure fills in a random ID and
 * password when they are missing and normalizes the relay address.
 */
using System.IO;
using System.Text.Json;

namespace BraveTro.App;

public class AppConfig
{
    public string Id { get; set; } = "";
    public string AccessPassword { get; set; } = "";
    public int Port { get; set; } = 4599;
    public string RelayHost { get; set; } = "https://relay.example";
    public int RelayPort { get; set; } = 4598;
    public bool MinimizeToTray { get; set; } = true;
    public bool AllowUnattended { get; set; } = false;

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "BraveTro", "bravetro.json");
    private static string LegacyPath => Path.Combine(AppContext.BaseDirectory, "bravetro.json");

    /// <summary>
    /// Load itself never writes, so generated values persist only after a later Save.
    /// </summary>
    public static AppConfig Load()
    {
        try
        {
            if (!File.Exists(FilePath) && File.Exists(LegacyPath))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.Copy(LegacyPath, FilePath);   // migra config de versões anteriores
            }
            if (File.Exists(FilePath))
            {
                var c = JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(FilePath));
                if (c != null) { c.Ensure(); return c; }
            }
        }
        catch { }
        var fresh = new AppConfig();
        fresh.Ensure();
        return fresh;
    }

    public void Ensure()
    {
        if (string.IsNullOrEmpty(Id))
        {
            // ID criptograficamente aleatório e esparso (anti-suposição, estilo AnyDesk)
            var h = System.Security.Cryptography.SHA256.HashData(Guid.NewGuid().ToByteArray());
            // Always nine digits with leading zeros, taken from the first eight hash bytes read as
            // a number; for example, 4,000,000,123,456 mod 1e9 gives "000123456".
            Id = (BitConverter.ToUInt64(h, 0) % 1_000_000_000).ToString("D9");
        }
        if (string.IsNullOrEmpty(AccessPassword)) AccessPassword = NewPassword();

        // Servidor de relay oficial embutido.
        if (string.IsNullOrEmpty(RelayHost))
            RelayHost = "https://relay.example";
        else if (RelayHost.StartsWith("http", StringComparison.OrdinalIgnoreCase) &&
                 !Uri.IsWellFormedUriString(RelayHost, UriKind.Absolute))
            RelayHost = "https://relay.example";
        else if (!RelayHost.Contains("://", StringComparison.Ordinal) && RelayHost.Contains('.', StringComparison.Ordinal))
            RelayHost = "https://" + RelayHost.TrimEnd('/');
        if (!File.Exists(Path.Combine(AppContext.BaseDirectory, "api_url.txt")))
        {
            if (RelayHost.Contains("://localhost", StringComparison.OrdinalIgnoreCase) ||
                RelayHost.Contains("://127.0.0.1", StringComparison.Ordinal) ||
                RelayHost.Equals("localhost", StringComparison.OrdinalIgnoreCase))
                RelayHost = "https://relay.example";
        }
    }

    public void Save()
    {
        try
        {
            var dir = Path.GetDirectoryName(FilePath)!;
            Directory.CreateDirectory(dir);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }

    public static string NewPassword()
    {
        // The 31 symbols leave out I, L, O, 0 and 1; ten picks from a cryptographic generator give
        // 31^10, about 8.2e14, possible passwords.
        const string alphabet = "ABCDEFGHJKMNPQRSTUVWXYZ23456789";
        var chars = new char[10];
        for (int i = 0; i < chars.Length; i++)
            chars[i] = alphabet[System.Security.Cryptography.RandomNumberGenerator.GetInt32(alphabet.Length)];
        return new string(chars);
    }
}
