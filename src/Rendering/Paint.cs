using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace LocoSim.Rendering;

/// <summary>
/// Builds and freezes the shared brushes, pens and palettes used by the world renderers.
/// Colours arrive as 24-bit values. Brushes are cached per colour, and round-capped pens
/// per (colour, width).
/// </summary>
public static class Paint
{
    /// <summary>
    /// These caches are plain dictionaries that are never cleared, so they grow by one entry per
    /// distinct key.
    /// </summary>
    private static readonly Dictionary<(Color Color, double Thickness), Pen> Pens = new();
    private static readonly Dictionary<Color, SolidColorBrush> Brushes = new();

    /// <summary>A colour from a 24-bit value: R in the top byte, G, then B.</summary>
    public static Color Rgb(uint rgb, byte alpha = 255) => Color.FromArgb(
        alpha, (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);

    public static SolidColorBrush Brush(Color c)
    {
        if (!Brushes.TryGetValue(c, out var b))
        {
            b = new SolidColorBrush(c);
            // The brush is frozen so it can be shared by every caller and read from other threads.
            // Once frozen it can never be changed, so callers must not modify it.
            b.Freeze();
            Brushes[c] = b;
        }
        return b;
    }

    public static SolidColorBrush Brush(uint rgb, byte alpha = 255) => Brush(Rgb(rgb, alpha));

    /// <summary>
    /// Only round-capped pens are cached, keyed by colour and width; other caps get a fresh frozen
    /// pen on every call. Width is matched exactly, so 1.5 and 1.50001 are cached as separate pens.
    /// </summary>
    public static Pen Pen(Color c, double thickness, PenLineCap cap = PenLineCap.Round) =>
        cap == PenLineCap.Round
            ? Pens.TryGetValue((c, thickness), out var p) ? p : Pens[(c, thickness)] = MakePen(c, thickness, cap)
            : MakePen(c, thickness, cap); // pens with other caps are not shared

    public static Pen Pen(uint rgb, double thickness, byte alpha = 255) => Pen(Rgb(rgb, alpha), thickness);

    private static Pen MakePen(Color c, double thickness, PenLineCap cap)
    {
        var pen = new Pen(Brush(c), thickness)
        {
            StartLineCap = cap,
            EndLineCap = cap,
            LineJoin = PenLineJoin.Round,
        };
        pen.Freeze();
        return pen;
    }

    /// <summary>A frozen dashed pen.</summary>
    public static Pen Dashed(Color c, double thickness, double dash, double gap)
    {
        // Dashed pens are never cached, so each call allocates a new pen and dash style.
        var pen = new Pen(Brush(c), thickness)
        {
            DashStyle = new DashStyle([dash, gap], 0),
            DashCap = PenLineCap.Flat,
        };
        pen.Freeze();
        return pen;
    }

    /// <summary>Darkens (negative amount) or lightens (positive) a colour, for shading.</summary>
    public static Color Shade(Color c, double amount)
    {
        // A positive amount moves each channel toward 255 and a negative one toward 0; alpha is
        // kept. With v = 100, an amount of 0.5 gives 100 + 155 * 0.5 = 177, and -0.5 gives 50. The
        // cast truncates, and amounts beyond ±1 fall outside 0–255 before the byte cast.
        byte Mix(byte v) => (byte)(amount >= 0 ? v + (255 - v) * amount : v * (1 + amount));
        return Color.FromArgb(c.A, Mix(c.R), Mix(c.G), Mix(c.B));
    }

    /// <summary>The colour palette of one backdrop.</summary>
    public static Land LandFor(string backdrop) => backdrop switch
    {
        "Winter" => new Land(
            Ground: Rgb(0xE8EEF2), Speckle: Rgb(0xC9D6DE), Hill: Rgb(0xF4F7F9),
            Mountain: Rgb(0xDDE5EA), Rock: Rgb(0x8C96A0), Water: Rgb(0x7FA9C4),
            Shore: Rgb(0xC5D3DC), Kind: "Winter"),
        "Desert" => new Land(
            Ground: Rgb(0xD9B47A), Speckle: Rgb(0xC69D60), Hill: Rgb(0xC99A5C),
            Mountain: Rgb(0xB07A45), Rock: Rgb(0x8F5E36), Water: Rgb(0x3E8FA8),
            Shore: Rgb(0xE6CC98), Kind: "Desert"),
        // The meadow's colours, but no ground is laid over the desktop that shows through.
        "Desktop" => LandFor("Meadow") with { Kind = "Desktop" },
        _ => new Land(
            Ground: Rgb(0x79A957), Speckle: Rgb(0x6A9A4A), Hill: Rgb(0x8DBA62),
            Mountain: Rgb(0x93A06E), Rock: Rgb(0x857A6C), Water: Rgb(0x4C8DB3),
            Shore: Rgb(0xC2B184), Kind: "Meadow"),
    };

    /// <summary>The scenery colours of one scene.</summary>
    public sealed record Land(
        Color Ground, Color Speckle, Color Hill, Color Mountain, Color Rock,
        Color Water, Color Shore, string Kind = "Meadow");
}
