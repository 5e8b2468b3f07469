namespace SnailCam;

/// <summary>
/// What part of the camera's picture ends up in the photos: zoom (1 = all of it), the centre of
/// the view as fractions of the frame, the shape ("full", "square" or "tall") and the rotation
/// in degrees (0, 90, 180 or 270).
/// </summary>
public sealed record Framing(double Zoom, double X, double Y, string Shape, int Rotation)
{
    /// <summary>The same values as Settings' defaults.</summary>
    public static Framing Default { get; } = new(1, 0.5, 0.5, "full", 0);

    /// <summary>
    /// The crop inside a frame of this size (already rotated): the largest rectangle of the
    /// shape's aspect that fits, divided by the zoom, centred on (X, Y) and kept inside the frame.
    /// The preview and the saved photos both use it, so what is seen is what is saved.
    /// </summary>
    public (int X, int Y, int Width, int Height) Crop(int width, int height)
    {
        // Width over height; "tall" is the 9:16 phone shape.
        double aspect = Shape switch { "square" => 1, "tall" => 9.0 / 16, _ => (double)width / height };
        double fit = Math.Min(width, height * aspect) / Zoom;
        // Rounding may not push the crop past the frame.
        int w = (int)Math.Min(width, Math.Round(fit)), h = (int)Math.Min(height, Math.Round(fit / aspect));
        int x = Math.Clamp((int)Math.Round(X * width - w / 2.0), 0, width - w);
        int y = Math.Clamp((int)Math.Round(Y * height - h / 2.0), 0, height - h);
        return (x, y, w, h);
    }
}
