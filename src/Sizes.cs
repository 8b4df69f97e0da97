namespace Nail.WinUI;

/// <summary>
/// Spelling out message and attachment sizes in bytes, kB, MB or GB, in steps of 1024, with one
/// decimal below 100.
/// </summary>
internal static class Sizes
{
    internal static string Readable(long bytes)
    {
        // Negative sizes show as 0 bytes.
        if (bytes < 1024)
            return $"{Math.Max(bytes, 0)} bytes";

        double value = bytes;
        string[] units = ["kB", "MB", "GB"];
        int unit = -1;

        while (value >= 1024 && unit < units.Length - 1)
        {
            value /= 1024;
            unit++;
        }

        // 1536 gives "1.5 kB" and 150000 gives "146 kB". Sizes past GB stay in GB.
        return value >= 100 || unit < 0 ? $"{Math.Round(value)} {units[Math.Max(unit, 0)]}" : $"{value:0.#} {units[unit]}";
    }
}
