/*
 * Tests for model download, resume, delete and completeness checks against LocalServer. Each test
 * points TranscriptionEngine.ModelsDirOverride at its own temp folder in the constructor and
 * clears it in Dispose. The "models dir" collection keeps these tests from running alongside the
 * others that set that static. Bodies are 300 kB of seeded random data with the model magic in
 * front, and their SHA-256 is what the download must match.
 */
using System.Security.Cryptography;

namespace SpeechTranscriberWPF.Tests;

[Collection("models dir")]
public sealed class ModelTests : IDisposable
{
    private readonly string _dir = Helpers.TempDir();

    /// <summary>
    /// xUnit makes a new instance per test, so every test starts with an empty models folder.
    /// </summary>
    public ModelTests() => TranscriptionEngine.ModelsDirOverride = _dir;

    public void Dispose()
    {
        TranscriptionEngine.ModelsDirOverride = null;
        Directory.Delete(_dir, true);
    }

    /// <summary>300 kB that begin with whisper.cpp's model magic.</summary>
    private static byte[] Body()
    {
        var b = new byte[300_000];
        // Seed 7 gives the same body on every call, so separate Body() calls produce identical
        // bytes.
        new Random(7).NextBytes(b);
        new byte[] { 0x6c, 0x6d, 0x67, 0x67 }.CopyTo(b, 0);
        return b;
    }

    /// <summary>
    /// Without an explicit hash, the expected SHA-256 is the body's own, in lowercase hex.
    /// </summary>
    private static ModelInfo Info(byte[] body, string url, string? sha256 = null) =>
        new(ModelKind.Tiny, "test-model.bin", url, body.Length, sha256 ?? Convert.ToHexString(SHA256.HashData(body)).ToLowerInvariant());

    [Fact]
    public async Task Download_puts_a_verified_model_at_ModelPath()
    {
        var body = Body();
        using var server = new LocalServer(body);
        var m = Info(body, server.Url);
        var reports = new List<(long, long)>();

        await TranscriptionEngine.DownloadModelAsync(m, new SyncProgress<(long, long)>(reports.Add), CancellationToken.None);

        var path = TranscriptionEngine.ModelPath(m);
        Assert.Equal(body, File.ReadAllBytes(path));
        Assert.True(TranscriptionEngine.IsModelReady(m));
        Assert.False(File.Exists(path + ".part"));
        // The final progress report is (received, total) with both equal to the body length.
        Assert.Equal((body.Length, body.Length), reports[^1]);
    }

    [Fact]
    public async Task Download_with_a_different_hash_fails_and_leaves_no_file()
    {
        var body = Body();
        using var server = new LocalServer(body);
        // A hash that can never match the body's must make the download fail after the bytes have
        // arrived.
        var m = Info(body, server.Url, new string('0', 64));

        await Assert.ThrowsAsync<ModelDownloadException>(() => TranscriptionEngine.DownloadModelAsync(m, null, CancellationToken.None));

        // Neither the model nor its .part file may remain after a failed check.
        Assert.Empty(Directory.GetFiles(_dir));
    }

    [Fact]
    public async Task Download_resumes_a_part_file_with_a_range_request()
    {
        var body = Body();
        using var server = new LocalServer(body);
        var m = Info(body, server.Url);
        var path = TranscriptionEngine.ModelPath(m);
        // A .part file holding the first 100,000 bytes should make the engine ask only for the
        // rest.
        File.WriteAllBytes(path + ".part", body[..100_000]);

        await TranscriptionEngine.DownloadModelAsync(m, null, CancellationToken.None);

        Assert.Equal("bytes=100000-", server.LastRange);
        Assert.Equal(body, File.ReadAllBytes(path));
        Assert.False(File.Exists(path + ".part"));
    }

    [Fact]
    public void DeleteModel_removes_the_model_and_its_part_file()
    {
        // The URL is never fetched, so no server is needed.
        var m = Info(Body(), "http://127.0.0.1/unused");
        var path = TranscriptionEngine.ModelPath(m);
        File.WriteAllBytes(path, Body());
        File.WriteAllBytes(path + ".part", Body());

        TranscriptionEngine.DeleteModel(m);

        Assert.Empty(Directory.GetFiles(_dir));
    }

    [Fact]
    public void IsComplete_needs_the_full_length_and_the_magic()
    {
        var body = Body();
        var m = Info(body, "http://127.0.0.1/unused");
        var path = Path.Combine(_dir, "model.bin");

        // The cases are: no file, the full body, one byte short, and the right length with a
        // broken magic.
        Assert.False(ModelFiles.IsComplete(path, m));
        File.WriteAllBytes(path, body);
        Assert.True(ModelFiles.IsComplete(path, m));
        File.WriteAllBytes(path, body[..^1]);
        Assert.False(ModelFiles.IsComplete(path, m));
        body[0] = 0;
        File.WriteAllBytes(path, body);
        Assert.False(ModelFiles.IsComplete(path, m));
    }

    /// <summary>
    /// Parsing ignores case, and an unknown name or numeric text falls back to Base.
    /// </summary>
    [Theory]
    [InlineData("turbo", ModelKind.Turbo)]
    [InlineData("Huge", ModelKind.Base)]
    [InlineData("7", ModelKind.Base)]
    public void Parse_reads_the_saved_model_or_falls_back_to_Base(string? saved, ModelKind expected) =>
        Assert.Equal(expected, ModelInfo.Parse(saved));
}
