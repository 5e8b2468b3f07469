using System.Diagnostics;
using System.Text.RegularExpressions;

namespace SnailCam;

/// <summary>
/// The webcam, through ffmpeg's DirectShow input: lists the cameras, runs one and hands on each
/// frame as JPEG bytes, and opens the camera driver's own settings dialog.
/// </summary>
public sealed class Camera
{
    public const string NoFfmpeg = "ffmpeg wasn't found. Put ffmpeg.exe beside Snail Cam or on PATH.";

    private static ReadOnlySpan<byte> StartMarker => [0xFF, 0xD8];
    private static ReadOnlySpan<byte> EndMarker => [0xFF, 0xD9];

    /// <summary>Stop and a finishing run both touch the process; a run only acts while it is the current one.</summary>
    private readonly object _lock = new();
    private int _run;
    private Process? _process;
    private string? _name;
    private int _maxHeight;

    /// <summary>Each new frame, on a background thread.</summary>
    public event Action<byte[]>? Frame;

    /// <summary>Why there is no picture, as a message for the window; on a background thread.</summary>
    public event Action<string>? Failed;

    /// <summary>The newest frame, which photos are taken from; null while the camera is off.</summary>
    public byte[]? Latest { get; private set; }

    /// <summary>The names of the video cameras; none when there is no ffmpeg.</summary>
    public static List<string> List() =>
        Ffmpeg.Exe == null ? [] : ParseDevices(Run("-hide_banner -list_devices true -f dshow -i dummy"));

    /// <summary>ffmpeg's device list names each device in double quotes, followed by its kind.</summary>
    public static List<string> ParseDevices(string text) =>
        Regex.Matches(text, "\"([^\"]+)\"\\s*\\(video\\)").Select(m => m.Groups[1].Value).ToList();

    /// <summary>
    /// The whole JPEGs in ffmpeg's output, each from its start marker to its end marker.
    /// <paramref name="used"/> is where the unfinished rest begins, kept for the next read.
    /// </summary>
    public static List<byte[]> SplitJpegs(ReadOnlySpan<byte> data, out int used)
    {
        var frames = new List<byte[]>();
        used = 0;
        int start;
        while ((start = data[used..].IndexOf(StartMarker)) >= 0)
        {
            start += used;
            int end = data[(start + 2)..].IndexOf(EndMarker);
            if (end < 0)
            {
                used = start;
                break;
            }
            used = start + 2 + end + 2;
            frames.Add(data[start..used].ToArray());
        }
        return frames;
    }

    /// <summary>Runs the camera at a height of at most maxHeight, in the background.</summary>
    public void Start(string name, int maxHeight)
    {
        Stop();
        _name = name;
        _maxHeight = maxHeight;
        if (Ffmpeg.Exe == null)
        {
            Failed?.Invoke(NoFfmpeg);
            return;
        }
        int run = _run;
        var input = "-f dshow -i " + Ffmpeg.Quote("video=" + name);
        // A modest rate is plenty for the preview and for photos seconds apart.
        const string output = " -an -r 10 -f image2pipe -c:v mjpeg -q:v 2 -";
        Task.Run(() =>
        {
            // A camera that refuses the 16:9 size at that height runs again at its own size.
            var error = Read(run, $"-video_size {maxHeight * 16 / 9}x{maxHeight} " + input + output, out bool pictured);
            if (error != null && !pictured) error = Read(run, input + output, out _);
            if (error != null) Failed?.Invoke("The camera couldn't be opened: " + error);
        });
    }

    public void Stop()
    {
        lock (_lock)
        {
            _run++;
            Latest = null;
            try { _process?.Kill(true); } catch { /* already ended */ }
            _process = null;
        }
    }

    /// <summary>
    /// The driver's settings dialog (exposure, focus, white balance). The camera must be free for
    /// it, so the picture stops while it is open and starts again after.
    /// </summary>
    public async Task ShowSettings()
    {
        if (_name is not { } name || Ffmpeg.Exe == null) return;
        Stop();
        await Task.Run(() => Run("-hide_banner -loglevel error -f dshow -show_video_device_dialog true -i " +
                                 Ffmpeg.Quote("video=" + name) + " -frames:v 1 -f null -"));
        Start(name, _maxHeight);
    }

    private static ProcessStartInfo Info(string args) => new(Ffmpeg.Exe!, args)
    {
        UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true
    };

    /// <summary>Runs ffmpeg to the end and gives what it wrote to stderr.</summary>
    private static string Run(string args)
    {
        using var p = Process.Start(Info(args))!;
        var err = p.StandardError.ReadToEndAsync();
        p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return err.Result;
    }

    /// <summary>
    /// Reads frames until ffmpeg ends. Gives ffmpeg's last error line, or null when Stop ended it.
    /// </summary>
    private string? Read(int run, string args, out bool pictured)
    {
        pictured = false;
        using var p = Process.Start(Info("-hide_banner -loglevel error " + args))!;
        lock (_lock)
        {
            if (run != _run)
            {
                p.Kill(true);
                return null;
            }
            _process = p;
        }
        var err = p.StandardError.ReadToEndAsync();
        var stdout = p.StandardOutput.BaseStream;
        var buffer = new byte[1 << 20];
        int length = 0, n;
        while ((n = stdout.Read(buffer, length, buffer.Length - length)) > 0)
        {
            length += n;
            var frames = SplitJpegs(buffer.AsSpan(0, length), out int used);
            foreach (var jpeg in frames)
            {
                lock (_lock)
                {
                    if (run != _run) return null;
                    Latest = jpeg;
                }
                pictured = true;
                Frame?.Invoke(jpeg);
            }
            buffer.AsSpan(used, length - used).CopyTo(buffer);
            length -= used;
            if (length == buffer.Length) Array.Resize(ref buffer, length * 2);
        }
        p.WaitForExit();
        lock (_lock)
        {
            if (run != _run) return null;
            // No stale frame may stand in for the camera once it is gone.
            Latest = null;
        }
        return err.Result.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .LastOrDefault() ?? $"ffmpeg exit code {p.ExitCode}";
    }
}
