/*
 * Builds and shows a borderless, topmost splash window whose content comes from BuildCard. The
 * card has a stage where the snail from BuildSnail slides in from off its left edge while a
 * glowing trail grows under it and faint dots twinkle above. Below the stage are a title, a byline
 * and a randomly picked one-liner. The window starts fully transparent and fades in once loaded,
 * which also starts a one-shot timer. Either that timer or a mouse press calls FadeOut, which
 * closes the window when its fade ends. BuildCard and BuildSnail are static, so the card can be
 * built without this window, but BuildCard reads the application's resources each time it runs.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace SnailCam;

/// <summary>The splash card: an animated snail crossing a night-garden backdrop, with the wordmark and
/// byline below. A borderless window that fades in, holds for a moment and fades out (or on a click).</summary>
public sealed class SplashWindow : Window
{
    /// <summary>
    /// Fixed card size in device-independent pixels, shared by the window, the stage width, the
    /// ground track and the outer border so they all line up.
    /// </summary>
    private const double CardWidth = 440, CardHeight = 340;

    public SplashWindow()
    {
        WindowStyle = WindowStyle.None;
        // A transparent window requires WindowStyle None, which is set on the line above. Together
        // with the transparent background, this lets the card's rounded corners show whatever is
        // behind the window.
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        Topmost = true;
        ResizeMode = ResizeMode.NoResize;
        Width = CardWidth;
        Height = CardHeight;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Cursor = Cursors.Hand;
        Content = BuildCard();
        // Starts invisible so nothing flashes before the Loaded handler fades opacity from 0 to 1.
        Opacity = 0;
        Loaded += (_, _) =>
        {
            BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220)));
            // The hold timer starts together with the 220 ms fade-in. The card therefore starts
            // fading out about 2.1 s after loading and is closed about 2.36 s after loading,
            // unless a click comes first.
            var hold = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(2100) };
            // Stopping inside the tick makes the timer fire only once. FadeOut's own guard covers
            // the case where a click has already started closing.
            hold.Tick += (_, _) => { hold.Stop(); FadeOut(); };
            hold.Start();
        };
        // Any mouse button press dismisses the card early, and the hand cursor set above signals
        // that it is clickable.
        MouseDown += (_, _) => FadeOut();
    }

    /// <summary>
    /// ColorConverter returns an object, so the result is unboxed to Color; a malformed string
    /// throws.
    /// </summary>
    private static Color C(string hex) => (Color)ColorConverter.ConvertFromString(hex);

    /// <summary>A self-contained splash card element.</summary>
    public static FrameworkElement BuildCard()
    {
        // Requires a running WPF Application whose resources define Mono, Accent, Line, Text,
        // Text2, Dim and WindowBg. The casts expect a FontFamily, a SolidColorBrush and Brushes
        // respectively.
        var res = Application.Current.Resources;
        var mono = (FontFamily)res["Mono"];
        var accent = (SolidColorBrush)res["Accent"];

        // Top 170 px band where the animation plays. ClipToBounds hides the snail while its
        // translation places it left of x 0.
        var stage = new Canvas { Width = CardWidth, Height = 170, VerticalAlignment = VerticalAlignment.Top, ClipToBounds = true };
        // A fixed seed gives the same dot sizes, positions and timings on every build, unlike the
        // joke below, which uses Random.Shared.
        var rnd = new Random(11);
        for (int i = 0; i < 18; i++)   // fireflies, faint
        {
            // Diameter 1.0 to 2.6 px, left 20 to 420 and top 12 to 92, keeping the dots in the
            // upper part of the 170 px stage.
            var d = 1.0 + rnd.NextDouble() * 1.6;
            var dot = new Ellipse { Width = d, Height = d, Fill = new SolidColorBrush(C("#E8DDF5")) };
            Canvas.SetLeft(dot, 20 + rnd.NextDouble() * 400);
            Canvas.SetTop(dot, 12 + rnd.NextDouble() * 80);
            stage.Children.Add(dot);
            // Each dot pulses between 0.9 and 0.15 opacity for 500 to 1399 ms each way, forever,
            // with a start delay of 0 to 599 ms so the dots don't blink in step.
            dot.BeginAnimation(OpacityProperty, new DoubleAnimation(0.9, 0.15,
                TimeSpan.FromMilliseconds(500 + rnd.Next(900)))
            { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, BeginTime = TimeSpan.FromMilliseconds(rnd.Next(600)) });
        }

        var track = new Rectangle { Width = CardWidth, Height = 1, Fill = (Brush)res["Line"] };
        // A 1 px ground line at y 151. The snail canvas sits at top 62 and its foot reaches y 88,
        // so the foot's lowest point is at 150, resting on this line.
        Canvas.SetTop(track, 151);
        stage.Children.Add(track);
        var trail = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 0) };
        trail.GradientStops.Add(new GradientStop(Color.FromArgb(0, 0x8F, 0xE3, 0xD0), 0));
        // The gradient runs from fully transparent at the left to mostly opaque at the right, so
        // the trail fades out behind the snail and is strongest under it.
        trail.GradientStops.Add(new GradientStop(Color.FromArgb(0xC0, 0x8F, 0xE3, 0xD0), 1));
        var trace = new Rectangle
        {
            Height = 3, Width = 0, Fill = trail, RadiusX = 1.5, RadiusY = 1.5,
            Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = C("#8FE3D0"), BlurRadius = 10, ShadowDepth = 0, Opacity = 0.8 }
        };
        // The trail is 3 px tall at top 148, so its bottom edge meets the track at 151. Its width
        // starts at 0 and is animated below.
        Canvas.SetTop(trace, 148);
        stage.Children.Add(trace);

        var snail = BuildSnail();
        Canvas.SetTop(snail, 62);
        // The snail's Canvas.Left stays 0 and only this translation moves it. The starting offset
        // of -130 equals the snail's width, so it begins entirely off the stage.
        var move = new TranslateTransform(-130, 0);
        snail.RenderTransform = move;
        stage.Children.Add(snail);
        var glide = TimeSpan.FromMilliseconds(1700);   // crawl only: slow, readable
        var ease = new QuadraticEase { EasingMode = EasingMode.EaseOut };
        // Snail and trail share the same duration and easing, so they stay in step. At progress e,
        // the snail's left edge is at -130 + 291e and the trail ends at 171e, which is 130 - 120e
        // px into the snail. The trail's tip therefore starts at the snail's front edge and ends
        // 10 px in, near the tail, when the snail stops at 161.
        move.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(-130, 161, glide) { EasingFunction = ease });
        trace.BeginAnimation(FrameworkElement.WidthProperty, new DoubleAnimation(0, 171, glide) { EasingFunction = ease });

        var title = new TextBlock
        {
            Text = "LORVAREL SNAIL CAM", FontFamily = mono, FontSize = 27, FontWeight = FontWeights.Bold,
            Foreground = (Brush)res["Text"], HorizontalAlignment = HorizontalAlignment.Center,
            Effect = new System.Windows.Media.Effects.DropShadowEffect
                { Color = accent.Color, BlurRadius = 22, ShadowDepth = 0, Opacity = 0.85 }
        };
        var by = new TextBlock
        {
            Text = "B Y   F E R N   W O R K S", FontFamily = mono, FontSize = 10,
            Foreground = (Brush)res["Text2"], HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 9, 0, 0)
        };
        // The Grid stacks all three children in one cell. The 196 px top margin puts the text
        // below the 170 px stage, and the joke is bottom-aligned 20 px above the card's edge.
        var words = new StackPanel { VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 196, 0, 0) };
        words.Children.Add(title);
        words.Children.Add(by);
        var jokes = new[] { "slow and steady", "hurry up and wait", "patience, fast-forwarded",
                            "watch paint dry, faster", "the snail's-eye view", "time flies. snails don't." };
        // Random.Shared picks a possibly different line on each build.
        var joke = new TextBlock
        {
            Text = jokes[Random.Shared.Next(jokes.Length)], FontFamily = mono, FontSize = 11,
            Foreground = (Brush)res["Dim"], HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, 20)
        };

        // night-garden backdrop: a soft violet bloom over the theme's background
        var sky = new RadialGradientBrush
        {
            Center = new Point(0.5, 0.35), GradientOrigin = new Point(0.5, 0.35), RadiusX = 0.6, RadiusY = 0.5
        };
        // The bloom is centred 35% of the way down the card, over the stage. It fades to fully
        // transparent at its rim so the WindowBg of the outer border shows through.
        sky.GradientStops.Add(new GradientStop(Color.FromArgb(0x48, 0x5A, 0x2E, 0x5C), 0));
        sky.GradientStops.Add(new GradientStop(Color.FromArgb(0x00, 0x13, 0x10, 0x1A), 1));
        var body = new Grid { Background = sky };
        body.Children.Add(stage);
        body.Children.Add(words);
        body.Children.Add(joke);

        // The outer Border draws the theme background and a 1 px outline, and the inner Border
        // clips the stacked content.
        return new Border
        {
            Width = CardWidth, Height = CardHeight, Background = (Brush)res["WindowBg"],
            BorderBrush = (Brush)res["Line"], BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10),
            Child = new Border { CornerRadius = new CornerRadius(10), ClipToBounds = true, Child = body }
        };
    }

    /// <summary>The snail itself: lavender foot and eye stalks, coral spiral shell and a glowing camera lens.</summary>
    public static Canvas BuildSnail()
    {
        // All coordinates below are in this 130 x 90 local space. BuildCard positions and moves
        // the snail as a whole.
        var snail = new Canvas { Width = 130, Height = 90 };

        // lavender foot + tail
        var lav = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
        lav.GradientStops.Add(new GradientStop(C("#E3D3F0"), 0));
        lav.GradientStops.Add(new GradientStop(C("#A58BBE"), 1));
        snail.Children.Add(new System.Windows.Shapes.Path
        {
            Data = Geometry.Parse("M 6,88 C 0,88 0,77 12,75 L 98,73 C 104,73 106,62 106,50 C 106,40 112,36 118,37 C 126,38 128,48 126,60 L 124,80 C 123,86 120,88 114,88 Z"),
            Fill = lav
        });
        // two eye stalks
        foreach (var (sx, tx, ty) in new[] { (112.0, 104.0, 14.0), (121.0, 126.0, 12.0) })
        {
            // Each tuple gives the stalk's base x (at y 40) and its tip x and y. The eye is
            // centred on the tip, while the pupil, centred at (tx + 1.25, ty - 0.25), sits
            // slightly right of centre, toward the direction the snail crawls.
            snail.Children.Add(new Line { X1 = sx, Y1 = 40, X2 = tx, Y2 = ty,
                Stroke = new SolidColorBrush(C("#CDB9DE")), StrokeThickness = 3, StrokeStartLineCap = PenLineCap.Round });
            var eye = new Ellipse { Width = 8, Height = 8, Fill = new SolidColorBrush(C("#E3D3F0")) };
            Canvas.SetLeft(eye, tx - 4); Canvas.SetTop(eye, ty - 4); snail.Children.Add(eye);
            var pupil = new Ellipse { Width = 3.5, Height = 3.5, Fill = new SolidColorBrush(C("#13101A")) };
            Canvas.SetLeft(pupil, tx - 0.5); Canvas.SetTop(pupil, ty - 2); snail.Children.Add(pupil);
        }
        // shell
        var shellFill = new RadialGradientBrush
        {
            GradientOrigin = new Point(0.35, 0.3), Center = new Point(0.45, 0.4), RadiusX = 0.7, RadiusY = 0.7
        };
        shellFill.GradientStops.Add(new GradientStop(C("#FFC3A0"), 0));
        shellFill.GradientStops.Add(new GradientStop(C("#FF8A5C"), 0.55));
        shellFill.GradientStops.Add(new GradientStop(C("#C9583A"), 1));
        var shell = new Ellipse { Width = 66, Height = 66, Fill = shellFill, Stroke = new SolidColorBrush(C("#8E3B28")), StrokeThickness = 2 };
        // The 66 px shell at (23, 11) is centred on (56, 44), the same centre the spiral and lens
        // use.
        Canvas.SetLeft(shell, 23); Canvas.SetTop(shell, 11);
        snail.Children.Add(shell);
        // shell spiral (2.3 turns, outside in)
        var spiral = new PathFigure { IsClosed = false };
        var poly = new PolyLineSegment();
        // Takes 161 samples with t from 0 to 1. The angle starts at -π/2, which points straight up
        // because y grows downward, and turns 2.3 times while the radius shrinks from 29 to 9. The
        // first point, (56, 15), becomes the figure's StartPoint and the other 160 form the
        // polyline.
        for (int i = 0; i <= 160; i++)
        {
            double t = (double)i / 160;
            double ang = -Math.PI / 2 + t * 2.3 * 2 * Math.PI;
            double rr = 29 - t * 20;
            var pt = new Point(56 + rr * Math.Cos(ang), 44 + rr * Math.Sin(ang));
            if (i == 0) spiral.StartPoint = pt; else poly.Points.Add(pt);
        }
        spiral.Segments.Add(poly);
        snail.Children.Add(new System.Windows.Shapes.Path
        {
            Data = new PathGeometry([spiral]),
            Stroke = new SolidColorBrush(C("#8E3B28")), StrokeThickness = 2.4, StrokeLineJoin = PenLineJoin.Round
        });
        var lens = new Ellipse
        {
            Width = 16, Height = 16, Fill = new RadialGradientBrush(C("#8FE3D0"), C("#1D4A4A")) { GradientOrigin = new Point(0.35, 0.35) },
            Stroke = new SolidColorBrush(C("#13101A")), StrokeThickness = 2,
            Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = C("#8FE3D0"), BlurRadius = 12, ShadowDepth = 0, Opacity = 0.9 }
        };
        // The 16 px lens at (48, 36) is centred on (56, 44). Its radius of 8 plus half the 2 px
        // stroke reaches 9, which is exactly where the spiral ends.
        Canvas.SetLeft(lens, 48); Canvas.SetTop(lens, 36);
        snail.Children.Add(lens);
        var glint = new Ellipse { Width = 4, Height = 4, Fill = Brushes.White, Opacity = 0.85 };
        // The glint's centre, (53.5, 41.5), sits up and to the left of the lens centre, matching
        // the gradient origin of 0.35.
        Canvas.SetLeft(glint, 51.5); Canvas.SetTop(glint, 39.5);
        snail.Children.Add(glint);
        return snail;
    }

    /// <summary>
    /// Set once the fade-out starts, so a timer tick or a later click can't start a second fade or
    /// call Close twice.
    /// </summary>
    private bool _closing;
    private void FadeOut()
    {
        if (_closing) return;
        _closing = true;
        // Animates from the current opacity, so a click during the fade-in fades out from wherever
        // the fade-in had reached. BeginAnimation replaces the running fade-in, and Close runs
        // only when this 260 ms fade completes.
        var a = new DoubleAnimation(Opacity, 0, TimeSpan.FromMilliseconds(260));
        a.Completed += (_, _) => Close();
        BeginAnimation(OpacityProperty, a);
    }
}
