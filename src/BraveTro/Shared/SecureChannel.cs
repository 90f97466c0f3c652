using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace BraveTro.Shared;

/// <summary>
/// Canal de mensagens autenticado pela senha de acesso, que nunca trafega. Handshake: o viewer
/// manda 16 bytes aleatórios, o host responde os seus; ambos derivam uma chave mestra da senha e
/// dos dois nonces (PBKDF2-SHA256); o viewer prova a chave, o host responde 1 e a sua prova (ou 0
/// se a senha não confere). Depois, cada mensagem vai como [int32 n][IV][AES-CBC][HMAC-SHA256 de
/// contador+IV+cifra], com chave e contador próprios em cada sentido.
/// </summary>
public sealed class SecureChannel : IDisposable
{
    public enum AcceptResult { Ok, PasswordMismatch }

    const int NonceLen = 16, MacLen = 32;
    readonly Stream _s;
    readonly byte[] _encOut, _macOut, _encIn, _macIn;
    long _sendSeq, _recvSeq;
    readonly SemaphoreSlim _sendLock = new(1, 1);
    volatile bool _open = true;

    public bool IsOpen => _open;

    SecureChannel(Stream s, byte[] master, bool viewer)
    {
        _s = s;
        byte[] encVh = Derive(master, "enc-vh"), macVh = Derive(master, "mac-vh");
        byte[] encHv = Derive(master, "enc-hv"), macHv = Derive(master, "mac-hv");
        (_encOut, _macOut, _encIn, _macIn) = viewer ? (encVh, macVh, encHv, macHv) : (encHv, macHv, encVh, macVh);
    }

    /// <summary>Lado do viewer. Null: o host recusou a senha (ou não provou conhecê-la).</summary>
    public static async Task<SecureChannel?> ConnectAsync(Stream stream, string password, CancellationToken ct)
    {
        using var reg = ct.Register(stream.Dispose);
        var nv = RandomBytes(NonceLen);
        await stream.WriteAsync(nv, ct);
        var nh = await ReadHandshakeAsync(stream, NonceLen, ct);
        var master = Master(password, nv, nh);
        await stream.WriteAsync(Proof(master, "viewer", nv, nh), ct);
        await stream.FlushAsync(ct);
        if ((await ReadHandshakeAsync(stream, 1, ct))[0] != 1) return null;
        var hostProof = await ReadHandshakeAsync(stream, MacLen, ct);
        return SameBytes(hostProof, Proof(master, "host", nv, nh)) ? new SecureChannel(stream, master, viewer: true) : null;
    }

    /// <summary>Lado do host. Uma senha errada é respondida na hora, para o viewer saber.</summary>
    public static async Task<(SecureChannel?, AcceptResult)> AcceptAsync(Stream stream, string password, CancellationToken ct)
    {
        using var reg = ct.Register(stream.Dispose);
        var nv = await ReadHandshakeAsync(stream, NonceLen, ct);
        var nh = RandomBytes(NonceLen);
        await stream.WriteAsync(nh, ct);
        await stream.FlushAsync(ct);
        var master = Master(password, nv, nh);
        var viewerProof = await ReadHandshakeAsync(stream, MacLen, ct);
        if (!SameBytes(viewerProof, Proof(master, "viewer", nv, nh)))
        {
            await stream.WriteAsync(new byte[] { 0 }, ct);
            await stream.FlushAsync(ct);
            return (null, AcceptResult.PasswordMismatch);
        }
        await stream.WriteAsync(new byte[] { 1 }.Concat(Proof(master, "host", nv, nh)).ToArray(), ct);
        await stream.FlushAsync(ct);
        return (new SecureChannel(stream, master, viewer: false), AcceptResult.Ok);
    }

    /// <summary>Null at the end of the stream. A message that fails its check ends the channel.</summary>
    public async Task<byte[]?> ReceiveAsync(CancellationToken ct)
    {
        var head = await ReadExactAsync(_s, 4, ct);
        if (head == null) { Dispose(); return null; }
        int len = BitConverter.ToInt32(head, 0);
        if (len < NonceLen + MacLen) { Dispose(); throw new CryptographicException("Mensagem inválida."); }
        var body = await ReadExactAsync(_s, len, ct) ?? throw new EndOfStreamException();
        int macAt = len - MacLen;
        var mac = new byte[MacLen];
        Buffer.BlockCopy(body, macAt, mac, 0, MacLen);
        if (!SameBytes(mac, Mac(_macIn, _recvSeq++, body, 0, macAt)))
        {
            Dispose();
            throw new CryptographicException("Mensagem adulterada: canal encerrado.");
        }
        var iv = new byte[NonceLen];
        Buffer.BlockCopy(body, 0, iv, 0, NonceLen);
        using var aes = Aes.Create();
        using var dec = aes.CreateDecryptor(_encIn, iv);
        return dec.TransformFinalBlock(body, NonceLen, macAt - NonceLen);
    }

    /// <summary>Safe from several tasks at once: each message goes out whole, in counter order.</summary>
    public async Task SendAsync(byte[] msg, CancellationToken ct)
    {
        await _sendLock.WaitAsync(ct);
        try
        {
            var iv = RandomBytes(NonceLen);
            byte[] cipher;
            using (var aes = Aes.Create())
            using (var enc = aes.CreateEncryptor(_encOut, iv))
                cipher = enc.TransformFinalBlock(msg, 0, msg.Length);
            var frame = new byte[4 + NonceLen + cipher.Length + MacLen];
            BitConverter.GetBytes(frame.Length - 4).CopyTo(frame, 0);
            iv.CopyTo(frame, 4);
            cipher.CopyTo(frame, 4 + NonceLen);
            Mac(_macOut, _sendSeq++, frame, 4, NonceLen + cipher.Length).CopyTo(frame, frame.Length - MacLen);
            await _s.WriteAsync(frame, ct);
            await _s.FlushAsync(ct);
        }
        finally { _sendLock.Release(); }
    }

    public void Dispose()
    {
        _open = false;
        try { _s.Dispose(); } catch { }
    }

    static byte[] Master(string password, byte[] nv, byte[] nh)
    {
        using var kdf = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(password), nv.Concat(nh).ToArray(), 10000, HashAlgorithmName.SHA256);
        return kdf.GetBytes(32);
    }

    static byte[] Derive(byte[] key, string label)
    {
        using var h = new HMACSHA256(key);
        return h.ComputeHash(Encoding.ASCII.GetBytes(label));
    }

    static byte[] Proof(byte[] master, string who, byte[] nv, byte[] nh)
    {
        using var h = new HMACSHA256(Derive(master, "auth"));
        return h.ComputeHash(Encoding.ASCII.GetBytes(who).Concat(nv).Concat(nh).ToArray());
    }

    /// <summary>HMAC of the counter and then count bytes of data (IV and ciphertext) from offset.</summary>
    static byte[] Mac(byte[] key, long seq, byte[] data, int offset, int count)
    {
        using var h = new HMACSHA256(key);
        var counter = BitConverter.GetBytes(seq);
        h.TransformBlock(counter, 0, counter.Length, null, 0);
        h.TransformFinalBlock(data, offset, count);
        return h.Hash!;
    }

    static bool SameBytes(byte[] a, byte[] b)
    {
        int diff = a.Length ^ b.Length;
        for (int i = 0; i < Math.Min(a.Length, b.Length); i++) diff |= a[i] ^ b[i];
        return diff == 0;
    }

    static byte[] RandomBytes(int n)
    {
        var b = new byte[n];
        using var rng = RandomNumberGenerator.Create();
        rng.GetBytes(b);
        return b;
    }

    static async Task<byte[]> ReadHandshakeAsync(Stream s, int n, CancellationToken ct)
        => await ReadExactAsync(s, n, ct) ?? throw new EndOfStreamException("Conexão encerrada durante a autenticação.");

    /// <summary>Null when the stream ends before the first byte; an end midway throws.</summary>
    static async Task<byte[]?> ReadExactAsync(Stream s, int n, CancellationToken ct)
    {
        var buf = new byte[n];
        int got = 0;
        while (got < n)
        {
            int r = await s.ReadAsync(buf, got, n - got, ct);
            if (r <= 0)
            {
                if (got == 0) return null;
                throw new EndOfStreamException();
            }
            got += r;
        }
        return buf;
    }
}
