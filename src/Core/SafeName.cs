namespace SelnoMex.Core;

/// <summary>أسماء ملفات ومجلدات صالحة في Windows من أسماء يرسلها الهاتف.</summary>
public static class SafeName
{
    public static string File(string? name) => Clean(name, "ملف");

    public static string Folder(string? name) => Clean(name, "جهاز");

    private static string Clean(string? name, string fallback)
    {
        var s = name ?? "";
        // Only the last segment is kept, whichever separator the sender used, so no name can
        // climb out of the folder it is written to (Linux too treats '\' as a plain character).
        s = s[(s.LastIndexOfAny(['/', '\\']) + 1)..];
        s = new string(s.Select(ch => ch < 32 || "<>:\"/\\|?*".Contains(ch) ? '_' : ch).ToArray());
        // Windows drops trailing dots and spaces itself; leading dots would hide the file.
        s = s.Trim(' ', '.');
        return s.Length == 0 ? fallback : s;
    }

    /// <summary>The first free path: name, then "name (2).ext", "name (3).ext".</summary>
    public static string Unique(string folder, string name)
    {
        var path = Path.Combine(folder, name);
        var stem = Path.GetFileNameWithoutExtension(name);
        var ext = Path.GetExtension(name);
        for (var n = 2; System.IO.File.Exists(path) || Directory.Exists(path); n++)
            path = Path.Combine(folder, $"{stem} ({n}){ext}");
        return path;
    }
}
