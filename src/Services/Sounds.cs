using System;
using System.Collections.Generic;
using System.IO;
using System.Media;
using LocoSim.Models;

namespace LocoSim.Services;

/// <summary>Train sounds, synthesized once per kind and played through a
/// SoundPlayer. Each train is a different engine, so each gets its own note,
/// shape and length.</summary>
public static class Sounds
{
    /// <summary>
    /// The 22.05 kHz sample rate is used both to synthesize and to write the WAV header, so the two
    /// always agree.
    /// </summary>
    const int Rate = 22050;

    /// <summary>
    /// Each sound is cached by name on first play, so synthesis runs once per name.
    /// </summary>
    private static readonly Dictionary<string, float[]> Made = new();
    private static SoundPlayer? _player;

    /// <summary>A train’s own sound — its kind’s engine voice.</summary>
    public static void Whistle(TrainKind kind) => Play(kind switch
    {
        TrainKind.Steam     => "whistle",        // steam whistle
        TrainKind.HighSpeed => "horn",           // electric horn, two-tone
        TrainKind.Diesel    => "diesel horn",    // loud, low-register air horn
        TrainKind.Tram      => "tram bell",      // street-tram gong
        TrainKind.Trolley   => "trolley gong",   // trolleybus gong
        TrainKind.Subway    => "subway horn",    // deep metro horn
        _                   => "chime",          // transit ding
    });

    public static void Bell() => Play("bell");

    private static void Play(string name)
    {
        try
        {
            // Volume is squared to give a rougher loudness curve. For example, a volume of 0.5
            // plays at 0.25 amplitude.
            if (!Made.TryGetValue(name, out var s)) Made[name] = s = Make(name);
            // Stopping the previous player first means a new sound cuts off the old one instead of
            // overlapping it.
            _player?.Stop();
            _player = new SoundPlayer(new MemoryStream(Wav(s, TrainSounds.Volume * TrainSounds.Volume)));
            _player.Play();
        }
        catch { }
    }

    /// <summary>
    /// Any unrecognized name, "bell" included, falls through to the bell rings.
    /// </summary>
    private static float[] Make(string name) => name switch
    {
        "whistle"      => Whistle(),
        "horn"         => Horn(),
        "diesel horn"  => DieselHorn(),
        "tram bell"    => TramBell(),
        "trolley gong" => TrolleyGong(),
        "subway horn"  => SubwayHorn(),
        "chime"        => Chime(),
        _              => BellRings(),
    };

    /// <summary>A steam loco whistle — an F major chord, each note with two
    /// harmonics, a slight pitch rise at the start, vibrato and a soft release.</summary>
    private static float[] Whistle()
    {
        double seconds = 1.6;
        var buf = new float[(int)(Rate * seconds)];
        double[] freqs = { 349.2, 440.0, 523.3 };
        double[] phase = new double[freqs.Length];
        for (int n = 0; n < buf.Length; n++)
        {
            double t = n / (double)Rate;
            // The pitch starts 5% flat and rises, with the difference decaying at e^-9t, so it is
            // nearly gone after about 0.3 s.
            double f = 1.0 - 0.05 * Math.Exp(-t * 9);
            double vib = 1 + 0.004 * Math.Sin(2 * Math.PI * 5.5 * t);
            // The attack ramps up over 0.09 s and the release ramps down over the last 0.45 s.
            // Their product is 0 at both ends of the buffer.
            double env = Math.Min(1, t / 0.09) * Math.Min(1, (seconds - t) / 0.45);
            double s = 0;
            for (int k = 0; k < freqs.Length; k++)
            {
                // Phase is accumulated per sample rather than computed as f·t, so the changing
                // pitch does not produce jumps.
                phase[k] += 2 * Math.PI * freqs[k] * f * vib / Rate;
                s += Math.Sin(phase[k]) + 0.35 * Math.Sin(2 * phase[k]) + 0.12 * Math.Sin(3 * phase[k]);
            }
            // The divisor of 4.5 is three notes plus headroom for the harmonics, keeping the peak
            // near ±1 before Wav clamps.
            buf[n] = (float)(s / (freqs.Length + 1.5) * env);
        }
        return buf;
    }

    /// <summary>An electric horn — two-tone, D#4 + F#4 (a minor third), on
    /// square-ish harmonics: sharp attack, organ-pipe sustain, release.</summary>
    private static float[] Horn()
    {
        double seconds = 1.2;
        var buf = new float[(int)(Rate * seconds)];
        double[] freqs = { 311.1, 370.0 };
        for (int n = 0; n < buf.Length; n++)
        {
            double t = n / (double)Rate;
            double env = Math.Min(1, t / 0.04) * Math.Min(1, (seconds - t) / 0.2);
            double s = 0;
            foreach (var f in freqs)
                for (int k = 1; k <= 7; k += 2)               // odd harmonics → square
                    s += Math.Sin(2 * Math.PI * f * k * t) / k;
            // Each tone's harmonic sum reaches about 1.68, so two tones can reach about 3.35. The
            // divisor of 3.2 lets peaks touch the clamp in Wav.
            buf[n] = (float)(s / 3.2 * env);
        }
        return buf;
    }

    /// <summary>A diesel air horn — a low three-note chord, D#3 + F#3 + B3, on odd
    /// harmonics, with a slight pitch rise at the start and a slow waver.</summary>
    private static float[] DieselHorn()
    {
        double seconds = 1.6;
        var buf = new float[(int)(Rate * seconds)];
        double[] freqs = { 155.6, 185.0, 246.9 };
        double[] phase = new double[freqs.Length];
        for (int n = 0; n < buf.Length; n++)
        {
            double t = n / (double)Rate;
            double env = Math.Min(1, t / 0.06) * Math.Min(1, (seconds - t) / 0.25);
            // Like the whistle, this has a brief flat start, plus a 3.1 Hz waver of ±0.3%.
            double f = (1.0 - 0.03 * Math.Exp(-t * 12)) * (1 + 0.003 * Math.Sin(2 * Math.PI * 3.1 * t));
            double s = 0;
            for (int k = 0; k < freqs.Length; k++)
            {
                phase[k] += 2 * Math.PI * freqs[k] * f / Rate;
                for (int h = 1; h <= 9; h += 2)
                    s += Math.Sin(phase[k] * h) / h * (h == 1 ? 1 : 0.8);
            }
            buf[n] = (float)(s / 4.4 * env);
        }
        return buf;
    }

    /// <summary>An electric subway horn — F4 + A4, two blasts, on odd harmonics.</summary>
    private static float[] SubwayHorn()
    {
        double seconds = 1.0;
        var buf = new float[(int)(Rate * seconds)];
        double[] freqs = { 349.2, 440.0 };
        // The two blasts are separated by silence from 0.30 s to 0.42 s. Samples outside both
        // blasts stay 0.
        foreach (var (t0, t1) in new[] { (0.0, 0.30), (0.42, 0.78) })      // two blasts
        {
            int a = (int)(t0 * Rate), b = (int)(t1 * Rate);
            for (int n = a; n < b && n < buf.Length; n++)
            {
                double t = n / (double)Rate, lt = t - t0;
                // lt restarts the attack ramp at each blast, and t1 ends that blast's release.
                double env = Math.Min(1, lt / 0.025) * Math.Min(1, (t1 - t) / 0.06);
                double s = 0;
                foreach (var f in freqs)
                    for (int k = 1; k <= 9; k += 2)
                        s += Math.Sin(2 * Math.PI * f * k * t) / k * (k == 3 ? 1.2 : 1);
                buf[n] = (float)(s / 3.6 * env);
            }
        }
        return buf;
    }

    /// <summary>A light-rail gong — a bright, two-strike bell. G6, two strikes.</summary>
    private static float[] TramBell()
    {
        var buf = new float[(int)(Rate * 1.1)];
        Ding(buf, 0.00, 1568, 7, 0.7);
        Ding(buf, 0.16, 1568, 7, 0.7);
        return buf;
    }

    /// <summary>A trolleybus gong — two resonant ringing strikes (E5 + an upper
    /// partial), deeper and longer than a tram gong.</summary>
    private static float[] TrolleyGong()
    {
        var buf = new float[(int)(Rate * 1.8)];
        foreach (var t0 in new[] { 0.0, 0.22 })
        {
            Ding(buf, t0, 659.3, 3.2, 0.7);
            // 659.25 × 2.04 gives about 1345 Hz, which is not an exact octave.
            Ding(buf, t0, 659.25 * 2.04, 5.0, 0.25);   // upper partial, faster decay
        }
        return buf;
    }

    /// <summary>A two-note transit chime — G5 then E5.</summary>
    private static float[] Chime()
    {
        var buf = new float[(int)(Rate * 1.3)];
        Ding(buf, 0.00, 784.0, 2.2, 0.7);
        Ding(buf, 0.38, 659.3, 2.2, 0.7);
        return buf;
    }

    /// <summary>Hand bell rung three times — a short decaying ding, repeated.</summary>
    private static float[] BellRings()
    {
        var buf = new float[(int)(Rate * 1.8)];
        // Strikes start at 0, 0.42 and 0.84 s. Each decays in place and is summed into the same
        // buffer.
        for (int i = 0; i < 3; i++) Ding(buf, i * 0.42, 1046.5, 4.5, 0.5);
        return buf;
    }

    /// <summary>One bell ding added into the buffer at time <paramref name="at"/>:
    /// a fast attack, an exponential decay, and two harmonics (the second a
    /// decaying overtone for the familiar bell shimmer).</summary>
    private static void Ding(float[] buf, double at, double freq, double decay, double gain)
    {
        int first = (int)(at * Rate);
        // The ding runs to the end of the buffer. Overlapping strikes add together, and Wav clamps
        // any overflow.
        for (int n = first; n < buf.Length; n++)
        {
            double t = (n - first) / (double)Rate;
            // A 4 ms attack is followed by e^-decay·t. For example, with a decay of 7 the ding is
            // at about 0.1% after 1 s.
            double env = Math.Min(1, t / 0.004) * Math.Exp(-t * decay);
            double s = Math.Sin(2 * Math.PI * freq * t)
                     + 0.4 * Math.Sin(2 * Math.PI * freq * 2.76 * t) * Math.Exp(-t * 3.0);
            buf[n] += (float)(s * env * gain * 0.6);
        }
    }

    /// <summary>A mono 16-bit PCM wav, built in memory.</summary>
    private static byte[] Wav(float[] samples, double gain)
    {
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        // Each sample is 16-bit mono, so 2 bytes. For example, 1.6 s is 35280 samples, which is
        // 70560 bytes.
        int dataBytes = samples.Length * 2;
        // The RIFF size counts everything after this field: the 36 header bytes that follow plus
        // the data.
        w.Write("RIFF".ToCharArray()); w.Write(36 + dataBytes);
        w.Write("WAVEfmt ".ToCharArray()); w.Write(16);
        w.Write((short)1);            // PCM
        w.Write((short)1);            // mono
        w.Write(Rate);
        w.Write(Rate * 2);            // byte rate
        w.Write((short)2);            // block align
        w.Write((short)16);           // bits
        w.Write("data".ToCharArray()); w.Write(dataBytes);
        // Samples are clamped before gain. A full scale of 30000 rather than 32767 leaves margin,
        // and any gain of 1 or less cannot overflow a short.
        foreach (var s in samples) w.Write((short)(Math.Clamp(s, -1f, 1f) * 30000f * gain));
        w.Flush();
        return ms.ToArray();
    }
}
