/*
 * Shared fixtures for the test project. They provide temp folders, a synchronous IProgress, a
 * process runner, an ffmpeg-made tone clip and a model script run through python3. LocalServer
 * stands in for a model download host and records the Range header of each request. The xUnit
 * collection stops tests that change the static models folder from running in parallel.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace SpeechTranscriberWPF.Tests;

/// <summary>Tests that set the static TranscriptionEngine.ModelsDirOverride run one at a time.</summary>
[CollectionDefinition("models dir")]
public class ModelsDirCollection { }

/// <summary>Reports on the caller's thread, so the test sees every report before the call returns.</summary>
sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
{
    /// <summary>
    /// Unlike Progress&lt;T&gt;, this does not post to a context or the thread pool, so no report
    /// arrives after the test asserts.
    /// </summary>
    public void Report(T value) => report(value);
}

static class Helpers
{
    public static string TempDir()
    {
        // A GUID in the name keeps parallel tests from sharing a folder.
        var d = Path.Combine(Path.GetTempPath(), "st_test_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    public static void Run(string exe, params string[] args)
    {
        var psi = new ProcessStartInfo(exe) { RedirectStandardError = true, RedirectStandardOutput = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        // Stderr is read asynchronously while stdout is drained, so a full pipe buffer on either
        // stream cannot block the child before it exits.
        var err = p.StandardError.ReadToEndAsync();
        p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        // A nonzero exit throws with ffmpeg's or python's stderr, so a failed setup shows why.
        if (p.ExitCode != 0) throw new InvalidOperationException($"{exe} failed: {err.Result}");
    }

    /// <summary>A 3-second 440 Hz tone, made with the same ffmpeg the engine uses.</summary>
    public static string Tone(string dir)
    {
        var mp3 = Path.Combine(dir, "clip.mp3");
        // lavfi's sine source makes the tone, so no audio file has to ship with the tests.
        Run(TranscriptionEngine.FfmpegPath, "-hide_banner", "-y", "-f", "lavfi", "-i", "sine=frequency=440:duration=3", mp3);
        return mp3;
    }

    /// <summary>shared/make_tiny_ggml.py, in the folder "shared" beside the project's root.</summary>
    public static void MakeModel(string path, params string[] options)
    {
        // The walk climbs from the test binary's folder through each parent until one holds
        // shared/make_tiny_ggml.py, and it needs python3 on PATH.
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
        {
            var script = Path.Combine(d.FullName, "shared", "make_tiny_ggml.py");
            if (File.Exists(script)) { Run("python3", [script, path, .. options]); return; }
        }
        throw new FileNotFoundException("shared/make_tiny_ggml.py");
    }
}

/// <summary>Serves one body on 127.0.0.1, from the offset of a "Range: bytes=N-" request when there is one.</summary>
sealed class LocalServer : IDisposable
{
    private readonly HttpListener _listener = new();
    public string Url { get; }
    public string? LastRange { get; private set; }

    public LocalServer(byte[] body)
    {
        // Listening on port 0 makes the OS pick a free port, which is read and then handed to
        // HttpListener.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        Url = $"http://127.0.0.1:{port}/model.bin";
        _ = Task.Run(async () =>
        {
            while (true)
            {
                HttpListenerContext c;
                // After Close, GetContextAsync throws, which ends the serving loop.
                try { c = await _listener.GetContextAsync(); } catch { return; }
                LastRange = c.Request.Headers["Range"];
                // Only the open-ended form is parsed: "bytes=100000-" loses its "bytes=" prefix
                // and trailing '-', giving 100000.
                int from = LastRange is { } r ? int.Parse(r["bytes=".Length..].TrimEnd('-')) : 0;
                // Without a Range header, from is 0 and the whole body goes out as a plain 200.
                if (from > 0)
                {
                    c.Response.StatusCode = (int)HttpStatusCode.PartialContent;
                    c.Response.AddHeader("Content-Range", $"bytes {from}-{body.Length - 1}/{body.Length}");
                }
                // The length is the remaining bytes, e.g. 300000 − 100000 = 200000 for the resume
                // test.
                c.Response.ContentLength64 = body.Length - from;
                await c.Response.OutputStream.WriteAsync(body.AsMemory(from));
                c.Response.Close();
            }
        });
    }

    public void Dispose() => _listener.Close();
}
