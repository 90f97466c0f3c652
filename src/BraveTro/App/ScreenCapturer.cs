using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace BraveTro.App;

/// <summary>
/// Captura GDI da tela (área de trabalho virtual, todos os monitores) e compactação JPEG.
/// Também informa se a área de trabalho de entrada está acessível e gera uma imagem
/// informativa para quando a captura não é possível (ex.: tela segura do Windows).
/// </summary>
public static class ScreenCapturer
{
    public static Rectangle VirtualBounds => SystemInformation.VirtualScreen;

    [DllImport("user32.dll", EntryPoint = "GetCursorInfo")]
    private static extern bool GetCursorInfo(out CURSORINFO pci);

    [DllImport("user32.dll", EntryPoint = "OpenInputDesktop", SetLastError = true)]
    private static extern IntPtr OpenInputDesktop(uint dwFlags, bool fInherit, uint dwDesiredAccess);

    [DllImport("user32.dll", EntryPoint = "CloseDesktop")]
    private static extern bool CloseDesktop(IntPtr hDesktop);

    private const uint DESKTOP_READOBJECTS = 0x0001;
    private const int CURSOR_SHOWING = 0x00000001;

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT { public int x; public int y; }

    [StructLayout(LayoutKind.Sequential)]
    private struct CURSORINFO
    {
        public int cbSize;
        public int flags;
        public IntPtr hCursor;
        public POINT ptScreenPos;
    }

    /// <summary>
    /// First throws during type initialization if no JPEG encoder is installed.
    /// </summary>
    private static readonly ImageCodecInfo JpegCodec =
        ImageCodecInfo.GetImageEncoders().First(c => c.MimeType == "image/jpeg");

    private static readonly object _captureLock = new();
    private static Bitmap? _bmpPool;
    private static Bitmap? _scaledPool;

    /// <summary>True se a área de trabalho de entrada (onde a captura GDI funciona) é acessível.</summary>
    public static bool InputDesktopAcessivel()
    {
        // A zero handle means this process cannot open the desktop that receives input, as with
        // the secure desktop. The handle is closed at once because only this check is needed.
        IntPtr h = OpenInputDesktop(0, false, DESKTOP_READOBJECTS);
        if (h == IntPtr.Zero) return false;
        CloseDesktop(h);
        return true;
    }

    /// <summary>Imagem informativa (fundo escuro com mensagem) para quando não dá para capturar.</summary>
    public static byte[] CapturaTelaSeguraJpeg(out int outW, out int outH)
    {
        outW = 960; outH = 540;
        using Bitmap bmp = new(outW, outH);
        using (Graphics g = Graphics.FromImage(bmp))
        {
            g.Clear(Color.FromArgb(24, 32, 48));
            using Font f1 = new("Segoe UI", 20f, System.Drawing.FontStyle.Bold);
            using Font f2 = new("Segoe UI", 12f);
            using Brush b1 = new SolidBrush(Color.FromArgb(255, 200, 90));
            using Brush b2 = new SolidBrush(Color.FromArgb(200, 215, 240));
            string t1 = "Tela segura do Windows";
            string t2 = "UAC ou bloqueio na máquina remota — peça para o usuário remoto responder.";
            var s1 = g.MeasureString(t1, f1);
            var s2 = g.MeasureString(t2, f2);
            g.DrawString(t1, f1, b1, (outW - s1.Width) / 2f, outH / 2f - 60);
            g.DrawString(t2, f2, b2, (outW - s2.Width) / 2f, outH / 2f - 10);
        }
        using MemoryStream ms = new();
        using EncoderParameters ep = new(1);
        ep.Param[0] = new EncoderParameter(Encoder.Quality, 70L);
        bmp.Save(ms, JpegCodec, ep);
        return ms.ToArray();
    }

    /// <summary>
    /// A value of -1 means no frame has been hashed yet, so the first capture is normally encoded.
    /// This value is shared by all callers and is only read or written inside the capture lock.
    /// </summary>
    private static long _ultimoHashPixels = -1;

    /// <summary>
    /// Hash leve dos pixels para detectar "tela inalterada" entre frames.
    /// FNV-1a simplificado, amostrando 1 byte a cada 97.
    /// </summary>
    private static unsafe long HashPixels(Bitmap bmp)
    {
        var rect = new Rectangle(0, 0, bmp.Width, bmp.Height);
        var data = bmp.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
        try
        {
            byte* ptr = (byte*)data.Scan0;
            long total = (long)data.Stride * bmp.Height;
            // Only every 97th byte of the locked buffer feeds the hash, so a change that touches
            // none of the sampled bytes hashes the same and the frame is skipped as unchanged.
            long hash = unchecked((long)14695981039346656037UL);
            // Passo 97 (primo): amostra 1 byte a cada 97.
            for (long i = 0; i < total; i += 97)
            {
                hash ^= ptr[i];
                hash *= unchecked((long)1099511628211UL);
            }
            return hash;
        }
        finally
        {
            bmp.UnlockBits(data);
        }
    }

    /// <summary>
    /// Captura retangular (virtual desktop) da tela, redimensionando se maior que maxWidth.
    /// </summary>
    public static byte[]? CaptureJpeg(int jpegQuality, int maxWidth, out int outW, out int outH, bool force = false)
    {
        // Captura GDI reutilizando bitmaps do pool, sem alocar bitmaps novos a cada frame.
        lock (_captureLock)
        {
            var vb = VirtualBounds;
            // 1) reaproveita bitmap de captura (recria só se o monitor mudou de tamanho)
            if (_bmpPool == null || _bmpPool.Width != vb.Width || _bmpPool.Height != vb.Height)
            {
                _bmpPool?.Dispose();
                _bmpPool = new Bitmap(vb.Width, vb.Height, PixelFormat.Format24bppRgb);
            }
            // This pooled bitmap is overwritten on every call, so it must not be used outside the
            // lock. Callers receive a copied byte array instead.
            Bitmap bmp = _bmpPool;
            using (Graphics g = Graphics.FromImage(bmp))
                g.CopyFromScreen(vb.Left, vb.Top, 0, 0, bmp.Size, CopyPixelOperation.SourceCopy);

            Image image = bmp;
            // 2) downscale via pool compartilhado
            if (maxWidth > 0 && vb.Width > maxWidth)
            {
                // Height keeps the aspect ratio and is truncated. For example, 3840x1080 with
                // maxWidth 1920 gives 1920x540.
                int nh = (int)(vb.Height * (double)maxWidth / vb.Width);
                if (_scaledPool == null || _scaledPool.Width != maxWidth || _scaledPool.Height != nh)
                {
                    _scaledPool?.Dispose();
                    _scaledPool = new Bitmap(maxWidth, nh, PixelFormat.Format24bppRgb);
                }
                using Graphics g2 = Graphics.FromImage(_scaledPool);
                g2.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.Bilinear;
                g2.DrawImage(bmp, 0, 0, maxWidth, nh);
                image = _scaledPool;
            }

            // Cursor do mouse desenhado na imagem (a captura GDI não inclui o cursor).
            DrawCursor(image, vb);

            // Retorna null se a tela (incluindo o cursor) não mudou desde o último frame.
            long novoHash = HashPixels((Bitmap)image);
            if (!force && novoHash == _ultimoHashPixels)
            {
                // The output sizes are still set on the null path, so callers get the current
                // dimensions even when no image is returned.
                outW = image.Width; outH = image.Height;
                return null;
            }
            // The stored hash is updated only when a frame is actually encoded. A forced frame
            // also resets it, so the next unforced call compares against that frame.
            _ultimoHashPixels = novoHash;

            using MemoryStream ms = new();
            using EncoderParameters ep = new(1);
            // Quality is clamped to the range 10 to 100.
            ep.Param[0] = new EncoderParameter(Encoder.Quality, (long)Math.Clamp(jpegQuality, 10, 100));
            image.Save(ms, JpegCodec, ep);
            outW = image.Width; outH = image.Height;
            return ms.ToArray();
        }
    }

    /// <summary>
    /// Desenha o cursor do mouse na imagem. Tenta usar o ícone real (GetCursorInfo +
    /// Icon.FromHandle); cai numa seta desenhada manualmente se isso falhar.
    /// </summary>
    private static void DrawCursor(Image img, Rectangle vb)
    {
        int cx, cy;
        double scaleX;
        IntPtr hCursor;
        try
        {
            // GetCursorInfo requires cbSize to hold the struct size before the call.
            var ci = new CURSORINFO { cbSize = Marshal.SizeOf<CURSORINFO>() };
            if (!GetCursorInfo(out ci) || (ci.flags & CURSOR_SHOWING) == 0) return;
            scaleX = (double)img.Width / vb.Width;
            // The virtual screen origin is negative when a monitor sits left of or above the
            // primary one. With Left -1920, a cursor at x -100 maps to 1820 before scaling.
            cx = (int)((ci.ptScreenPos.x - vb.Left) * scaleX);
            // scaleX is reused for y because the image height was scaled by the same ratio, apart
            // from truncation.
            cy = (int)((ci.ptScreenPos.y - vb.Top) * scaleX);
            hCursor = ci.hCursor;
        }
        catch { return; }
        using Graphics g = Graphics.FromImage(img);
        try
        {
            using Cursor cur = new(hCursor);
            using Icon ico = Icon.FromHandle(hCursor);
            // A minimum of 10 px keeps the cursor visible when the image is heavily downscaled.
            int iw = Math.Max(10, (int)(ico.Width * scaleX));
            int ih = Math.Max(10, (int)(ico.Height * scaleX));
            g.DrawIcon(ico, new Rectangle(cx - (int)(cur.HotSpot.X * scaleX),
                                          cy - (int)(cur.HotSpot.Y * scaleX), iw, ih));
        }
        catch
        {
            // Fallback: seta branca com sombra preta desenhada manualmente.
            int size = Math.Max(12, (int)(16 * scaleX));
            var pts = new Point[]
            {
                new Point(cx, cy), new Point(cx, cy + size),
                new Point(cx + size / 3, cy + size - size / 3),
                new Point(cx + size / 2, cy + size),
                new Point(cx + (int)(size * 0.6), cy + (int)(size * 0.6)),
                new Point(cx + size / 3, cy + size / 2),
                new Point(cx + size / 2, cy + size / 3),
            };
            // The black copy is shifted by 1 px and drawn first, so it shows as a shadow under the
            // white arrow.
            g.FillPolygon(Brushes.Black, pts.Select(p => new Point(p.X + 1, p.Y + 1)).ToArray());
            g.FillPolygon(Brushes.White, pts);
        }
    }
}
