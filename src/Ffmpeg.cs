using System.IO;

namespace SnailCam;

/// <summary>Where ffmpeg is, and how its arguments are written.</summary>
public static class Ffmpeg
{
    /// <summary>ffmpeg beside the program first, then on PATH; null when there is none.</summary>
    public static string? Exe { get; } = Find();

    private static string? Find()
    {
        var name = OperatingSystem.IsWindows() ? "ffmpeg.exe" : "ffmpeg";
        var beside = Path.Combine(AppContext.BaseDirectory, name);
        if (File.Exists(beside)) return beside;
        return (Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Select(dir => Path.Combine(dir.Trim('"'), name))
            .FirstOrDefault(File.Exists);
    }

    /// <summary>One argument for ProcessStartInfo's argument string: session folders have spaces.</summary>
    public static string Quote(string arg) => "\"" + arg + "\"";
}
