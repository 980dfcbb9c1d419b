namespace DalneTec.Shared;

/// <summary>
/// Keeps paths from manifests and settings inside the folder they are meant for.
/// </summary>
public static class SafePath
{
    /// <summary>A plain relative path with '/' separators, returned as it is; anything else throws.</summary>
    public static string Relative(string path)
    {
        if (string.IsNullOrEmpty(path) || Path.IsPathRooted(path) || path.IndexOfAny(['\\', ':', '\0']) >= 0 || path.Split('/').Any(s => s is "" or "." or ".."))
            throw new InvalidDataException("Unsafe path: " + path);
        return path;
    }

    public static string Under(string root, string relative) => Path.GetFullPath(Path.Combine(root, Relative(relative)));

    /// <summary>Throws when the path, or an existing folder above it, is a symbolic link or other reparse point.</summary>
    public static void AssertNoLinks(string path)
    {
        for (var current = Path.GetFullPath(path); current is not null; current = Path.GetDirectoryName(current))
        {
            var info = new FileInfo(current);
            if (info.LinkTarget is not null || (info.Exists || Directory.Exists(current)) && info.Attributes.HasFlag(FileAttributes.ReparsePoint))
                throw new IOException("Links are not allowed: " + current);
        }
    }
}
