using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace SpeechTranscriberWPF;

/// <summary>One recognised stretch of speech.</summary>
public sealed record Segment(TimeSpan Start, TimeSpan End, string Text);

/// <summary>The cleaned segments of a file and its language: the detected one, or the one asked for.</summary>
public sealed record TranscribeResult(IReadOnlyList<Segment> Segments, string? Language);

/// <summary>The text forms of a transcript: plain, timestamped, SRT and VTT.</summary>
public static partial class Transcript
{
    private static readonly string NL = Environment.NewLine;

    /// <summary>What Whisper writes for silence or noise, such as "[BLANK_AUDIO]" or "(music)".</summary>
    [GeneratedRegex(@"^(\s*(\[[^\]]*\]|\([^)]*\)))+\s*$")]
    private static partial Regex TagOnlyRx();

    /// <summary>Each text trimmed; empty and tag-only segments dropped.</summary>
    public static List<Segment> Clean(IEnumerable<Segment> raw) => raw
        .Select(s => s with { Text = s.Text.Trim() })
        .Where(s => s.Text.Length > 0 && !TagOnlyRx().IsMatch(s.Text))
        .ToList();

    /// <summary>The same form that MainWindow.OnLive builds live: trimmed texts joined by single spaces.</summary>
    public static string ToPlainText(IEnumerable<Segment> segments) =>
        string.Join(" ", segments.Select(s => s.Text.Trim()));

    public static string ToTimestamped(IEnumerable<Segment> segments) =>
        string.Join(NL, segments.Select(s => $"[{Clock(s.Start)}] {s.Text.Trim()}"));

    /// <summary>SubRip cues numbered from 1: hh:mm:ss,mmm --> hh:mm:ss,mmm, the text, a blank line.</summary>
    public static string ToSrt(IEnumerable<Segment> segments) =>
        string.Concat(segments.Select((s, i) => $"{i + 1}{NL}{Cue(s, ',')}"));

    /// <summary>WEBVTT, a blank line, then cues hh:mm:ss.mmm --> hh:mm:ss.mmm, the text, a blank line.</summary>
    public static string ToVtt(IEnumerable<Segment> segments) =>
        "WEBVTT" + NL + NL + string.Concat(segments.Select(s => Cue(s, '.')));

    private static string Cue(Segment s, char decimalSeparator) =>
        $"{Clock(s.Start)}{decimalSeparator}{s.Start.Milliseconds:000} --> {Clock(s.End)}{decimalSeparator}{s.End.Milliseconds:000}{NL}{s.Text.Trim()}{NL}{NL}";

    private static string Clock(TimeSpan t) => $"{(int)t.TotalHours:00}:{t.Minutes:00}:{t.Seconds:00}";

    /// <summary>
    /// UTF-8; subtitles get a byte-order mark so that players which guess the code page read the
    /// diacritics right, TXT does not.
    /// </summary>
    public static void Write(string path, string text, bool subtitles) =>
        File.WriteAllText(path, text, new UTF8Encoding(encoderShouldEmitUTF8Identifier: subtitles));
}
