namespace RalriNor.Core.Storage;

/// <summary>File I/O behind the storage layer, with atomic writes so a crash mid-save can't corrupt a file.</summary>
public static class Files
{
    public static bool Exists(string path) => File.Exists(path);

    public static string? ReadText(string path)
    {
        // Only I/O and access errors map to null; other exceptions still reach the caller.
        try { return File.ReadAllText(path); }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    public static byte[]? ReadBytes(string path)
    {
        try { return File.ReadAllBytes(path); }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    /// <summary>Writes via a temp file then renames, so readers never see a half-written file.</summary>
    public static bool WriteText(string path, string text)
    {
        try
        {
            // The temp file sits beside the target so the rename stays within one directory.
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, text);
            // Replacing the file by a rename means a reader sees either the old content or the new
            // content.
            File.Move(tmp, path, overwrite: true);
            return true;
        }
        catch (Exception) { return false; }
    }

    /// <inheritdoc cref="WriteText"/>
    public static bool WriteBytes(string path, byte[] bytes)
    {
        try
        {
            var tmp = path + ".tmp";
            File.WriteAllBytes(tmp, bytes);
            File.Move(tmp, path, overwrite: true);
            return true;
        }
        catch (Exception) { return false; }
    }

    /// <summary>Removes the file if present; missing files and I/O errors are both ignored.</summary>
    public static void Delete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception) { }
    }
}
