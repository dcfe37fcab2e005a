using System.Globalization;
using System.Text.RegularExpressions;

namespace SpeechTranscriberWPF;

/// <summary>Reads the lines that ffmpeg writes to stderr while it converts a file.</summary>
public static partial class FfmpegOutput
{
    /// <summary>Longest reason shown in the status line.</summary>
    private const int MaxError = 120;

    [GeneratedRegex(@"Duration:\s*(\d+):(\d{2}):(\d{2}(?:\.\d+)?)")]
    private static partial Regex DurationRx();

    [GeneratedRegex(@"time=\s*(\d+):(\d{2}):(\d{2}(?:\.\d+)?)")]
    private static partial Regex TimeRx();

    [GeneratedRegex(@"^\[[^\]]* @ 0x[0-9a-fA-F]+\]\s*")]
    private static partial Regex TagRx();

    /// <summary>"  Duration: 00:02:00.05, start: …" gives 2 min 0.05 s; "Duration: N/A" gives null.</summary>
    public static TimeSpan? ParseDuration(string line) => Clock(DurationRx().Match(line));

    /// <summary>"size=  94KiB time=00:00:03.00 bitrate=…" gives 3 s; "time=N/A" gives null.</summary>
    public static TimeSpan? ParseTime(string line) => Clock(TimeRx().Match(line));

    /// <summary>hh:mm:ss.ff, where the hours may pass 23.</summary>
    private static TimeSpan? Clock(Match m) => m.Success
        ? TimeSpan.FromHours(int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture))
          + TimeSpan.FromMinutes(int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture))
          + TimeSpan.FromSeconds(double.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture))
        : null;

    /// <summary>ffmpeg 7 says "Stream map '0:a:0' matches no streams." for an input with no audio.</summary>
    public static bool NoAudio(string text) => text.Contains("Stream map '0:a:0' matches no streams", StringComparison.Ordinal);

    /// <summary>The last non-empty line, without its "[name @ 0x…]" tag, cut to fit the status line.</summary>
    public static string ShortError(string text)
    {
        var last = text.Split('\n').Select(l => l.Trim()).LastOrDefault(l => l.Length > 0) ?? "";
        last = TagRx().Replace(last, "");
        return last.Length <= MaxError ? last : last[..(MaxError - 1)] + "…";
    }
}

/// <summary>The input has no audio stream to convert.</summary>
public sealed class NoAudioException() : Exception("The file has no audio track.");
