/*
 * Checks three helpers on fixed input: the G-code that parks the head and waits, the crop a
 * framing cuts from a 1920×1080 frame, and the reading of ffmpeg's device list and JPEG byte
 * stream.
 */
using System.Globalization;

namespace SnailCam.Tests;

/// <summary>The park G-code, the framing crop and the reading of ffmpeg's camera output.</summary>
public sealed class RulesTests
{
    [Fact]
    public void Park_gcode_parks_and_holds_in_milliseconds_with_dots_and_retracts_only_when_asked()
    {
        var culture = CultureInfo.CurrentCulture;
        // German culture writes decimal commas, so running under it proves the G-code is written
        // with dots; the finally block puts the old culture back for the other tests.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            var plain = TipsWindow.MakeParkGcode(12.345, 200, 1.5, retract: false).Split(Environment.NewLine);
            // 12.345 comes out rounded to two places, and the feed rate is F12000.
            Assert.Contains(plain, line => line.StartsWith("G1 X12.35 Y200 F12000 "));
            // The 1.5 second hold is written in milliseconds.
            Assert.Contains(plain, line => line.StartsWith("G4 P1500 "));
            Assert.DoesNotContain(plain, line => line.StartsWith("G1 E"));

            var retract = TipsWindow.MakeParkGcode(5, 0.5, 0.2, retract: true).Split(Environment.NewLine);
            // The 0.8 pull-back is the second line and is undone by the very last line, around the
            // move.
            Assert.StartsWith("G1 E-0.8 ", retract[1]);
            Assert.Contains(retract, line => line.StartsWith("G1 X5 Y0.5 F12000 "));
            Assert.StartsWith("G1 E0.8 ", retract[^1]);
        }
        finally { CultureInfo.CurrentCulture = culture; }
    }

    [Fact]
    public void Crop_is_the_largest_of_the_shape_divided_by_the_zoom_and_stays_inside()
    {
        Assert.Equal((0, 0, 1920, 1080), Framing.Default.Crop(1920, 1080));
        Assert.Equal((420, 0, 1080, 1080), (Framing.Default with { Shape = "square" }).Crop(1920, 1080));
        Assert.Equal((656, 0, 608, 1080), (Framing.Default with { Shape = "tall" }).Crop(1920, 1080));
        Assert.Equal((480, 270, 960, 540), (Framing.Default with { Zoom = 2 }).Crop(1920, 1080));
        // Zoom 2 on a square gives 540×540; the expected values fit 0.7 and 0.5 being the centre,
        // 0.7×1920−270=1074 and 540−270=270, and the next case has its centre at a corner clamped
        // back to x 1920−960=960 and y 0.
        Assert.Equal((1074, 270, 540, 540), new Framing(2, 0.7, 0.5, "square", 0).Crop(1920, 1080));
        Assert.Equal((960, 0, 960, 540), new Framing(2, 1, 0, "full", 0).Crop(1920, 1080));
    }

    [Fact]
    public void Camera_reads_ffmpegs_device_list_and_splits_its_frames()
    {
        var list = """
            [dshow @ 000001] "USB Camera" (video)
            [dshow @ 000001]   Alternative name "@device_pnp_\\?\usb#vid_0001"
            [dshow @ 000001] "Microphone (USB Camera)" (audio)
            [dshow @ 000001] "Virtual Camera" (video)
            dummy: Immediate exit requested
            """;
        // Only the quoted names on (video) lines count; the audio device and the alternative name
        // line are skipped.
        Assert.Equal(["USB Camera", "Virtual Camera"], Camera.ParseDevices(list));

        // The 0xFF 0x00 inside the first frame must not end it; only the 0xFF 0xD9 end marker
        // does.
        byte[] first = [0xFF, 0xD8, 1, 0xFF, 0x00, 0xFF, 0xD9], second = [0xFF, 0xD8, 2, 0xFF, 0xD9];
        // The third frame is still on its way, so it stays for the next read.
        var frames = Camera.SplitJpegs([.. first, .. second, 0xFF, 0xD8, 3], out int used);
        Assert.Equal([first, second], frames);
        Assert.Equal(first.Length + second.Length, used);
    }
}
