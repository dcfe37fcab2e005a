/*
 * Tests for recognition and transcript output. RecognitionFixture builds, once per class, a
 * scripted model from make_tiny_ggml.py at the Tiny model's path and a WAV converted from the
 * ffmpeg tone. RecognitionTests run TranscribeAsync against them. TranscriptTests check
 * Transcript's cleaning and its SRT, VTT, plain-text and timestamped output, without the engine.
 */
using System.Text;

namespace SpeechTranscriberWPF.Tests;

/// <summary>A scripted model from make_tiny_ggml.py at the Tiny model's path, and a converted tone.</summary>
public sealed class RecognitionFixture : IDisposable
{
    public string Dir { get; } = Helpers.TempDir();
    public string Wav { get; }

    public RecognitionFixture()
    {
        // The override must be set before ModelPath, so the model lands in the fixture's folder.
        TranscriptionEngine.ModelsDirOverride = Dir;
        Helpers.MakeModel(TranscriptionEngine.ModelPath(ModelInfo.Of(ModelKind.Tiny)));
        Wav = Path.Combine(Dir, "clip.wav");
        // Constructors cannot await, so the conversion is waited on synchronously.
        TranscriptionEngine.ConvertToWavAsync(Helpers.Tone(Dir), Wav, null, CancellationToken.None).GetAwaiter().GetResult();
    }

    public void Dispose()
    {
        TranscriptionEngine.ModelsDirOverride = null;
        Directory.Delete(Dir, true);
    }
}

/// <summary>
/// This shares the "models dir" collection, so ModelTests cannot change the override while these
/// tests run.
/// </summary>
[Collection("models dir")]
public sealed class RecognitionTests(RecognitionFixture fx) : IClassFixture<RecognitionFixture>
{
    private static readonly ModelInfo Tiny = ModelInfo.Of(ModelKind.Tiny);

    [Theory]
    [InlineData("auto", false, "en")]
    [InlineData("de", false, "de")]
    [InlineData("auto", true, "en")]
    public async Task TranscribeAsync_gives_the_cleaned_segments_and_the_language(string lang, bool translate, string expected)
    {
        // The override is set again per test, because ModelTests in the same collection reset it
        // to null in Dispose.
        TranscriptionEngine.ModelsDirOverride = fx.Dir;
        var live = new List<Segment>();

        // live.Add collects segments as they are produced, in addition to the final result.
        var result = await TranscriptionEngine.TranscribeAsync(fx.Wav, Tiny, lang, translate, live.Add, null, CancellationToken.None);

        Assert.Equal(new Segment(TimeSpan.Zero, TimeSpan.FromSeconds(2), "Hello world."), Assert.Single(result.Segments));
        Assert.NotEmpty(live);
        // A forced "de" is reported as is; "auto" detects "en" whether or not translation is on.
        Assert.Equal(expected, result.Language);
    }

    [Fact]
    public async Task TranscribeAsync_with_a_cancelled_token_throws_OperationCanceledException()
    {
        TranscriptionEngine.ModelsDirOverride = fx.Dir;
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            TranscriptionEngine.TranscribeAsync(fx.Wav, Tiny, "auto", false, null, null, new CancellationToken(true)));
    }
}

public sealed class TranscriptTests
{
    /// <summary>
    /// The Slovak diacritics check that UTF-8 text survives writing and reading.
    /// </summary>
    private static readonly Segment[] Two =
    {
        new(TimeSpan.FromSeconds(1.5), TimeSpan.FromSeconds(4), "Dobrý deň."),
        new(TimeSpan.FromSeconds(4), TimeSpan.FromMilliseconds(6250), "Ako sa máte?"),
    };

    [Fact]
    public void Write_saves_srt_and_vtt_with_a_bom_and_txt_without()
    {
        var dir = Helpers.TempDir();
        try
        {
            var srt = Path.Combine(dir, "a.srt");
            var vtt = Path.Combine(dir, "a.vtt");
            var txt = Path.Combine(dir, "a.txt");
            Transcript.Write(srt, Transcript.ToSrt(Two), true);
            Transcript.Write(vtt, Transcript.ToVtt(Two), true);
            Transcript.Write(txt, Transcript.ToPlainText(Two), false);

            // SRT numbers each cue and uses a comma before milliseconds, while VTT starts with
            // WEBVTT and uses a dot; both end with a blank line and begin with a BOM.
            Assert.Equal("\uFEFF1\n00:00:01,500 --> 00:00:04,000\nDobrý deň.\n\n2\n00:00:04,000 --> 00:00:06,250\nAko sa máte?\n\n",
                Read(srt));
            Assert.Equal("\uFEFFWEBVTT\n\n00:00:01.500 --> 00:00:04.000\nDobrý deň.\n\n00:00:04.000 --> 00:00:06.250\nAko sa máte?\n\n",
                Read(vtt));
            Assert.Equal("Dobrý deň. Ako sa máte?", Read(txt));
        }
        finally { Directory.Delete(dir, true); }

        // Raw bytes decoded without dropping a byte-order mark.
        static string Read(string path) => new UTF8Encoding(false).GetString(File.ReadAllBytes(path)).ReplaceLineEndings("\n");
    }

    [Fact]
    public void Clean_trims_and_drops_empty_and_tag_only_segments()
    {
        // Segments that are empty or only bracketed or parenthesised tags are dropped, while a tag
        // inside real text is kept and the text is trimmed.
        var raw = new[] { " [BLANK_AUDIO]", "(music)", "  ", " Hello [laughs] there. ", "[Music] (applause)" }
            .Select(t => new Segment(TimeSpan.Zero, TimeSpan.FromSeconds(1), t));

        Assert.Equal(new[] { "Hello [laughs] there." }, Transcript.Clean(raw).Select(s => s.Text));
    }

    [Fact]
    public void Plain_text_joins_by_spaces_and_the_timestamped_view_has_a_line_each()
    {
        Assert.Equal("Dobrý deň. Ako sa máte?", Transcript.ToPlainText(Two));
        // The timestamped view shows whole seconds: a start of 1.5 s prints as 00:00:01.
        Assert.Equal("[00:00:01] Dobrý deň.\n[00:00:04] Ako sa máte?", Transcript.ToTimestamped(Two).ReplaceLineEndings("\n"));
    }

    [Fact]
    public void Srt_times_pass_one_hour()
    {
        // The end is 1 day 2 h, which SRT must print as 26 hours rather than wrapping at 24; the
        // start is 1 h 2 min 3 s 45 ms.
        var late = new Segment(new TimeSpan(0, 1, 2, 3, 45), new TimeSpan(1, 2, 0, 0, 0), "Late.");
        Assert.Contains("01:02:03,045 --> 26:00:00,000", Transcript.ToSrt(new[] { late }));
    }
}
