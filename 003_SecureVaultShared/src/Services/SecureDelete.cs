/*
 * Overwrites files with zero bytes before deleting them, for one file or a whole directory tree,
 * and reports any failure as false instead of throwing.
 */
namespace SecureVault.Shared.Services;

public static class SecureDelete
{
    /// <summary>Overwrites the file's contents with zeros before deleting it.</summary>
    public static bool Wipe(string path)
    {
        // A missing file counts as already wiped.
        if (!File.Exists(path)) return true;
        try
        {
            var zeros = new byte[4096];
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Write))
            {
                long written = 0;
                // Writes whole 4096-byte blocks, so a 5000-byte file takes two writes and reaches
                // 8192 bytes before deletion, while an empty file gets no writes at all.
                while (written < stream.Length)
                {
                    stream.Write(zeros);
                    written += zeros.Length;
                }
            }
            File.Delete(path);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Wipes every file under a directory (recursively) before removing it.</summary>
    public static bool WipeDirectory(string dir)
    {
        if (!Directory.Exists(dir)) return true;
        bool allOk = true;
        foreach (var path in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
        {
            if (!Wipe(path)) allOk = false;
        }
        // Runs only after every file has been tried, so one failed wipe does not stop the rest
        // from being wiped.
        try { Directory.Delete(dir, recursive: true); } catch { allOk = false; }
        return allOk;
    }
}
