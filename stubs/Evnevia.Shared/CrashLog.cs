// Stand-in for the maker's shared library Evnevia.Shared, which no package registry serves: only the member the app calls.
using System.IO;

namespace Evnevia.Shared;

public static class CrashLog
{
    /// <summary>
    /// Appends a dated entry with the place and the exception's full text to crash.log in the app's
    /// data folder (%AppData%\SpeechTranscriber); never throws.
    /// </summary>
    public static void Write(string place, Exception ex)
    {
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SpeechTranscriber");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "crash.log"),
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{place}]{Environment.NewLine}{ex}{Environment.NewLine}{Environment.NewLine}");
        }
        catch { }
    }
}
