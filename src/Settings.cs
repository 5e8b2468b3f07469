using System;
using System.IO;
using System.Text.Json;

namespace SnailCam;

/// <summary>
/// User settings, stored as JSON in the app's data folder. Defaults: interval 5 s, 30 fps, 1080p.
/// </summary>
public sealed class Settings
{
    public double IntervalSeconds { get; set; } = 5;
    public int Fps { get; set; } = 30;
    public int MaxHeight { get; set; } = 1080;
    /// <summary>Zoom multiplier, frame centre and shape.</summary>
    public double Zoom { get; set; } = 1;
    public double FrameX { get; set; } = 0.5;
    public double FrameY { get; set; } = 0.5;
    public string Shape { get; set; } = "full";
    /// <summary>Rotation in degrees; <see cref="GetFraming"/> normalises it to 0-359.</summary>
    public int Rotation { get; set; }
    /// <summary>
    /// Normalises the angle: -90 becomes 270 and 450 becomes 90. A null Shape from JSON falls back
    /// to "full".
    /// </summary>
    public Framing GetFraming() => new(Zoom, FrameX, FrameY, Shape ?? "full", ((Rotation % 360) + 360) % 360);
    public void SetFraming(Framing f) { Zoom = f.Zoom; FrameX = f.X; FrameY = f.Y; Shape = f.Shape; Rotation = f.Rotation; }
    /// <summary>Keep the session's photos after its video is made. Off by default.</summary>
    public bool KeepPhotos { get; set; }
    public bool ParkRetract { get; set; }
    public string? Camera { get; set; }
    /// <summary>
    /// A non-empty VELRERA_DATA sets the output folder; otherwise it goes under My Videos.
    /// </summary>
    public static string DefaultOutput =>
        Environment.GetEnvironmentVariable("VELRERA_DATA") is { Length: > 0 } d ? Path.Combine(d, "Videos")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "LORVAREL Snail Cam");
    public string OutputFolder { get; set; } = DefaultOutput;
    public double ParkX { get; set; } = 5;
    public double ParkY { get; set; } = 200;
    public double ParkHoldSeconds { get; set; } = 1.0;

    private static string FilePath => Path.Combine(App.DataDir, "settings.json");

    public static Settings Load()
    {
        try
        {
            // Properties missing from the JSON keep their initializer defaults. A missing or
            // unreadable file gives all defaults.
            var s = JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath)) ?? new Settings();
            // A stored empty folder would leave nowhere to write, so it resets to the default.
            if (string.IsNullOrWhiteSpace(s.OutputFolder)) s.OutputFolder = DefaultOutput;
            return s;
        }
        catch { return new Settings(); }
    }

    public void Save()
    {
        try
        {
            // Creates the data folder on first save. Write failures are ignored.
            Directory.CreateDirectory(App.DataDir);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { /* non-fatal */ }
    }
}
