/*
 * Tests for SpeechSettings storage and the SpeechFiles and ModelInfo helpers used around it. They
 * cover a save and load round trip, the defaults from a missing file, extension filtering, ETA
 * estimates, size labels and output paths. Only the settings tests touch the disk.
 */
namespace SpeechTranscriberWPF.Tests;

public sealed class FilesTests
{
    [Fact]
    public void Settings_are_saved_and_loaded_back()
    {
        var dir = Helpers.TempDir();
        try
        {
            var path = Path.Combine(dir, "new", "settings.dat");
            // The "new" folder does not exist yet, so Save must create the folders on the path.
            SpeechSettings.Save(path, new Dictionary<string, string> { ["dark"] = "1", ["model"] = "Small", ["speech"] = "sk", ["txt"] = "0" });

            var v = SpeechSettings.Load(path);

            Assert.True(SpeechSettings.Flag(v, "dark"));
            Assert.Equal("Small", v["model"]);
            Assert.Equal("sk", v["speech"]);
            // The stored "0" wins over the default of true that Flag is given.
            Assert.False(SpeechSettings.Flag(v, "txt", true));
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void A_missing_settings_file_gives_the_defaults()
    {
        // A random folder name guarantees the file is absent, so Load returns an empty map instead
        // of throwing.
        var v = SpeechSettings.Load(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "settings.dat"));

        Assert.Empty(v);
        Assert.True(SpeechSettings.Flag(v, "txt", true));
        Assert.False(SpeechSettings.Flag(v, "srt"));
        // A missing "model" key gives null, which Parse turns into Base.
        Assert.Equal(ModelKind.Base, ModelInfo.Parse(v.GetValueOrDefault("model")));
    }

    [Fact]
    public void IsSupported_takes_the_listed_types_in_any_case()
    {
        var paths = new[] { "a.MP3", "b.mkv", "c.Opus", "d.docx", "README", "e.mp3.txt" };
        // Only the final extension counts, in any case: "README" has none, and "e.mp3.txt" ends in
        // .txt.
        Assert.Equal(new[] { "a.MP3", "b.mkv", "c.Opus" }, paths.Where(SpeechFiles.IsSupported));
    }

    [Fact]
    public void Eta_is_the_time_left_once_it_can_be_told()
    {
        // After 10 s at 25% done, the total is 40 s, so 30 s remain; too little progress, finished
        // work, or too short a run gives null.
        Assert.Equal(TimeSpan.FromSeconds(30), SpeechFiles.Eta(TimeSpan.FromSeconds(10), 0.25));
        Assert.Null(SpeechFiles.Eta(TimeSpan.FromSeconds(10), 0.005));
        Assert.Null(SpeechFiles.Eta(TimeSpan.FromSeconds(10), 1));
        Assert.Null(SpeechFiles.Eta(TimeSpan.FromSeconds(2), 0.5));
    }

    [Fact]
    public void Size_of_the_models_matches_their_labels()
    {
        // All lists one entry per ModelKind, in the enum's order.
        Assert.Equal(Enum.GetValues<ModelKind>(), ModelInfo.All.Select(m => m.Kind));
        Assert.Equal(new[] { "78 MB", "148 MB", "488 MB", "574 MB" }, ModelInfo.All.Select(m => SpeechFiles.Size(m.Bytes)));
        Assert.Equal("0 MB", SpeechFiles.Size(0));
    }

    [Fact]
    public void OutputPath_is_beside_the_input_with_the_new_extension()
    {
        var input = Path.Combine("home", "interview.mp3");
        Assert.Equal(Path.Combine("home", "interview.srt"), SpeechFiles.OutputPath(input, ".srt"));
    }
}
