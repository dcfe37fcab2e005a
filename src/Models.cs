using System.Buffers.Binary;
using System.IO;

namespace SpeechTranscriberWPF;

/// <summary>A Whisper model that can be downloaded: whisper.cpp's ggml files.</summary>
public sealed record ModelInfo(ModelKind Kind, string FileName, string Url, long Bytes, string Sha256)
{
    private const string BaseUrl = "https://huggingface.co/ggerganov/whisper.cpp/resolve/main/";

    /// <summary>
    /// In the numeric order of ModelKind: the window indexes the model combo by it.
    /// </summary>
    public static IReadOnlyList<ModelInfo> All { get; } = new[]
    {
        Hosted(ModelKind.Tiny, "ggml-tiny.bin", 77_691_713, "be07e048e1e599ad46341c8d2a135645097a538221678b7acdd1b1919c6e1b21"),
        Hosted(ModelKind.Base, "ggml-base.bin", 147_951_465, "60ed5bc3dd14eea856493d334349b405782ddcaf0028d4b5df4088345fba2efe"),
        Hosted(ModelKind.Small, "ggml-small.bin", 487_601_967, "1be3a9b2063867b937e64e2ec7483364a79917e157fa98c5d94b5c1fffea987b"),
        Hosted(ModelKind.Turbo, "ggml-large-v3-turbo-q5_0.bin", 574_041_195, "394221709cd5ad1f40c46e6031ca61bce88931e6e088c188294c6d5a55ffa7e2"),
    };

    private static ModelInfo Hosted(ModelKind kind, string file, long bytes, string sha256) =>
        new(kind, file, BaseUrl + file, bytes, sha256);

    public static ModelInfo Of(ModelKind kind) => All[(int)kind];

    /// <summary>
    /// The saved setting back to a kind, ignoring case; null, an unknown name or a number outside
    /// the enum gives Base, the window's default.
    /// </summary>
    public static ModelKind Parse(string? saved) =>
        Enum.TryParse<ModelKind>(saved, true, out var k) && Enum.IsDefined(k) ? k : ModelKind.Base;
}

public static class ModelFiles
{
    /// <summary>whisper.cpp's model magic, read as a little-endian 32-bit integer.</summary>
    private const uint Magic = 0x67676d6c;

    public static bool HasMagic(string path)
    {
        try
        {
            using var fs = File.OpenRead(path);
            Span<byte> head = stackalloc byte[4];
            return fs.ReadAtLeast(head, 4, throwOnEndOfStream: false) == 4
                && BinaryPrimitives.ReadUInt32LittleEndian(head) == Magic;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// No hashing: the window calls this on every refresh, and the hash is checked once, at download.
    /// </summary>
    public static bool IsComplete(string path, ModelInfo m) =>
        File.Exists(path) && new FileInfo(path).Length == m.Bytes && HasMagic(path);
}

/// <summary>A downloaded model failed its "size" or "hash" check.</summary>
public sealed class ModelDownloadException(string reason)
    : Exception($"The downloaded model failed the {reason} check.");
