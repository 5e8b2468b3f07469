using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace SnailCam;

/// <summary>
/// Connection to Windows.
/// </summary>
public static class Native
{
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    [DllImport("kernel32.dll")]
    private static extern uint SetThreadExecutionState(uint flags);

    /// <summary>The dark title bar: asked of Windows, and a window Windows does not know about yet gets it once its handle exists.</summary>
    public static void DarkTitleBar(Window window)
    {
        var helper = new WindowInteropHelper(window);
        if (helper.Handle != IntPtr.Zero)
        {
            Tint(helper.Handle);
            return;
        }

        // Before the window is first shown its handle is zero, so the tint waits for
        // SourceInitialized, which fires once the handle exists.
        window.SourceInitialized += (_, _) => Tint(new WindowInteropHelper(window).Handle);
    }

    private static void Tint(IntPtr hwnd)
    {
        if (hwnd == IntPtr.Zero)
        {
            return;
        }

        // Colours are COLORREF values laid out as 0x00BBGGRR, with red in the lowest byte; 4 is
        // the size of each int passed.
        int dark = 1;
        DwmSetWindowAttribute(hwnd, 20, ref dark, 4);
        int caption = 0x001A1013;
        DwmSetWindowAttribute(hwnd, 35, ref caption, 4);
        int text = 0x00C9A9BB;
        DwmSetWindowAttribute(hwnd, 36, ref text, 4);
        int edge = 0x0048_303A;
        DwmSetWindowAttribute(hwnd, 34, ref edge, 4);
    }

    /// <summary>
    /// The computer does not go to sleep while the webcam is on.
    /// </summary>
    public static void KeepAwake(bool on)
    {
        const uint continuous = 0x8000_0000;
        const uint systemRequired = 0x0000_0001;
        // The continuous flag holds the request until the next call, so passing it alone withdraws
        // the system-required request.
        SetThreadExecutionState(on ? continuous | systemRequired : continuous);
    }

    public static void Open(string target)
    {
        try
        {
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
        }
        catch
        {
        }
    }
}
