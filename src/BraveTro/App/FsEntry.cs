namespace BraveTro.App;

/// <summary>Uma entrada da listagem remota (FileList).</summary>
public record FsEntry(string Name, bool IsDir, long Size, DateTime Mtime);
