using System.IO;

namespace SpeechTranscriberWPF;

/// <summary>The media files the app accepts, and the sizes, times and paths it shows for them.</summary>
public static class SpeechFiles
{
    /// <summary>Each with its leading dot: the types the drop hint names, then other common ones ffmpeg reads.</summary>
    public static readonly string[] Extensions =
        { ".mp3", ".wav", ".m4a", ".flac", ".ogg", ".mp4", ".mov", ".mkv", ".opus", ".aac", ".wma", ".webm", ".avi" };

    public static bool IsSupported(string path) =>
        Extensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    /// <summary>Decimal units like the model labels: 147,951,465 bytes is "148 MB"; from 1,000 MB on, GB with one decimal.</summary>
    public static string Size(long bytes)
    {
        double mb = Math.Round(bytes / 1e6);
        return mb < 1000 ? $"{mb:0} MB" : $"{bytes / 1e9:0.0} GB";
    }

    /// <summary>The time left; null at 1 or more, and while it is too early to tell (under 3 s or 1 % done).</summary>
    public static TimeSpan? Eta(TimeSpan elapsed, double fraction) =>
        fraction < 0.01 || fraction >= 1 || elapsed < TimeSpan.FromSeconds(3)
            ? null
            : elapsed * ((1 - fraction) / fraction);

    /// <summary>Beside the input, same name, the new extension: interview.mp3 gives interview.txt.</summary>
    public static string OutputPath(string input, string ext) => Path.ChangeExtension(input, ext);
}

/// <summary>settings.dat: one key=value a line.</summary>
public static class SpeechSettings
{
    /// <summary>A missing or unreadable file gives an empty dictionary.</summary>
    public static Dictionary<string, string> Load(string path)
    {
        var values = new Dictionary<string, string>();
        try
        {
            foreach (var line in File.ReadLines(path))
            {
                int eq = line.IndexOf('=');
                if (eq > 0) values[line[..eq]] = line[(eq + 1)..];
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        return values;
    }

    /// <summary>"1" is true, "0" false, anything else the default.</summary>
    public static bool Flag(IReadOnlyDictionary<string, string> values, string key, bool defaultValue = false) =>
        values.GetValueOrDefault(key) switch { "1" => true, "0" => false, _ => defaultValue };

    public static void Save(string path, IReadOnlyDictionary<string, string> values)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllLines(path, values.Select(kv => $"{kv.Key}={kv.Value}"));
    }
}
