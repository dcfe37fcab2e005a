/*
 * Tests for the ffmpeg side of TranscriptionEngine and FfmpegOutput. The async tests run the real
 * ffmpeg on files made in a fresh temp folder: a generated tone, a text file posing as a video,
 * random bytes and a cancelled token. The sync tests feed sample ffmpeg output lines straight to
 * the parsers. Each test gets its own folder from the constructor, and Dispose deletes it with
 * everything in it.
 */
namespace SpeechTranscriberWPF.Tests;

public sealed class FfmpegTests : IDisposable
{
    private readonly string _dir = Helpers.TempDir();
    private string Wav => Path.Combine(_dir, "out.wav");

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public async Task ConvertToWav_makes_16_kHz_mono_16_bit_wav_and_reports_progress()
    {
        var reports = new List<double>();

        // SyncProgress records each report before the await resumes, so reports[^1] is the last
        // one sent.
        var duration = await TranscriptionEngine.ConvertToWavAsync(Helpers.Tone(_dir), Wav,
            new SyncProgress<double>(reports.Add), CancellationToken.None);

        // A canonical WAV header is 44 bytes, and the first 36 hold every field checked below.
        var head = File.ReadAllBytes(Wav)[..36];
        Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(head, 0, 4));
        // Offset 22 is the channel count, 24 the sample rate and 34 the bits per sample in the
        // RIFF fmt chunk.
        Assert.Equal(1, BitConverter.ToInt16(head, 22));
        Assert.Equal(16000, BitConverter.ToInt32(head, 24));
        Assert.Equal(16, BitConverter.ToInt16(head, 34));
        // The returned duration is nullable; the tone is 3 s, so the band allows for MP3 padding.
        Assert.InRange(duration!.Value.TotalSeconds, 2.9, 3.1);
        // ffmpeg's last time= is 3.00 s of the MP3's 3.03 s, so the last report is about 1.
        Assert.InRange(reports[^1], 0.98, 1);
    }

    [Fact]
    public async Task ConvertToWav_of_a_file_without_audio_throws_NoAudioException()
    {
        var mkv = Path.Combine(_dir, "clip.mkv");
        // The file holds only subtitle-style text, so no audio stream can be found, and the engine
        // must report that as NoAudioException.
        File.WriteAllText(mkv, "1\n00:00:00,000 --> 00:00:01,000\nHello\n\n2\n00:00:01,000 --> 00:00:02,000\nWorld\n");

        await Assert.ThrowsAsync<NoAudioException>(() =>
            TranscriptionEngine.ConvertToWavAsync(mkv, Wav, null, CancellationToken.None));
    }

    [Fact]
    public async Task ConvertToWav_of_an_unreadable_file_throws_with_ffmpegs_short_reason()
    {
        var mp3 = Path.Combine(_dir, "noise.mp3");
        var bytes = new byte[5000];
        // A fixed seed makes the 5000 "MP3" bytes the same on every run, so ffmpeg fails the same
        // way each time.
        new Random(3).NextBytes(bytes);
        File.WriteAllBytes(mp3, bytes);

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            TranscriptionEngine.ConvertToWavAsync(mp3, Wav, null, CancellationToken.None));

        // The message is ffmpeg's reason with its bracketed tag removed, as ShortError produces
        // it.
        Assert.Equal("Error opening input files: Invalid argument", ex.Message);
    }

    [Fact]
    public async Task ConvertToWav_with_a_cancelled_token_throws_OperationCanceledException()
    {
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            TranscriptionEngine.ConvertToWavAsync(Helpers.Tone(_dir), Wav, null, new CancellationToken(true)));
    }

    [Fact]
    public void Duration_and_time_are_read_from_ffmpeg_lines()
    {
        // "00:02:00.05" is 2 min + 0.05 s = 120.05 s; a Duration of N/A gives null rather than
        // zero.
        Assert.Equal(TimeSpan.FromSeconds(120.05), FfmpegOutput.ParseDuration("  Duration: 00:02:00.05, start: 0.000000, bitrate: 128 kb/s"));
        Assert.Null(FfmpegOutput.ParseDuration("  Duration: N/A, bitrate: N/A"));
        Assert.Equal(TimeSpan.FromSeconds(3), FfmpegOutput.ParseTime("size=      94KiB time=00:00:03.00 bitrate= 256.2kbits/s speed= 525x"));
        // A progress line with time=N/A, or a line with no time= at all, gives null.
        Assert.Null(FfmpegOutput.ParseTime("size=       0KiB time=N/A bitrate=N/A speed=N/A"));
        Assert.Null(FfmpegOutput.ParseTime("  Stream #0:0: Audio: mp3 (mp3float), 44100 Hz, mono, fltp, 64 kb/s"));
    }

    [Fact]
    public void ShortError_is_the_last_line_without_its_tag_and_fits_the_status_line()
    {
        // Trailing blank lines are skipped, the last real line is taken, and its "[in#0 @ …]"
        // prefix is cut off.
        Assert.Equal("Error opening input: Invalid data found when processing input",
            FfmpegOutput.ShortError("Input #0\n[in#0 @ 0x5581c0a0] Error opening input: Invalid data found when processing input\n\n"));
        // An unbroken 500-character message is cut to at most 120 characters.
        Assert.True(FfmpegOutput.ShortError(new string('x', 500)).Length <= 120);
    }
}
