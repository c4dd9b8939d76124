namespace DriveArchiverGui.Core;

/// <summary>
/// Human-readable byte sizes. Binary units (KiB/MiB/GiB — what tools
/// mean by the letter) — unambiguity over marketing.
/// </summary>
public static class ByteFormat
{
    private static readonly string[] Units = ["B", "KiB", "MiB", "GiB", "TiB", "PiB", "EiB"];

    public static string Human(ulong bytes)
    {
        var value = (double)bytes;
        int unit = 0;
        // Stops at EiB: ulong max is about 16 EiB, so the loop can never run past the table.
        while (value >= 1024 && unit + 1 < Units.Length)
        {
            value /= 1024;
            unit++;
        }

        // Whole bytes get no decimals; e.g. 1536 gives "1.50 KiB", 1023 gives "1023 B".
        return unit == 0 ? $"{value:0} {Units[unit]}" : $"{value:0.00} {Units[unit]}";
    }

    /// <summary>"12.00 MiB/s". Zero or negative (nothing measured yet) reads as
    /// "—" rather than a misleading "0 B/s".</summary>
    public static string HumanRate(double bytesPerSecond)
        => bytesPerSecond <= 0 ? "—" : Human((ulong)bytesPerSecond) + "/s";
}
