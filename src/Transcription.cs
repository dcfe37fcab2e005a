/*
 * Downloads speech-recognition model files over HTTP into a per-user folder, converts input media
 * to 16 kHz mono 16-bit PCM WAV through a bundled ffmpeg process, and runs Whisper.net recognition
 * on a WAV file. A download resumes from a ".part" file when the server answers its range request
 * with 206. The whole file is hashed as it goes and is moved to its final name only after the
 * SHA-256 and magic checks pass. Conversion parses ffmpeg's stderr as it streams to get the
 * duration, the progress and the error text. Recognition loads the model at ModelPath, collects
 * segments and returns them after Transcript.Clean.
 */
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using Whisper.net;

namespace SpeechTranscriberWPF;

public enum ModelKind { Tiny = 0, Base = 1, Small = 2, Turbo = 3 }

public enum ItemState { Waiting = 0, Working = 1, Done = 2, Failed = 3, Stopped = 4 }

public static class TranscriptionEngine
{
    /// <summary>
    /// The one shared client has no timeout, so a long model download is stopped only by its token.
    /// Decompression is off, so the bytes counted, hashed and resumed by offset are the bytes the
    /// server sent.
    /// </summary>
    private static readonly HttpClient Http = new(new SocketsHttpHandler { AutomaticDecompression = DecompressionMethods.None })
    {
        Timeout = Timeout.InfiniteTimeSpan,
        DefaultRequestHeaders = { { "User-Agent", "Evnevia-SpeechTranscriber" } },
    };

    /// <summary>
    /// When set, this replaces the AppData folder for every path, download, delete and size call
    /// below.
    /// </summary>
    internal static string? ModelsDirOverride { get; set; }
    public static string ModelsDir => ModelsDirOverride ?? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SpeechTranscriber", "models");

    public static string ModelPath(ModelInfo m) => Path.Combine(ModelsDir, m.FileName);
    public static bool IsModelReady(ModelInfo m) => ModelFiles.IsComplete(ModelPath(m), m);

    // ---------------------------------------------------------------- download

    public static async Task DownloadModelAsync(ModelInfo m, IProgress<(long, long)>? progress, CancellationToken ct)
    {
        Directory.CreateDirectory(ModelsDir);
        var final = ModelPath(m);
        var part = final + ".part";
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // have is the byte count already on disk and the resume offset. A .part at or past the
        // expected size can't be a valid prefix, so it is dropped.
        long have = 0;
        if (File.Exists(part))
        {
            have = new FileInfo(part).Length;
            if (have >= m.Bytes) { File.Delete(part); have = 0; }
        }

        using var req = new HttpRequestMessage(HttpMethod.Get, m.Url);
        // This makes an open-ended range: with have = 400, the request asks for bytes 400 to the
        // end.
        if (have > 0) req.Headers.Range = new RangeHeaderValue(have, null);
        // ResponseHeadersRead returns once the headers arrive, so the body streams to disk instead
        // of being buffered in memory.
        using var resp = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        resp.EnsureSuccessStatusCode();

        // A 200 to a range request means the server ignored it: start over, don't splice.
        var resumed = have > 0 && resp.StatusCode == HttpStatusCode.PartialContent;
        // Without a resume, FileMode.Create below truncates any old .part.
        if (!resumed) have = 0;

        await using (var fs = new FileStream(part, resumed ? FileMode.Open : FileMode.Create,
            FileAccess.ReadWrite, FileShare.None, 1 << 20))
        {
            if (resumed)
            {
                // The hash has to cover the bytes already on disk too.
                var onDisk = new byte[1 << 20];
                int read;
                while ((read = await fs.ReadAsync(onDisk, ct)) > 0) sha.AppendData(onDisk, 0, read);
                fs.Seek(0, SeekOrigin.End);
            }
            await using var net = await resp.Content.ReadAsStreamAsync(ct);
            var buf = new byte[128 * 1024];
            // lastReport starts at 0, not have, so after resuming at 5 MiB the first chunk reports
            // at once; after that, a report goes out per 1 MiB or more received.
            long done = have, lastReport = 0;
            progress?.Report((done, m.Bytes));
            int r;
            while ((r = await net.ReadAsync(buf, ct)) > 0)
            {
                await fs.WriteAsync(buf.AsMemory(0, r), ct);
                sha.AppendData(buf, 0, r);
                done += r;
                // The oversized .part is left behind, but at the next call the size check above
                // deletes it.
                if (done > m.Bytes) throw new ModelDownloadException("size");
                if (done - lastReport >= 1 << 20) { progress?.Report((done, m.Bytes)); lastReport = done; }
            }
            progress?.Report((done, m.Bytes));
            // A short stream keeps the .part, so a later call resumes from its length.
            if (done != m.Bytes) throw new IOException("The download was interrupted.");
        }

        // Verified before leaving .part; a corrupted model would otherwise load and run to completion on garbage.
        var hash = Convert.ToHexString(sha.GetHashAndReset()).ToLowerInvariant();
        // The hex is lowercased and compared ordinally, so m.Sha256 must hold lowercase hex to
        // match.
        if (hash != m.Sha256 || !ModelFiles.HasMagic(part))
        {
            try { File.Delete(part); } catch { }
            throw new ModelDownloadException("hash");
        }
        File.Move(part, final, overwrite: true);
    }

    public static void DeleteModel(ModelInfo m)
    {
        // Both the finished file and any partial download are removed; missing ones are skipped.
        foreach (var p in new[] { ModelPath(m), ModelPath(m) + ".part" })
            if (File.Exists(p)) File.Delete(p);
    }

    public static long ModelsOnDisk()
    {
        // Sums every top-level file in the folder, .part files included; any IO error yields 0.
        try { return Directory.Exists(ModelsDir) ? new DirectoryInfo(ModelsDir).EnumerateFiles().Sum(f => f.Length) : 0; }
        catch { return 0; }
    }

    // ---------------------------------------------------------------- ffmpeg + limits

    internal static string FfmpegPath
    {
        get
        {
            // Only the executable's own folder is searched; when the file is absent,
            // ConvertToWavAsync fails before any process starts.
            var p = Path.Combine(AppContext.BaseDirectory, "ffmpeg.exe");
            return File.Exists(p) ? p : throw new FileNotFoundException("ffmpeg.exe");
        }
    }

    public static async Task<TimeSpan?> ConvertToWavAsync(string input, string wav,
        IProgress<double>? progress, CancellationToken ct)
    {
        // Video is fine: -vn drops it. stderr is taken by hand, UTF-8, and the pipe is drained to the end.
        var psi = new System.Diagnostics.ProcessStartInfo
        {
            FileName = FfmpegPath, UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardError = true, StandardErrorEncoding = Encoding.UTF8,
        };
        // ArgumentList quotes each item, so paths with spaces stay one argument. -map 0:a:0 takes
        // just the first audio stream, -y overwrites wav, and -nostdin keeps ffmpeg from reading
        // input.
        foreach (var a in new[] { "-hide_banner", "-nostdin", "-y", "-i", input,
                                  "-map", "0:a:0", "-vn", "-sn", "-dn",
                                  "-ar", "16000", "-ac", "1", "-c:a", "pcm_s16le", wav })
            psi.ArgumentList.Add(a);

        using var proc = System.Diagnostics.Process.Start(psi) ?? throw new InvalidOperationException("ffmpeg");
        // Cancellation kills the whole process tree; errors from a process that already exited are
        // ignored.
        using var reg = ct.Register(() => { try { if (!proc.HasExited) proc.Kill(true); } catch { } });
        var tail = new StringBuilder();
        TimeSpan? duration = null;
        try
        {
            // Progress lines end in a bare CR, the rest in NL: both end a line here.
            var er = proc.StandardError;
            var line = new StringBuilder();
            var buf = new char[4096];
            for (int n; (n = await er.ReadAsync(buf.AsMemory(), ct)) > 0;)
            {
                for (int i = 0; i < n; i++)
                {
                    var c = buf[i];
                    if (c != '\r' && c != '\n') { line.Append(c); continue; }
                    if (line.Length == 0) continue;
                    var l = line.ToString(); line.Clear();
                    // The tail is capped near 64,000 chars; later lines are still parsed for
                    // duration and time.
                    if (tail.Length < 64_000) tail.AppendLine(l);
                    // The first line that parses fixes the duration. With 200 s total and a time
                    // of 50 s, progress reports 0.25.
                    duration ??= FfmpegOutput.ParseDuration(l);
                    if (duration is { TotalSeconds: > 0 } d && FfmpegOutput.ParseTime(l) is { } t)
                        progress?.Report(Math.Clamp(t.TotalSeconds / d.TotalSeconds, 0, 1));
                }
            }
            // Waiting after stderr ends makes ExitCode valid below.
            await proc.WaitForExitAsync(ct);
        }
        catch (OperationCanceledException) { try { if (!proc.HasExited) proc.Kill(true); } catch { } throw; }
        // A cancelled run never reaches the result checks below.
        ct.ThrowIfCancellationRequested();

        var text = tail.ToString();
        // Checked first, so media without audio raises its own exception instead of the generic
        // ffmpeg error.
        if (FfmpegOutput.NoAudio(text)) throw new NoAudioException();
        // 44 bytes is a canonical WAV header, so a file that small holds no samples.
        if (proc.ExitCode != 0 || !File.Exists(wav) || new FileInfo(wav).Length <= 44)
            throw new InvalidOperationException(FfmpegOutput.ShortError(text));
        return duration;
    }

    // Leaves a core free.
    internal static int Threads => Math.Clamp(Environment.ProcessorCount - 1, 1, 16);

    // ---------------------------------------------------------------- recognition

    /// <summary>Runs on a worker thread; onSegment and onProgress fire on it. Disposes the factory on completion.</summary>
    public static async Task<TranscribeResult> TranscribeAsync(string wav, ModelInfo model,
        string language, bool translate, Action<Segment>? onSegment, Action<int>? onProgress,
        CancellationToken ct)
    {
        // The factory loads the whole model file into RAM.
        var path = ModelPath(model);
        // Loading runs on the thread pool; the token only keeps the task from starting.
        var factory = await Task.Run(() => WhisperFactory.FromPath(path), ct);
        // The finally disposes the factory on success, failure or cancellation, after the
        // processor's using has disposed the processor.
        try
        {
            string? detected = null;

            using var processor = await Task.Run(() =>
            {
                var b = factory.CreateBuilder()
                    .WithThreads(Threads)
                    .WithEncoderBeginHandler(_ => !ct.IsCancellationRequested)
                    .WithProgressHandler(p => { if (!ct.IsCancellationRequested) onProgress?.Invoke(p); })
                    .WithSegmentEventHandler(s =>
                    {
                        if (ct.IsCancellationRequested) return;
                        detected ??= s.Language;
                        onSegment?.Invoke(new Segment(s.Start, s.End, s.Text ?? ""));
                    });
                // "" and "auto" both request detection; any other string is passed on as a
                // language code.
                b = (language is "" or "auto") ? b.WithLanguageDetection() : b.WithLanguage(language);
                if (translate) b = b.WithTranslate();
                return b.Build();
            }, ct);

            var raw = new List<Segment>();
            await using (var fs = File.OpenRead(wav))
                await foreach (var s in processor.ProcessAsync(fs, CancellationToken.None))
                {
                    if (ct.IsCancellationRequested) continue;
                    detected ??= s.Language;
                    raw.Add(new Segment(s.Start, s.End, s.Text ?? ""));
                }
            ct.ThrowIfCancellationRequested();

            var clean = Transcript.Clean(raw);
            var resolved = language is "" or "auto";
            // The language is the detected one only under auto; otherwise the requested code is
            // returned as given.
            return new TranscribeResult(clean, resolved ? detected : language);
        }
        finally { factory.Dispose(); }
    }
}
