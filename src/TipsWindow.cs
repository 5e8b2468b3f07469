/*
 * Builds the Tips window in code, with no XAML: a scrolling column of headings, paragraphs, bullet
 * rows and two preset tables whose USE buttons pass an interval in seconds back through a
 * caller-supplied callback. A park G-code section reads its starting values from the Settings
 * object. Each valid edit writes the values back, saves them and regenerates the text with
 * MakeParkGcode. MakeParkGcode is public and pure, so the same lines can be produced outside the
 * window. Build only constructs the window; showing it is left to the caller.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace SnailCam;

/// <summary>
/// The Tips window: advice on taking a time-lapse, preset photo intervals
/// with a USE button each, and park G-code for 3D printers.
/// </summary>
public static class TipsWindow
{
    /// <summary>
    /// Looks up a brush by resource key in the application's resources; the cast throws if the key
    /// holds something other than a Brush.
    /// </summary>
    private static Brush B(string key) => (Brush)Application.Current.Resources[key];

    /// <summary>
    /// Returns the window without showing it. A null useInterval disables every USE button and adds
    /// a note explaining why. The settings object is kept by the park G-code section and written to
    /// while the window is open.
    /// </summary>
    public static Window Build(Window? owner, Action<double>? useInterval, Settings settings)
    {
        var window = new Window
        {
            Title = "Tips - LORVAREL Snail Cam",
            Width = 640,
            Height = 700,
            MinWidth = 520,
            MinHeight = 400,
            ShowInTaskbar = false,
            WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
            Style = (Style)Application.Current.Resources["LorvarelWindow"]
        };
        // Owner is set only when one is given, matching the CenterOwner/CenterScreen choice above,
        // which needs an owner to center on.
        if (owner != null) window.Owner = owner;
        Native.DarkTitleBar(window);

        var stack = new StackPanel { Margin = new Thickness(30, 24, 30, 26) };

        stack.Children.Add(new TextBlock
        {
            Text = "TIPS",
            FontSize = 22,
            FontWeight = FontWeights.Bold,
            Foreground = B("Text"),
            Effect = (Effect)Application.Current.Resources["GlowSoft"]
        });

        stack.Children.Add(Para(
            "Good time-lapses mostly come down to three things: how often you snap, " +
            "steady light, and a camera that doesn't move.", top: 8));

        stack.Children.Add(Heading("HOW OFTEN TO SNAP"));
        stack.Children.Add(Para(
            "Decide how long you want the video to be. About 30 seconds is a good " +
            "length. At 30 FPS that's 900 photos, so divide how long the thing " +
            "takes by 900. The green line under the settings shows what an hour " +
            "turns into, so you can check before you press Start."));
        // The video column is fixed text, not computed. Example for the first row: 1 hour is 3600
        // s, and 3600 / 4 s gives 900 photos; 900 / 30 FPS gives 30 s of video.
        stack.Children.Add(Table(useInterval,
            ("Runs for 1 hour", 4, "~30 s"),
            ("Runs for 2-3 hours", 10, "25-35 s"),
            ("Runs for 5 hours", 20, "30 s"),
            ("Runs for 10+ hours", 30, "40 s+")));

        stack.Children.Add(Heading("GOOD STARTING POINTS"));
        // The 600-second row displays as "10 min" through Every. 3 days is 259200 s, and 259200 /
        // 600 gives 432 photos, or about 14 s at 30 FPS.
        stack.Children.Add(Table(useInterval,
            ("3D print (most prints)", 10, "≈ 3 hr → 36 s"),
            ("Clouds rolling by", 2, "≈ 15 min → 15 s"),
            ("Sunset or sunrise", 5, "≈ 1 hr → 24 s"),
            ("Drawing, painting, LEGO build", 3, "≈ 1 hr → 40 s"),
            ("Bread or dough rising", 30, "≈ 2 hr → 8 s"),
            ("Plants growing (over days)", 600, "≈ 3 days → 14 s")));

        // Pairs with the disabled USE buttons that Table creates when no callback is given.
        if (useInterval == null)
            stack.Children.Add(Para("The USE buttons come back when the time-lapse is stopped.",
                "Dim", top: 8));

        stack.Children.Add(Heading("ZOOM AND FRAMING"));
        stack.Children.Add(Bullet("Zoom with the slider under the picture,",
            "or scroll on the picture. Then drag the picture to choose what's in view. Double-click it to zoom back out."));
        stack.Children.Add(Bullet("Pick 4K when you zoom in.",
            "Zooming crops the picture, so starting from a bigger picture keeps it sharp. The size in the corner of the preview is what you'll get."));
        stack.Children.Add(Bullet("SQUARE or TALL",
            "crop the video to that shape. TALL is the phone shape for Shorts, TikTok and Reels."));
        stack.Children.Add(Bullet("Camera on its side or upside down?",
            "Press TURN until the picture is the right way up. RESET puts everything back."));

        stack.Children.Add(Heading("3D PRINTERS"));
        stack.Children.Add(Bullet("The print head will jump around.",
            "Snail Cam snaps on a timer, so the head is somewhere different in every photo. " +
            "The smooth \"the model just grows\" look comes from the printer parking the head and snapping once per layer (OctoPrint, or a Bambu's own time-lapse). " +
            "A timed one still looks great, just busier."));
        stack.Children.Add(Bullet("Start before the print does", "so you catch the first layer, and stop once the model is done."));
        stack.Children.Add(Bullet("Zoom in on the bed.",
            "Zoom until the build plate fills the picture so the model is the star, and pick 4K so it stays sharp."));
        stack.Children.Add(Bullet("Light it.", "Use the printer's own light or a lamp. An overnight print in a dark room makes a dark video."));

        stack.Children.Add(Heading("PARK G-CODE FOR YOUR SLICER"));
        stack.Children.Add(Para(
            "These lines move the print head to a corner and hold it still at every layer, " +
            "so every photo shows the model with the head out of the way. " +
            "In OrcaSlicer, paste them into Printer settings → Machine G-code → Time lapse G-code. " +
            "Pick a corner the camera can see that's clear of your print, and do a short test print first."));
        // This section edits and saves the caller's settings on every valid keystroke, not only
        // when the window closes.
        stack.Children.Add(ParkGcode(settings));

        stack.Children.Add(Heading("EVERY TIME-LAPSE"));
        stack.Children.Add(Bullet("Lock the camera's light.",
            "Webcams keep adjusting brightness, colour and focus, which makes a time-lapse flicker. Press CAMERA SETTINGS and untick Auto for Exposure, Focus and White Balance, with the room lit the way it will be. Check again after unplugging the camera or restarting."));
        stack.Children.Add(Bullet("Keep the light steady.",
            "Daylight changing over a few hours makes the video flicker. A lamp is steadier than a window. " +
            "(For sunsets, the changing light is the point.)"));
        stack.Children.Add(Bullet("Lock the camera down.", "Tape it or use a stand. Even a small bump shows up as a jump in the video."));
        stack.Children.Add(Bullet("Leave the PC on.", "Snail Cam stops the PC going to sleep while it runs. The screen can still switch off, which is fine."));
        stack.Children.Add(Bullet("Watch the disk space on long runs.",
            "The photos are kept until the video is made. A long 4K run can take a few GB for a while."));
        stack.Children.Add(Bullet("If it gets cut off,", "say by a Windows Update restart, the photos are kept. Open Snail Cam again and it offers to make the video."));

        // With both IsCancel and IsDefault set, Esc and Enter each raise Click, so either key
        // closes the window.
        var ok = new Button
        {
            Content = "GOT IT",
            Style = (Style)Application.Current.Resources["PrimaryButton"],
            Width = 140,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 24, 0, 0),
            IsCancel = true,
            IsDefault = true
        };
        ok.Click += (_, _) => window.Close();
        stack.Children.Add(ok);

        // Wrapping the stack in a ScrollViewer lets the content run past the 700-pixel height; the
        // bar appears only when needed.
        window.Content = new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        return window;
    }

    /// <summary>The exact lines that go into the Time lapse G-code slot.</summary>
    public static string MakeParkGcode(double x, double y, double holdSeconds, bool retract)
    {
        // InvariantCulture keeps a '.' decimal point in the G-code on machines whose locale uses a
        // comma. "0.##" keeps at most two decimals and drops trailing zeros, so 200 prints as
        // "200" and 12.5 as "12.5".
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        string F(double v) => v.ToString("0.##", inv);
        var lines = new List<string>
        {
            "; LORVAREL Snail Cam: park the print head for the time-lapse photo"
        };
        // The retract and its matching push-back are both optional. The -0.8/+0.8 E moves cancel
        // out only under relative extrusion, which is why the UI note ties the checkbox to Orca's
        // relative E setting.
        if (retract)
            lines.Add("G1 E-0.8 F2400          ; pull the filament back so it doesn't ooze");
        // The Z lift is relative (G91), the park move is absolute (G90), and the drop back is
        // relative again. The final G90 leaves the printer in absolute mode for the moves that
        // follow.
        lines.Add("G91                     ; relative moves");
        lines.Add("G1 Z0.4 F900            ; lift a little so the nozzle clears the print");
        lines.Add("G90                     ; back to absolute moves");
        // PadRight(24) pushes each trailing comment into the same column as the hand-aligned lines
        // around it.
        lines.Add($"G1 X{F(x)} Y{F(y)} F12000".PadRight(24) + "; park where the camera can see the head");
        // The dwell is given in milliseconds: a hold of 1.5 s becomes G4 P1500, and 0.2 s becomes
        // G4 P200.
        lines.Add($"G4 P{(int)Math.Round(holdSeconds * 1000)}".PadRight(24) + "; hold still for the photo");
        lines.Add("G91");
        lines.Add("G1 Z-0.4 F900           ; back down");
        lines.Add("G90");
        if (retract)
            lines.Add("G1 E0.8 F2400           ; push the filament back");
        // Joined with Environment.NewLine, so the copied text uses the platform line ending.
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>Park position, hold and copy-ready G-code.</summary>
    private static FrameworkElement ParkGcode(Settings settings)
    {
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        TextBox MakeNumberBox(double value, double width) => new()
        {
            Text = value.ToString("0.##", inv),
            Width = width,
            Margin = new Thickness(0, 0, 14, 0)
        };

        // Trims the text and reads ',' as a decimal point, so "12,5" parses as 12.5. The range
        // check is inclusive, and a parse failure returns false.
        bool TryReadNumber(TextBox box, double min, double max, out double value) =>
            double.TryParse(box.Text.Trim().Replace(',', '.'), System.Globalization.NumberStyles.Float, inv, out value)
            && value >= min && value <= max;

        TextBlock Label(string text) => new()
        {
            Text = text,
            Foreground = B("Dim"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0)
        };

        var panel = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };

        // The boxes start from the saved settings. Their TextChanged handlers are attached later,
        // so filling them here does not trigger ApplyInputs.
        var xBox = MakeNumberBox(settings.ParkX, 64);
        var yBox = MakeNumberBox(settings.ParkY, 64);
        var holdBox = MakeNumberBox(settings.ParkHoldSeconds, 52);

        var position = new WrapPanel();
        position.Children.Add(Label("PARK X"));
        position.Children.Add(xBox);
        position.Children.Add(Label("Y"));
        position.Children.Add(yBox);
        position.Children.Add(Label("HOLD"));
        position.Children.Add(holdBox);
        position.Children.Add(new TextBlock { Text = "seconds", Foreground = B("Text2"), VerticalAlignment = VerticalAlignment.Center });
        panel.Children.Add(position);

        var retract = new CheckBox
        {
            Content = "Pull the filament back while parked",
            IsChecked = settings.ParkRetract,
            Margin = new Thickness(2, 14, 0, 0)
        };
        panel.Children.Add(retract);
        panel.Children.Add(new TextBlock
        {
            Text = "Only tick this if Orca's \"Use relative E distances\" is on (Printer settings → General). Stops oozing while parked.",
            Foreground = B("Dim"),
            FontSize = 11.5,
            TextWrapping = TextWrapping.Wrap,
            TextTrimming = TextTrimming.None,
            Margin = new Thickness(30, 4, 0, 0)
        });

        // A NaN height means auto height, so the box grows to show every generated line. Because
        // it is read-only, the user can still select the text and copy it by hand.
        var code = new TextBox
        {
            IsReadOnly = true,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.NoWrap,
            Height = double.NaN,
            Padding = new Thickness(12, 10, 12, 10),
            Margin = new Thickness(0, 12, 0, 0),
            FontSize = 12.5,
            Foreground = B("Trail"),
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalContentAlignment = VerticalAlignment.Top
        };
        panel.Children.Add(code);

        var note = new TextBlock { Foreground = B("Dim"), FontSize = 11.5, Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap };

        var copy = new Button
        {
            Content = "COPY G-CODE",
            Style = (Style)Application.Current.Resources["PrimaryButton"],
            Width = 160,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 10, 0, 0)
        };
        panel.Children.Add(copy);
        panel.Children.Add(note);

        // Validates all three boxes together. Only when all pass does it store the four values,
        // save the settings, rebuild the G-code and clear the note. If any box fails, the copy
        // button is disabled, the code box keeps the last valid G-code, and nothing is saved.
        void ApplyInputs()
        {
            bool xOk = TryReadNumber(xBox, -1000, 1000, out double px);
            bool yOk = TryReadNumber(yBox, -1000, 1000, out double py);
            // The hold limits of 0.2 to 30 seconds match the range quoted in the error note below.
            bool holdOk = TryReadNumber(holdBox, 0.2, 30, out double hold);
            copy.IsEnabled = xOk && yOk && holdOk;

            if (xOk && yOk && holdOk)
            {
                settings.ParkX = px;
                settings.ParkY = py;
                settings.ParkHoldSeconds = hold;
                // The checkbox is read here rather than passed in, so a valid edit in any box also
                // saves the current retract choice.
                settings.ParkRetract = retract.IsChecked == true;
                settings.Save();
                code.Text = MakeParkGcode(px, py, hold, settings.ParkRetract);
                note.Text = "";
                note.Foreground = B("Dim");
            }
            else
            {
                note.Text = "Type numbers: X and Y in millimetres, hold between 0.2 and 30 seconds.";
                note.Foreground = B("Bad");
            }
        }

        xBox.TextChanged += (_, _) => ApplyInputs();
        yBox.TextChanged += (_, _) => ApplyInputs();
        holdBox.TextChanged += (_, _) => ApplyInputs();
        retract.Click += (_, _) => ApplyInputs();
        // Clipboard failures are caught and retried up to five times, with a 60 ms sleep on the UI
        // thread between tries, so a failing copy blocks the window for about 300 ms before the
        // fallback note appears. On success the button keeps its "✓ COPIED" label; later edits do
        // not reset it.
        copy.Click += (_, _) =>
        {
            // Another app can hold the clipboard for a moment; a second try usually wins.
            for (int attempt = 0; attempt < 5; attempt++)
            {
                try
                {
                    Clipboard.SetText(code.Text);
                    copy.Content = "✓ COPIED";
                    note.Text = "Now paste it into Orca: Printer settings → Machine G-code → Time lapse G-code.";
                    return;
                }
                catch
                {
                    System.Threading.Thread.Sleep(60);
                }
            }
            note.Text = "Couldn't reach the clipboard. Select the lines above and press Ctrl+C instead.";
        };

        // The explicit first call fills the code box, sets the copy button's state and saves the
        // settings before the window appears, since no TextChanged event has fired yet.
        ApplyInputs();
        return panel;
    }

    /// <summary>
    /// The large top margin separates each section from the one before it.
    /// </summary>
    private static TextBlock Heading(string text) => new()
    {
        Text = text,
        FontSize = 12.5,
        FontWeight = FontWeights.Bold,
        Foreground = B("Accent"),
        Margin = new Thickness(0, 26, 0, 8)
    };

    /// <summary>
    /// brush is a resource key looked up through B, not a Brush. top adds space above the paragraph
    /// only.
    /// </summary>
    private static TextBlock Para(string text, string brush = "Text2", double top = 0) => new()
    {
        Text = text,
        Foreground = B(brush),
        TextWrapping = TextWrapping.Wrap,
        TextTrimming = TextTrimming.None,
        LineHeight = 20,
        Margin = new Thickness(0, top, 0, 0)
    };

    /// <summary>
    /// A two-column grid: a fixed 20-pixel column holds the dot, and the text wraps in the
    /// remaining width. The lead is a bold Run in the brighter "Text" brush, and the rest follows
    /// after a single space.
    /// </summary>
    private static FrameworkElement Bullet(string lead, string rest)
    {
        var text = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            TextTrimming = TextTrimming.None,
            LineHeight = 20,
            Foreground = B("Text2")
        };
        text.Inlines.Add(new Run(lead) { Foreground = B("Text"), FontWeight = FontWeights.Bold });
        text.Inlines.Add(new Run(" " + rest));

        var grid = new Grid { Margin = new Thickness(0, 0, 0, 10) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        var dot = new TextBlock { Text = "•", Foreground = B("Trail"), FontWeight = FontWeights.Bold };
        grid.Children.Add(dot);
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);
        return grid;
    }

    /// <summary>A preset table: photo every X seconds -> video at 30 FPS, with a USE button per row.</summary>
    private static FrameworkElement Table(Action<double>? use, params (string feed, double seconds, string video)[] rows)
    {
        var grid = new Grid { Margin = new Thickness(0, 10, 0, 0) };
        // The columns are the name (taking the leftover width), two fixed-width value columns, and
        // the USE button, sized to its content.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Header row; the name and button columns have no title.
        var headerTexts = new[] { "", "SNAP EVERY", "VIDEO AT 30 FPS", "" };
        // Row 0 is the header, so data row i goes into grid row i + 1.
        grid.RowDefinitions.Add(new RowDefinition());
        for (int c = 0; c < headerTexts.Length; c++)
        {
            var h = new TextBlock
            {
                Text = headerTexts[c],
                FontSize = 10.5,
                Foreground = B("Dim"),
                Margin = new Thickness(0, 0, 0, 4)
            };
            Grid.SetColumn(h, c);
            grid.Children.Add(h);
        }

        for (int i = 0; i < rows.Length; i++)
        {
            var (feed, seconds, video) = rows[i];
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(36) });
            int row = i + 1;

            // Shade every other row so the eye can follow across; the band reaches
            // 8 past the grid on each side.
            var shade = new Border
            {
                Background = i % 2 == 0 ? B("Panel") : Brushes.Transparent,
                CornerRadius = new CornerRadius(4),
                Margin = new Thickness(-8, 1, -8, 1)
            };
            Grid.SetRow(shade, row);
            Grid.SetColumnSpan(shade, 4);
            grid.Children.Add(shade);

            // A local function so each cell captures this iteration's row number.
            void AddCell(string text, int col, string brush, bool bold = false)
            {
                var t = new TextBlock
                {
                    Text = text,
                    Foreground = B(brush),
                    FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetRow(t, row);
                Grid.SetColumn(t, col);
                grid.Children.Add(t);
            }

            AddCell(feed, 0, "Text");
            AddCell(Every(seconds), 1, "Accent", bold: true);
            AddCell(video, 2, "Text2");

            // Each button captures its own row's seconds. Clicking one relabels only that button
            // to "✓ SET", so after several clicks more than one row can show SET.
            var useButton = new Button
            {
                Content = "USE",
                Height = 26,
                Padding = new Thickness(12, 0, 12, 0),
                FontSize = 11.5,
                VerticalAlignment = VerticalAlignment.Center,
                IsEnabled = use != null,
                ToolTip = "Snap a photo every " + Every(seconds)
            };
            useButton.Click += (_, _) =>
            {
                use?.Invoke(seconds);
                useButton.Content = "✓ SET";
            };
            Grid.SetRow(useButton, row);
            Grid.SetColumn(useButton, 3);
            grid.Children.Add(useButton);
        }

        return grid;
    }

    /// <summary>
    /// Whole multiples of 60 from 60 upward are shown in minutes, so 600 gives "10 min". Every
    /// other value is shown in seconds with at most one decimal, so 90 gives "90 s" and 2.5 gives
    /// "2.5 s".
    /// </summary>
    private static string Every(double s) =>
        s >= 60 && s % 60 == 0 ? $"{s / 60:0} min" : $"{s:0.#} s";
}
