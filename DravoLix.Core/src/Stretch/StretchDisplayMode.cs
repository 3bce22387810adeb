/*
 * Extension helpers that format a display mode's size and reduce width and height by their
 * greatest common divisor to a named aspect ratio.
 */
using DravoLix.Core.Stretch.Support;

namespace DravoLix.Core.Stretch;

public static class StretchDisplayMode
{
    public static string ResolutionLabel(this RawDisplayMode mode) => $"{mode.Width} × {mode.Height}";

    public static string AspectLabel(this RawDisplayMode mode) => AspectFor(mode.Width, mode.Height);

    public static string AspectFor(int w, int h)
    {
        if (h == 0) return "?";
        var g = Gcd(w, h);
        var rw = w / g;
        var rh = h / g;
        // Example: 1366x768 reduces by 2 to 683:384, labeled 16:9; 1280x800 reduces to 8:5,
        // labeled 16:10.
        return (rw, rh) switch
        {
            (4, 3)   => "4:3",
            (16, 9)  => "16:9",
            (5, 4)   => "5:4",
            (8, 5)   => "16:10",
            (16, 10) => "16:10",
            (683, 384) => "16:9",
            _        => $"{rw}:{rh}",
        };
    }

    private static int Gcd(int a, int b)
    {
        while (b != 0)
        {
            (a, b) = (b, a % b);
        }

        return a == 0 ? 1 : a;
    }
}
