using LocoSim.Models;

namespace LocoSim.Rendering;

/// <summary>
/// When a steam engine breathes.
///
/// A standing train lets off one puff every 0.9 s. A moving one chuffs once per
/// <see cref="BeatEvery"/> of distance travelled, so the cadence follows speed,
/// with at most three puffs in one frame.
/// </summary>
public sealed class SteamBeat
{
    public const double BeatEvery = 18;           // distance travelled between chuffs
    const double IdlePuffEvery = 0.9;             // s between puffs of a standing engine

    double _run;    // distance travelled toward the next chuff
    double _idle;   // s stood still since the last puff

    /// <summary>Advance one frame's worth of this engine. Returns how many puffs
    /// to raise, how strong they are, and whether this is a puff let off while
    /// standing.</summary>
    public (int Puffs, double Force, bool Standing) Step(Train train, double dt)
    {
        var s = Math.Abs(train.Speed);
        // Below speed 1 the engine counts as standing, and its distance toward the next chuff is
        // kept, not reset.
        if (s < 1)
        {
            _idle += dt;
            if (_idle < IdlePuffEvery)
                return (0, 0, false);
            // The counter is reset to zero rather than reduced by 0.9, so any time past 0.9 s is
            // lost.
            _idle = 0;
            return (1, 0.32, true);
        }

        _idle = 0;
        _run += s * dt;
        // Whole beats are taken and the remainder carries over: a run of 40 gives 2 beats and
        // keeps 4.
        var beats = (int)(_run / BeatEvery);
        _run -= beats * BeatEvery;

        // more throttle, stronger puffs
        var force = 0.5 + 0.45 * Math.Clamp(train.Throttle, 0, 1);

        // Beats above three are still consumed from the run, so a very fast frame loses them
        // instead of saving them up.
        return (Math.Min(beats, 3), force, false);
    }

    /// <summary>The first steam locomotive of a powered train, or null.</summary>
    public static Car? EngineOf(Train train) => train.Powered
        ? train.Cars.FirstOrDefault(c => c.Kind == CarKind.SteamLoco)
        : null;
}
