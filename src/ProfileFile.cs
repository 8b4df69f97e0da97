using System.Text;

namespace Nail.WinUI;

/// <summary>The small fixed ways a profile file is recognised.</summary>
internal static class ProfileFile
{
    /// <summary>The save dialog's suggestion for the file's extension.</summary>
    internal const string Extension = ".nailprofile";

    /// <summary>What the file dialogs call this kind of file.</summary>
    internal const string Kind = "Nail profile";

    /// <summary>A default file name, dated.</summary>
    internal static string SuggestedName() =>
        $"nail-profile-{DateTime.Now:yyyy-MM-dd}";

    /// <summary>The text as UTF-8, with no byte-order mark in front of it.</summary>
    internal static byte[] Bytes(string data) => Encoding.UTF8.GetBytes(data);

    /// <summary>What was read back out of a file: sealed bytes as Base64, or
    /// anything else as trimmed text.<br/>
    /// A file saved with Notepad, or one that crossed a chat, sometimes has a
    /// UTF-8 byte-order mark in front of it; that is taken off first.</summary>
    internal static string Payload(byte[] raw)
    {
        // EF BB BF is the UTF-8 byte-order mark. When it is present, everything after it starts at
        // index 3.
        var start = raw.Length >= 3 && raw[0] == 0xEF && raw[1] == 0xBB && raw[2] == 0xBF ? 3 : 0;

        // The magic is looked for after any mark, and only those bytes are encoded or decoded.
        return Sealed(raw, start)
            ? Convert.ToBase64String(raw, start, raw.Length - start)
            : Encoding.UTF8.GetString(raw, start, raw.Length - start).Trim();
    }

    private static bool Sealed(byte[] raw, int start)
    {
        // A file shorter than the magic is read as text.
        if (raw.Length - start < Magic.Length) return false;

        for (var at = 0; at < Magic.Length; at++)
            if (raw[start + at] != Magic[at]) return false;

        return true;
    }

    private static readonly byte[] Magic =
        Encoding.ASCII.GetBytes("NAILPROF");
}
