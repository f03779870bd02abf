using System;
using System.IO;

namespace SecureVault.Shared.Services;

// Atomic-write helper so encrypted vault/state files aren't left half-written (or deleted)
// if a write/encrypt step throws or the process dies mid-save.
public static class AtomicFile
{
    public static void WriteAllText(string path, string contents)
    {
        // The null-forgiving operator assumes the path has a directory part; a bare root path
        // would make GetDirectoryName return null.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var tmp = $"{path}.tmp.{Guid.NewGuid():N}";
        File.WriteAllText(tmp, contents);
        // Writing to a uniquely named temp file first and then moving it over the target means a
        // failed write leaves the old file intact; the GUID suffix keeps concurrent saves from
        // sharing a temp file.
        File.Move(tmp, path, overwrite: true);
    }

    public static void WriteAllBytes(string path, byte[] bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var tmp = $"{path}.tmp.{Guid.NewGuid():N}";
        File.WriteAllBytes(tmp, bytes);
        File.Move(tmp, path, overwrite: true);
    }
}
