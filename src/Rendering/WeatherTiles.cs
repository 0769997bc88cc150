using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LocoSim.Models;

namespace LocoSim.Rendering;

/// <summary>
/// One falling-precipitation tile, drawn once and cached. The whole viewport is then a single
/// tiled rectangle scrolled by the tile size, so rain and snow cost the same as a gradient.
/// </summary>
public static class WeatherTiles
{
	public const int Tile = 128;
	static ImageSource _rain;
	static ImageSource _snow;

	/// <summary>
	/// Each tile is drawn lazily on first request and then reused. Every weather kind other than
	/// Snow gets the rain tile.
	/// </summary>
	public static ImageSource For(WeatherKind kind)
	{
		return kind == WeatherKind.Snow
			? _snow ?? (_snow = Draw(Snowflakes))
			: _rain ??= Draw(Streaks);
	}

	static ImageSource Draw(System.Action<DrawingContext, Random> draw)
	{
		var visual = new DrawingVisual();
		using (var dc = visual.RenderOpen())
		{
			// The fixed seed makes the tile the same on every run and every cache rebuild.
			draw(dc, new Random(7));
		}

		// The tile is 128 px at 96 DPI, so one pixel is one device-independent unit. Pbgra32 keeps
		// the alpha for the see-through streaks.
		var bitmap = new RenderTargetBitmap(Tile, Tile, 96, 96, PixelFormats.Pbgra32);
		bitmap.Render(visual);
		bitmap.Freeze();
		return bitmap;
	}

	static void Streaks(DrawingContext dc, Random random)
	{
		for (var index = 0; index < 26; index++)
		{
			var x = random.NextDouble() * Tile;
			var y = random.NextDouble() * Tile;
			var length = 10 + (random.NextDouble() * 12);
			var pen = new Pen(new SolidColorBrush(Color.FromArgb((byte)(70 + random.Next(90)), 210, 225, 240)), 0.8 + (random.NextDouble() * 0.6));
			pen.Freeze();
			// Drawn twice so a streak that crosses the bottom edge still wraps cleanly
			foreach (var dy in new[] { 0.0, -Tile })
			{
				// Each streak leans back by 18% of its length, so a 20-long streak shifts 3.6 to
				// the left.
				dc.DrawLine(pen, new Point(x, y + dy), new Point(x - (length * 0.18), y + dy + length));
			}
		}
	}

	static void Snowflakes(DrawingContext dc, Random random)
	{
		for (var index = 0; index < 34; index++)
		{
			var x = random.NextDouble() * Tile;
			var y = random.NextDouble() * Tile;
			var size = 0.8 + (random.NextDouble() * 1.8);
			var brush = new SolidColorBrush(Color.FromArgb((byte)(150 + random.Next(100)), 255, 255, 255));
			brush.Freeze();
			// Flakes are drawn at all nine offsets, so one near any edge or corner wraps across
			// each seam.
			foreach (var dy in new[] { 0.0, -Tile, Tile })
			{
				foreach (var dx in new[] { 0.0, -Tile, Tile })
				{
					dc.DrawEllipse(brush, null, new Point(x + dx, y + dy), size, size);
				}
			}
		}
	}

	/// <summary>
	/// This gives a radial fade from opaque at the centre through 220 alpha at 55% to clear at the
	/// rim. It is frozen so it can be shared.
	/// </summary>
	static Brush Soft()
	{
		var stops = new GradientStopCollection();
		stops.Add(new GradientStop(Color.FromArgb(255, 0, 0, 0), 0.0));
		stops.Add(new GradientStop(Color.FromArgb(220, 0, 0, 0), 0.55));
		stops.Add(new GradientStop(Color.FromArgb(0, 0, 0, 0), 1.0));
		var brush = new RadialGradientBrush(stops);
		brush.Freeze();
		return brush;
	}

	public static Brush SoftEdge { get; } = Soft();
}
