using System;
using System.Windows.Media;

namespace LocoSim.Models;

/// <summary>
/// The weather. When <see cref="Changes"/> is on, it picks clear, rain or snow on its own from
/// time to time. It shows in the screen's grading: darker under rain, with wet or snow lying
/// on the ground.
/// </summary>
public sealed class Weather
{
    /// <summary>
    /// Intensity moves by at most Ease per second, so a full swing from 0 to 1 takes 1 / 0.06,
    /// about 16.7 seconds.
    /// </summary>
    const double Ease = 0.06;       // amount/rate: about sixteen seconds to come on or off
    const double Settle = 0.012;    // wet added per second of rain, scaled by its strength
    const double Clearing = 0.006;  // wet dried per second

    public WeatherKind Wanted { get; set; } = WeatherKind.Clear;
    public bool Changes { get; set; }

    /// <summary>The kind actually falling; it follows <see cref="Wanted"/> once the old kind has died down.</summary>
    public WeatherKind Falling { get; private set; }

    /// <summary>
    /// Strength of what is falling, from 0 to 1; it eases towards 1 for rain or snow and towards 0
    /// for clear.
    /// </summary>
    public double Intensity { get; private set; }

    /// <summary>
    /// Wetness on the ground, kept between 0 and 1.
    /// </summary>
    public double Wet { get; private set; }

    /// <summary>
    /// Snow lying on the ground, kept between 0 and 1.
    /// </summary>
    public double Snow { get; private set; }

    /// <summary>Where the weather's motif (rain, clouds) drifts.</summary>
    public double Drift { get; private set; } = 20;

    /// <summary>
    /// How fast the motif drifts; a change picks a new value between 10 and 30.
    /// </summary>
    public double DriftSpeed { get; private set; } = 18;

    readonly Random _random = new();
    /// <summary>
    /// Seconds left until the next random change. It starts at zero, so the first Step with Changes
    /// on picks at once.
    /// </summary>
    double _nextChange;

    /// <summary>The whole state, so it can be carried over and put back later.</summary>
    public (WeatherKind Wanted, WeatherKind Falling, double Intensity, double Wet, double Snow, bool Changes) Snapshot()
        => (Wanted, Falling, Intensity, Wet, Snow, Changes);

    /// <summary>Put a state taken with <see cref="Snapshot"/> back.</summary>
    public void Restore((WeatherKind Wanted, WeatherKind Falling, double Intensity, double Wet, double Snow, bool Changes) s)
        => (Wanted, Falling, Intensity, Wet, Snow, Changes) = s;

    /// <summary>The player's word: this weather, at full strength, and nothing else until they say otherwise.</summary>
    public void Force(WeatherKind kind)
    {
        // Falling is set along with Wanted, so Step skips the die-down and the new kind stands at
        // full strength straight away.
        Wanted = Falling = kind;
        Changes = false;
        Intensity = kind != WeatherKind.Clear ? 1 : 0;
        Wet = kind == WeatherKind.Rain ? 1 : 0;
        Snow = kind == WeatherKind.Snow ? 1 : 0;
    }

    public void Step(double dt)
    {
        if (Changes)
        {
            _nextChange -= dt;
            if (_nextChange <= 0)
            {
                // Clear and rain each come up a third of the time; the last third is snow only one
                // time in three. That gives clear 3/9, rain 5/9 and snow 1/9.
                Wanted = _random.Next(3) switch
                {
                    0 => WeatherKind.Clear,
                    1 => WeatherKind.Rain,
                    _ => _random.Next(3) == 0 ? WeatherKind.Snow : WeatherKind.Rain,
                };
                // The next change comes 60 to 180 seconds later.
                _nextChange = 60 + _random.NextDouble() * 120;

                // The clouds drift on at their own pace, sometimes easing off or picking up.
                Drift = Geo.Norm(Drift + (_random.NextDouble() - 0.5) * 60);
                DriftSpeed = 10 + _random.NextDouble() * 20;
            }
        }

        // A change has to die down before the other kind can build, or the two ramps fight
        // over the numbers and the air gets grayer before it gets clearer, or the reverse.
        if (Wanted != Falling && Intensity > 0.02)
        {
            // Floors at zero, so a big dt cannot push Intensity below zero.
            Intensity = Math.Max(0, Intensity - Ease * dt);
        }
        else
        {
            if (Wanted != Falling)
            {
                Falling = Wanted;
            }
            // The clamp limits each step to Ease * dt. At dt = 0.5 that is 0.03, so Intensity
            // cannot overshoot its target of 0 or 1.
            Intensity += Math.Clamp((Falling is WeatherKind.Clear ? 0 : 1) - Intensity, -Ease * dt, Ease * dt);
        }

        // Rain builds the wetness on the ground; without rain it dries away slowly, so the
        // after-effect lingers.
        double r = Falling == WeatherKind.Rain ? Intensity : 0;
        double s = Falling == WeatherKind.Snow ? Intensity : 0;
        // At full rain the ground soaks in 1 / 0.012, about 83 seconds, and dries in 1 / 0.006,
        // about 167 seconds.
        Wet = r > 0 ? Math.Min(1, Wet + Settle * r * dt) : Math.Max(0, Wet - Clearing * dt);

        // Falling snow settles over a few seconds and melts slowly once it stops; while snow
        // lies, the wetness under it dries away faster.
        Snow = s > 0 ? Math.Min(1, Snow + 0.0072 * s * dt) : Math.Max(0, Snow - 0.0042 * dt);
        // This drying adds to the Clearing already applied above, so under lying snow wetness
        // fades twice as fast.
        if (Snow > 0)
        {
            Wet = Math.Max(0, Wet - Clearing * dt);
        }
    }

    /// <summary>Quantised so it changes in discrete steps rather than every frame.</summary>
    public (double Intensity, double Wet, double Snow) Level
        => (Math.Round(Intensity * 6) / 6, Math.Round(Wet * 6) / 6, Math.Round(Snow * 8) / 8);

    /// <summary>The tint over the ground where it's bad: wet grass, or snow shining white.</summary>
    public static Color GroundTint((double Intensity, double Wet, double Snow) level)
    {
        // Snow shows as a thin skin, lighter towards white.
        if (level.Snow > 0)
        {
            // The colour channels rise to 245 and 248, so c must stay at 249 or below or the byte
            // casts wrap.
            byte c = 242;
            return Color.FromArgb((byte)(level.Snow * 0.78 * 255), c, (byte)(c + 3), (byte)(c + 6));
        }
        // Alpha is at most 0.22 * 255, which casts to 56, so even fully wet ground is only lightly
        // tinted.
        return Color.FromArgb((byte)(level.Wet * 0.22 * 255), 28, 42, 51);
    }

    /// <summary>
    /// Alpha tops out at 0.16 * 255, which casts to 40, at full intensity.
    /// </summary>
    public static Color SkyTint((double Intensity, double Wet, double Snow) level)
        => Color.FromArgb((byte)(level.Intensity * 0.16 * 255), 80, 90, 102);
}
