namespace SecureVault.Shared.Tuples;

public static class PlatformHelper
{
    /// <summary>
    /// Marks a file hidden on Windows; elsewhere it does nothing. Best-effort: the file is already
    /// written, so a failure is ignored, and ReadOnly is never set, since the next save replaces it.
    /// </summary>
    public static void HidePath(string path)
    {
        if (!OperatingSystem.IsWindows()) return;
        try { File.SetAttributes(path, File.GetAttributes(path) | FileAttributes.Hidden); }
        catch { }
    }
}
