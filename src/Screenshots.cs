/*
 * Runs the main window through a scripted session and saves PNG captures of each stage, plus a
 * text log, into a folder. Take starts from a one-shot timer on the UI thread and awaits fixed
 * delays between steps so the window has time to render before each capture. It ends by reporting
 * a code through its callback: 0 only when the recorded video file exists, otherwise 2. TipsOnly
 * captures just the tips window, scrolled partway down. Save and SaveVisible both render a
 * window's root content over its background brush into a PNG at the window's DPI.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace SnailCam;

public static class Screenshots
{
    public static void Take(MainWindow main, string folder, Action<int> done)
    {
        Directory.CreateDirectory(folder);
        var log = new List<string>();
        main.Show();
        // The half-second delay lets the shown window lay out before the script begins, and
        // stopping the timer first keeps the handler from running a second time.
        var start = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        start.Tick += async (_, _) =>
        {
            start.Stop();
            int code = 2;
            try
            {
                // WaitFor gives up after 20 seconds without throwing, so a missing picture is
                // logged as "NO PICTURE" and the run continues.
                await WaitFor(() => main.HasPicture, 20000);
                log.Add("preview: " + (main.HasPicture ? "live" : "NO PICTURE"));
                await Task.Delay(1500);
                Save(main, Path.Combine(folder, "main.png"));

                main.SetFramingForTest(new Framing(2.0, 0.7, 0.5, "square", 0));
                await Task.Delay(1200);
                Save(main, Path.Combine(folder, "framed.png"));
                log.Add("framing: " + main.CurrentFraming);

                main.SetInterval(0.5);
                log.Add("started: " + main.StartRecording());
                await Task.Delay(7000);
                Save(main, Path.Combine(folder, "recording.png"));
                log.Add("photos after 7 s: " + main.PhotoCount);

                // The task is started but not awaited yet, so making.png captures the window about
                // 150 ms into the stop-and-make work; it is awaited afterwards.
                var stop = main.StopAndMake();
                await Task.Delay(150);
                Save(main, Path.Combine(folder, "making.png"));
                await stop;
                await Task.Delay(400);
                Save(main, Path.Combine(folder, "done.png"));
                log.Add("video: " + (main.LastVideo ?? "none"));
                // The code becomes 0 only if a video path was reported and that file is actually
                // on disk.
                if (main.LastVideo is not null && File.Exists(main.LastVideo))
                {
                    log.Add("video bytes: " + new FileInfo(main.LastVideo).Length);
                    code = 0;
                }

                var tips = main.BuildTips();
                tips.Show();
                await Task.Delay(500);
                Save(tips, Path.Combine(folder, "tips.png"));
                tips.Close();

                var about = Dialogs.BuildAbout(main);
                about.Show();
                await Task.Delay(500);
                Save(about, Path.Combine(folder, "about.png"));
                about.Close();

                // The splash card is hosted in a bare borderless window sized to its content,
                // using the "Bg" brush from the application resources.
                var splash = new Window
                {
                    Content = SplashWindow.BuildCard(),
                    SizeToContent = SizeToContent.WidthAndHeight,
                    WindowStyle = WindowStyle.None,
                    ShowInTaskbar = false,
                    Background = (Brush)Application.Current.Resources["Bg"]
                };
                splash.Show();
                await Task.Delay(2000);
                Save(splash, Path.Combine(folder, "splash.png"));
                splash.Close();
            }
            catch (Exception e)
            {
                // An exception skips all remaining steps, but the code keeps whatever value it
                // had, so it is 0 if the video was already found.
                log.Add("error: " + e);
            }
            // These resets sit outside the try, so the framing and the 5-second interval are
            // restored and result.txt is written even after an error.
            main.SetFramingForTest(Framing.Default);
            File.WriteAllLines(Path.Combine(folder, "result.txt"), log);
            main.SetInterval(5);
            done(code);
        };
        start.Start();
    }

    /// <summary>
    /// Only the tips window, opened straight away.
    /// </summary>
    public static void TipsOnly(string png, Action done)
    {
        var tips = TipsWindow.Build(null, _ => { }, Settings.Load());
        tips.Height = 1000;
        tips.Show();
        var look = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
        look.Tick += (_, _) =>
        {
            look.Stop();
            // Render from the sections down.
            if (tips.Content is ScrollViewer scroller)
            {
                // This scrolls to 58% of the scrollable height; for example, 2000 scrollable units
                // puts the offset at 1160.
                scroller.ScrollToVerticalOffset(scroller.ScrollableHeight * 0.58);
            }
            // The second 400 ms wait gives the new scroll position time to render before the
            // capture.
            var after = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
            after.Tick += (_, _) =>
            {
                after.Stop();
                SaveVisible(tips, png);
                tips.Close();
                done();
            };
            after.Start();
        };
        look.Start();
    }

    private static void SaveVisible(Window window, string path)
    {
        if (window.Content is not FrameworkElement root)
        {
            return;
        }
        // Only the horizontal DPI is used for both axes; for example, 800 units wide at 144 dpi
        // gives 1200 pixels.
        double dpi = VisualTreeHelper.GetDpi(window).PixelsPerInchX;
        var bitmap = new RenderTargetBitmap((int)(root.ActualWidth * dpi / 96),
            (int)(root.ActualHeight * dpi / 96), dpi, dpi, PixelFormats.Pbgra32);
        var drawing = new DrawingVisual();
        using (var ctx = drawing.RenderOpen())
        {
            // The background is painted first so transparent parts of the content come out in the
            // window colour rather than empty.
            ctx.DrawRectangle(window.Background, null, new Rect(0, 0, root.ActualWidth, root.ActualHeight));
            ctx.DrawRectangle(new VisualBrush(root), null, new Rect(0, 0, root.ActualWidth, root.ActualHeight));
        }
        bitmap.Render(drawing);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = File.Create(path);
        encoder.Save(stream);
    }

    /// <summary>
    /// Polls every 200 ms and returns the same way on success or timeout, so callers must check the
    /// condition again themselves.
    /// </summary>
    private static async Task WaitFor(Func<bool> condition, int timeoutMs)
    {
        var until = DateTime.Now.AddMilliseconds(timeoutMs);
        while (!condition() && DateTime.Now < until)
        {
            await Task.Delay(200);
        }
    }

    private static void Save(Window window, string path)
    {
        if (window.Content is not FrameworkElement root)
        {
            return;
        }
        double dpi = VisualTreeHelper.GetDpi(window).PixelsPerInchX;
        // The int casts truncate, so 100.5 pixels becomes 100.
        double scale = dpi / 96.0;
        var size = new Size(root.ActualWidth, root.ActualHeight);
        var bitmap = new RenderTargetBitmap((int)(size.Width * scale), (int)(size.Height * scale),
            dpi, dpi, PixelFormats.Pbgra32);
        var drawing = new DrawingVisual();
        using (var ctx = drawing.RenderOpen())
        {
            ctx.DrawRectangle(window.Background, null, new Rect(size));
            ctx.DrawRectangle(new VisualBrush(root), null, new Rect(size));
        }
        bitmap.Render(drawing);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = File.Create(path);
        encoder.Save(stream);
    }
}
