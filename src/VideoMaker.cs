/*
 * Turns a session's numbered JPEGs into one video by running ffmpeg as a child process. Make tries
 * libx264 first; if the failure text names an unknown encoder or libx264, it reruns with mpeg4 to
 * the same file. Run turns ffmpeg's frame counts into a 0 to 1 progress value and returns empty
 * text on success, otherwise the error output. Make throws if ffmpeg is missing, reports an error,
 * or leaves no non-empty file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SnailCam;

/// <summary>
/// Writes one session's photos to a video with ffmpeg at the given frame rate.
/// yuv420p/faststart so it plays everywhere; falls back to mpeg4 when libx264 isn't available.
/// </summary>
public static class VideoMaker
{
    public static async Task Make(Session session, string outFile, int fps, IProgress<double>? progress, CancellationToken ct = default)
    {
        if (Ffmpeg.Exe == null) throw new InvalidOperationException("ffmpeg.exe was not found.");
        var input = Path.Combine(session.PhotosDir, "%06d.jpg");
        // The scale filter rounds each dimension down to an even number, so a height of 1081
        // becomes 1080, as yuv420p requires.
        var common = $"-hide_banner -y -loglevel error -nostats -progress pipe:1 -framerate {fps} -i {Ffmpeg.Quote(input)} " +
                     "-vf \"scale=trunc(iw/2)*2:trunc(ih/2)*2:out_range=tv,format=yuv420p\" -pix_fmt yuv420p -color_range tv -movflags +faststart ";
        var err = await Run(common + "-c:v libx264 -preset medium -crf 20 " + Ffmpeg.Quote(outFile), session.Count, progress, ct);
        if (err.Contains("Unknown encoder", StringComparison.OrdinalIgnoreCase) ||
            err.Contains("libx264", StringComparison.OrdinalIgnoreCase))
            err = await Run(common + "-c:v mpeg4 -q:v 3 " + Ffmpeg.Quote(outFile), session.Count, progress, ct);   // fallback if libx264's not in the build
        if (err.Length > 0 || !File.Exists(outFile) || new FileInfo(outFile).Length == 0)
            throw new IOException(err.Length > 0 ? err : "ffmpeg didn't write the video.");
    }

    private static async Task<string> Run(string args, int frames, IProgress<double>? progress, CancellationToken ct)
    {
        var psi = new ProcessStartInfo(Ffmpeg.Exe!, args)
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardErrorEncoding = Encoding.UTF8
        };
        using var p = new Process { StartInfo = psi };
        var errors = new StringBuilder();
        p.OutputDataReceived += (_, e) =>
        {
            // Progress is the current frame over the photo count, so frame=150 of 300 reports 0.5.
            // The frames > 0 check avoids dividing by zero.
            if (e.Data?.StartsWith("frame=") == true && int.TryParse(e.Data.AsSpan(6), out int f) && frames > 0)
                progress?.Report(Math.Min(1, (double)f / frames));
        };
        p.ErrorDataReceived += (_, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) lock (errors) errors.AppendLine(e.Data.Trim()); };
        p.Start();
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        // Cancelling kills ffmpeg's whole process tree. The wait for exit then finishes and
        // ThrowIfCancellationRequested throws OperationCanceledException.
        using (ct.Register(() => { try { p.Kill(true); } catch { } }))
            await p.WaitForExitAsync(CancellationToken.None);
        ct.ThrowIfCancellationRequested();
        // Exit code 0 counts as success even if stderr had text.
        lock (errors) return p.ExitCode == 0 ? "" : errors.Length > 0 ? errors.ToString().Trim() : $"ffmpeg exit code {p.ExitCode}";
    }
}
