using System.IO;
using System.Text;

namespace BraveTro.Shared;

/// <summary>Tipo de cada mensagem da sessão: o primeiro byte da mensagem.</summary>
public enum Msg : byte
{
    ViewerHello = 1, HostHello, Error, Frame, QualityReq,
    InputMouseMove, InputMouseButton, InputMouseWheel, InputKey,
    ListDir, FileList, Mkdir, Delete, Rename, OpResult,
    FileGet, FilePut, FileBegin, FileData, FileEnd,
    SetClipboard, GetClipboard, ClipText
}

/// <summary>Monta e lê mensagens: [byte tipo][campos do BinaryWriter, strings em UTF-8].</summary>
public static class MsgBuilder
{
    public static byte[] Build(Msg type, Action<BinaryWriter>? write)
    {
        using var ms = new MemoryStream();
        using (var w = new BinaryWriter(ms, Encoding.UTF8))
        {
            w.Write((byte)type);
            write?.Invoke(w);
        }
        return ms.ToArray();
    }

    /// <summary>The reader stands just past the type byte; payload is the stream under it.</summary>
    public static (Msg, BinaryReader) Parse(byte[] msg, out MemoryStream payload)
    {
        payload = new MemoryStream(msg, 1, msg.Length - 1, false);
        return ((Msg)msg[0], new BinaryReader(payload, Encoding.UTF8));
    }
}
