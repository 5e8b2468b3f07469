using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SnailCam;

/// <summary>Small windows built in code, as the Tips window is.</summary>
public static class Dialogs
{
    /// <summary>The About box: the snail, the name, the maker and the version.</summary>
    public static Window BuildAbout(Window owner)
    {
        var res = Application.Current.Resources;
        var window = new Window
        {
            Title = "About - LORVAREL Snail Cam",
            SizeToContent = SizeToContent.WidthAndHeight,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            Owner = owner,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Style = (Style)res["LorvarelWindow"]
        };
        Native.DarkTitleBar(window);

        var stack = new StackPanel { Margin = new Thickness(40, 28, 40, 26) };
        var snail = SplashWindow.BuildSnail();
        snail.HorizontalAlignment = HorizontalAlignment.Center;
        stack.Children.Add(snail);
        stack.Children.Add(new TextBlock
        {
            Text = "LORVAREL SNAIL CAM", FontFamily = (FontFamily)res["Mono"], FontSize = 22, FontWeight = FontWeights.Bold,
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 16, 0, 0)
        });
        stack.Children.Add(new TextBlock
        {
            Text = "by Fern Works", Foreground = (Brush)res["Text2"], HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 6, 0, 0)
        });
        stack.Children.Add(new TextBlock
        {
            Text = "Version " + typeof(App).Assembly.GetName().Version?.ToString(3), Foreground = (Brush)res["Dim"],
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 4, 0, 0)
        });
        var close = new Button
        {
            Content = "CLOSE", Style = (Style)res["PrimaryButton"], Width = 140, IsCancel = true, IsDefault = true,
            Margin = new Thickness(0, 24, 0, 0)
        };
        close.Click += (_, _) => window.Close();
        stack.Children.Add(close);
        window.Content = stack;
        return window;
    }
}
