/*
 * Points Settings at a new temporary data folder through VELRERA_DATA for each test and removes
 * both afterwards, then checks that saved values load again from settings.json and that missing,
 * blank or out-of-range values fall back.
 */
namespace SnailCam.Tests;

/// <summary>Settings live under VELRERA_DATA here, which only this class sets.</summary>
public sealed class SettingsTests : IDisposable
{
    private readonly string _data = Directory.CreateTempSubdirectory("snailcam").FullName;

    public SettingsTests() => Environment.SetEnvironmentVariable("VELRERA_DATA", _data);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("VELRERA_DATA", null);
        Directory.Delete(_data, true);
    }

    [Fact]
    public void Saved_settings_load_again_from_the_data_folder()
    {
        var settings = new Settings { IntervalSeconds = 2.5, Fps = 24, MaxHeight = 2160, KeepPhotos = true, Camera = "USB Camera" };
        settings.SetFraming(new Framing(2, 0.25, 0.75, "tall", 90));
        settings.Save();

        var loaded = Settings.Load();
        Assert.True(File.Exists(Path.Combine(_data, "settings.json")));
        Assert.Equal((2.5, 24, 2160, true, "USB Camera"), (loaded.IntervalSeconds, loaded.Fps, loaded.MaxHeight, loaded.KeepPhotos, loaded.Camera));
        Assert.Equal(new Framing(2, 0.25, 0.75, "tall", 90), loaded.GetFraming());
    }

    [Fact]
    public void Missing_or_odd_values_fall_back()
    {
        var defaults = Settings.Load();
        // With no settings.json yet, the defaults are 5 seconds, 30 fps and a height of 1080.
        Assert.Equal((5, 30, 1080), (defaults.IntervalSeconds, defaults.Fps, defaults.MaxHeight));
        Assert.Equal(Framing.Default, defaults.GetFraming());
        Assert.Equal(Path.Combine(_data, "Videos"), defaults.OutputFolder);

        // A blank output folder and a null shape fall back to their defaults, and -90 is brought
        // into range as 270.
        File.WriteAllText(Path.Combine(_data, "settings.json"), """{ "OutputFolder": " ", "Shape": null, "Rotation": -90 }""");
        var odd = Settings.Load();
        Assert.Equal(Path.Combine(_data, "Videos"), odd.OutputFolder);
        Assert.Equal(("full", 270), (odd.GetFraming().Shape, odd.GetFraming().Rotation));
        // Rotation is normalised when the framing is read, so 450 becomes 90.
        odd.Rotation = 450;
        Assert.Equal(90, odd.GetFraming().Rotation);
    }
}
