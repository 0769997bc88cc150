using System.Windows;
using LocoSim.Models;

namespace LocoSim.Services;

/// <summary>
/// Every train, plane and helicopter on the map, rendered into one stereo
/// stream. Motors are pitched to speed, joints clack under the wheels, and
/// rain, wind and night sounds play overhead. Each source is panned left or
/// right, muffled when covered, and sent to a shared reverb room.
///
/// The audio thread never touches the model. Voices are copies taken once
/// a frame; everything else belongs to the audio thread.
/// </summary>
public static class TrainSounds
{
    private const int Rate = 22050;
    private const double AxleGap = 8;

    /// <summary>One sound source as heard this frame: what it is, how fast
    /// it moves, how loud it is, where its axles are and how it is placed.</summary>
    public sealed record Voice(
        object Key, TrainKind Kind, double Speed, double Gain, double[] Axles,
        double Pan = 0, double Muffle = 0, double Send = 0.3,
        double Throttle = 0, bool Powered = true,
        AircraftKind? Plane = null);

    /// <summary>Where the sound is heard from: the view's centre and reach,
    /// or the cab of a train.</summary>
    public readonly record struct Listener(Point Center, double Reach, Train? Cab = null);

    public static Voice VoiceOf(Train train, Train? active, Listener listener, Layout layout)
    {
        var axles = AxlesOf(train.Cars.Select(c => c.Kind).ToList(), train.Speed < 0);
        var speed = Math.Abs(train.Speed);
        // The middle car stands for the whole train in both placement and cover.
        var (mid, _, level, _) = train.Cars[train.Cars.Count / 2].Pose();
        bool under = layout.IsCovered(mid, level);

        // Aboard: full gain, centred, and more of the room when under cover.
        if (ReferenceEquals(listener.Cab, train))
            return new Voice(train, train.Kind, speed, 1.5, axles,
                Send: under ? 0.7 : 0.06,
                Throttle: train.Throttle, Powered: train.Powered);

        // In a cab the reach is fixed at 500, so zooming the view does not change what the driver
        // hears.
        double reach = listener.Cab == null ? Math.Max(200, listener.Reach) : 500;
        var home = listener.Center;
        double pan;
        if (listener.Cab is { } cab)
        {
            var (cabAt, cabHeading, _, _) = cab.Cars[0].Pose();
            home = cabAt;
            // The offset is projected onto the cab's right-hand direction, so pan follows the
            // cab's heading rather than the screen; 300 units to the side is full pan.
            pan = Math.Clamp((mid - cabAt) * Geo.Right(cabHeading) / 300, -1, 1) * 0.7;
        }
        else
            pan = Math.Clamp((mid.X - home.X) / reach, -1, 1) * 0.85;
        double distance = (mid - home).Length / reach;
        // Gain falls as 1 / (1 + 2d²) in reach units: at one reach away a background train is 0.65
        // / 3, about 0.22.
        double gain = (ReferenceEquals(train, active) ? 1 : 0.65) / (1 + 2 * distance * distance)
            // Zoomed far out, everything is a little quieter.
            * (listener.Cab == null ? Math.Clamp(900 / reach, 0.55, 1) : 1);
        return new Voice(train, train.Kind, speed, gain, axles,
            Pan: pan, Muffle: under ? 1 : 0, Send: under ? 0.6 : 0.3,
            Throttle: train.Throttle, Powered: train.Powered);
    }

    /// <summary>A plane engine, by phase: loudest on takeoff, quieter on
    /// approach, and nothing at all at the gate.</summary>
    public static Voice VoiceOf(Aircraft plane, Listener listener, Layout layout)
    {
        double level = plane.Phase switch
        {
            FlightPhase.Takeoff => 1.0, FlightPhase.Climb => 0.85,
            FlightPhase.Approach => 0.45, FlightPhase.Rollout => 0.6,
            FlightPhase.AtGate => 0, _ => 0.18,
        };
        // Powered false lets the engine's revs spool down to zero instead of cutting out at the
        // gate.
        bool audible = plane.Phase != FlightPhase.AtGate;
        var home = listener.Center;
        double reach = listener.Cab == null ? Math.Max(300, listener.Reach) : 700;
        double pan;
        if (listener.Cab is { } cab)
        {
            var (cabAt, cabHeading, _, _) = cab.Cars[0].Pose();
            home = cabAt;
            pan = Math.Clamp((plane.Pos - cabAt) * Geo.Right(cabHeading) / 400, -1, 1) * 0.7;
        }
        else
            pan = Math.Clamp((plane.Pos.X - home.X) / reach, -1, 1) * 0.85;
        // Altitude counts towards the distance.
        double distance = Math.Sqrt((plane.Pos - home).LengthSquared + plane.Altitude * plane.Altitude)
            / (reach * 1.3);
        double gain = 1 / (1 + 2 * distance * distance)
            * (listener.Cab == null ? Math.Clamp(900 / reach, 0.55, 1) : 1);
        // Aircraft carry no axles and a placeholder train kind; the Plane field alone chooses
        // their sound, and Throttle carries the phase level.
        return new Voice(plane, TrainKind.Steam, plane.Speed, gain, [],
            Pan: pan, Muffle: 0, Send: 0.35, Throttle: level, Powered: audible,
            Plane: plane.Kind);
    }

    public static Voice VoiceOf(Helicopter heli, Listener listener)
    {
        double level = heli.Phase == HeliPhase.OnPad ? 0.75 : 1.0;
        var home = listener.Center;
        double reach = listener.Cab == null ? Math.Max(300, listener.Reach) : 700;
        double pan;
        if (listener.Cab is { } cab)
        {
            var (cabAt, cabHeading, _, _) = cab.Cars[0].Pose();
            home = cabAt;
            pan = Math.Clamp((heli.Pos - cabAt) * Geo.Right(cabHeading) / 400, -1, 1) * 0.7;
        }
        else
            pan = Math.Clamp((heli.Pos.X - home.X) / reach, -1, 1) * 0.85;
        double distance = Math.Sqrt((heli.Pos - home).LengthSquared + heli.Altitude * heli.Altitude)
            / (reach * 1.2);
        double gain = 1 / (1 + 2 * distance * distance)
            * (listener.Cab == null ? Math.Clamp(900 / reach, 0.55, 1) : 1);
        return new Voice(heli, TrainKind.Steam, heli.Speed, gain, [],
            Pan: pan, Muffle: 0, Send: 0.35, Throttle: heli.Rotor * level, Powered: heli.Rotor > 0.05,
            Plane: AircraftKind.Helicopter);
    }

    /// <summary>
    /// Where the axles are along a consist, measured from its first car:
    /// two bogies to a car, each with two axles, and a gap of 4 between cars.
    /// Measured from the other end when the train runs backwards.
    /// </summary>
    public static double[] AxlesOf(IReadOnlyList<CarKind> cars, bool backwards = false)
    {
        var axles = new List<double>();
        double at = 0;
        foreach (var kind in cars)
        {
            double length = Car.LengthOf(kind);
            // Bogies sit 15% of the car's length in from each end, as 1 - 0.7 leaves 30% split
            // between the ends; each pair of axles is 8 apart about its bogie centre.
            double span = length * (1 - 0.7) / 2;
            foreach (var o in new[] { at + span, at + length - span })
            {
                axles.Add(o - 4);
                axles.Add(o + 4);
            }
            at += length + 4;
        }
        // The last car adds no trailing gap, so total is the consist's true length, used to mirror
        // positions when running backwards.
        double total = at - 4;
        IEnumerable<double> a = axles;
        // Mirroring measures from the other end, and the sort keeps the nearest axle first either
        // way.
        if (backwards) a = axles.Select(x => total - x);
        return a.OrderBy(x => x).ToArray();
    }

    /// <summary>Mutes all sound; starts the output on first use.</summary>
    public static bool Muted
    {
        get => _mixer?.Muted ?? false;
        // Start is called so that muting before any update still creates the mixer; if the output
        // failed, the flag has nothing to set.
        set { Start(); if (_mixer != null) _mixer.Muted = value; }
    }

    private static double _volume = 1;
    /// <summary>0..1, taken straight off the slider. Squared onto the mixer
    /// so the slider reads as loudness. Held across mutes.</summary>
    public static double Volume
    {
        get => _volume;
        set
        {
            _volume = Math.Clamp(value, 0, 1);
            Start();
            // The slider is squared: 0.5 on the slider gives a gain of 0.25.
            if (_mixer != null) _mixer.Gain = (float)(_volume * _volume);
        }
    }

    private static NAudio.Wave.WaveOutEvent? _out;
    private static Mixer? _mixer;
    private static bool _started;

    public static void Update(Layout layout, Train? active, Listener listener)
    {
        Start();
        _mixer?.Set(
            layout.Trains.Where(t => t.Cars.Count > 0)
                .Select(t => VoiceOf(t, active, listener, layout))
                .Concat(layout.Airports.Planes.Select(p => VoiceOf(p, listener, layout)))
                .Concat(layout.Heliports.Helicopters.Select(h => VoiceOf(h, listener)))
                .ToArray());
    }

    /// <summary>The weather's sound: rain for rain, wind for snow, each at
    /// the given intensity.</summary>
    public static void SetWeather(WeatherKind falling, double intensity)
    {
        // Before the output is started, weather changes are dropped rather than stored.
        if (_mixer == null) return;
        _mixer.Rain = falling == WeatherKind.Rain ? (float)intensity : 0;
        _mixer.Snow = falling == WeatherKind.Snow ? (float)intensity : 0;
    }

    public static void SetSurroundings(bool inCab, double darkness, bool crickets)
    {
        if (_mixer == null) return;
        _mixer.InCab = inCab;
        _mixer.Night = (float)darkness;
        _mixer.Crickets = crickets;
    }

    /// <summary>A chime, at <paramref name="gain"/> and <paramref name="pan"/>.</summary>
    public static void Ring(double gain, double pan) => _mixer?.Ring(gain, pan);

    /// <summary>Renders offline to an interleaved stereo buffer instead of playing live.</summary>
    public static float[] Render(double seconds, Func<double, (Voice[] voices, double rain, double snow)> at,
        bool inCab = false, double night = 0, bool crickets = false, IEnumerable<double>? rings = null)
    {
        var mixer = new Mixer { InCab = inCab, Night = (float)night, Crickets = crickets };
        var queued = new Queue<double>((rings ?? []).OrderBy(t => t));

        int frames = (int)(seconds * Rate);
        var buffer = new float[frames * 2];
        // Rate / 30 is 735 frames, doubled to 1470 interleaved samples, so voices, rain and snow
        // are re-sampled thirty times a simulated second; the last block is cut short to fit the
        // buffer.
        const int step = Rate / 30 * 2; // a thirtieth of a second of stereo samples
        for (int i = 0; i < buffer.Length; i += step)
        {
            // i counts interleaved samples, so halving it gives the frame, and dividing by Rate
            // gives seconds: i = 44100 is frame 22050, which is one second.
            var (voices, rain, snow) = at(i / 2 / (double)Rate);
            // Rings are dequeued in time order, so a ring is heard at the start of the block it
            // falls in, at most a thirtieth of a second early.
            while (queued.Count > 0 && queued.Peek() <= i / 2 / (double)Rate)
                mixer.Ring(1, queued.Dequeue() % 2 == 0 ? -0.4 : 0.4);
            mixer.Set(voices); mixer.Rain = (float)rain; mixer.Snow = (float)snow;
            mixer.Read(buffer, i, Math.Min(step, buffer.Length - i));
        }
        return buffer;
    }

    private static void Start()
    {
        // Start runs only once; if the device failed, _mixer stays null and every later call
        // leaves sound off.
        if (_started) return;
        _started = true;
        try
        {
            _mixer = new Mixer { Gain = (float)(_volume * _volume) };
            _out = new NAudio.Wave.WaveOutEvent { DesiredLatency = 120 };
            _out.Init(new NAudio.Wave.SampleProviders.SampleToWaveProvider16(_mixer));
            _out.Play();
        }
        catch
        {
            _out = null;
            _mixer = null;
        }
    }

    public static void Stop()
    {
        // Stop leaves _started set, so sound does not restart after it.
        try { _out?.Stop(); _out?.Dispose(); } catch { }
    }

    /// <summary>
    /// Mixes every engine, chime, the room, the weather and the night into
    /// one stereo float stream.
    /// </summary>
    private sealed class Mixer : NAudio.Wave.ISampleProvider
    {
        // Written by the game thread, read by the audio thread once a sample.
        public volatile bool Muted;

        private volatile Voice[] _voices = [];
        private readonly Dictionary<object, Engine> _engines = [];
        private readonly Room _room = new();
        private readonly Ambience _ambience = new();
        public volatile float Gain = 1, Rain, Snow;
        public volatile bool InCab;
        public volatile bool Crickets;
        /// <summary>0..1, however dark it is here right now — twilight included.</summary>
        public volatile float Night;

        // Rings are queued by the game thread and drained by the audio
        // thread; at most four chimes sound at once.
        private readonly System.Collections.Concurrent.ConcurrentQueue<(double Gain, double Pan)> _rings = new();
        private readonly List<Chime> _chimes = [];
        private readonly NightSounds _nightSounds = new();

        public void Ring(double gain, double pan)
            => _rings.Enqueue((gain, pan));

        public NAudio.Wave.WaveFormat WaveFormat { get; } =
            NAudio.Wave.WaveFormat.CreateIeeeFloatWaveFormat(Rate, 2);

        public void Set(Voice[] voices) => _voices = voices;

        public int Read(float[] buffer, int offset, int count)
        {
            // The array is read once, so a Set from the game thread mid-block cannot mix two
            // frames within one buffer.
            var voices = _voices;

            // Every queued ring is drained, but only up to four chimes sound at once; rings beyond
            // that are dropped, not delayed.
            while (_rings.TryDequeue(out var ring))
                if (_chimes.Count < 4) _chimes.Add(new Chime(ring.Gain, ring.Pan));

            foreach (var v in voices)
            {
                if (!_engines.TryGetValue(v.Key, out var e))
                    _engines[v.Key] = e = new Engine(v.Kind, v.Plane);
                e.Target(v.Speed, v.Gain, v.Axles, v.Throttle, v.Powered);
                e.Place(v.Pan, v.Muffle, v.Send);
            }
            // Engines whose source has left are driven to silence rather than dropped, so a train
            // that leaves fades out; they are removed only once gain, bursts and clacks are all
            // gone.
            foreach (var k in _engines.Keys.Where(k => !voices.Any(v => v.Key == k)).ToList())
            {
                // A null axle list keeps the old axles, so the clacks already ringing finish
                // naturally.
                _engines[k].Target(0, 0, null, 0, false);
                if (_engines[k].Silent) _engines.Remove(k);
            }

            // Sample pairs are written only while both fit, so an odd count leaves its last float
            // untouched but still returns count.
            for (int n = 0; n + 1 < count; n += 2)
            {
                double left = 0, right = 0, wet = 0;
                foreach (var e in _engines.Values)
                {
                    var (l, r, send) = e.NextPlaced();
                    left += l; right += r; wet += send;
                }
                foreach (var c in _chimes)
                {
                    var (l, r, send) = c.Next();
                    left += l; right += r; wet += send;
                }
                double room = _room.Next(wet);

                // Weather, cab and night ease toward their targets so
                // changes fade rather than switch.
                _rain += (Rain - _rain) * 0.0002;
                _snow += (Snow - _snow) * 0.0002;
                _cab += ((InCab ? 1 : 0) - _cab) * 0.0005;
                double ambience = _ambience.Next(_rain, _snow, _cab);

                // The night eases at 0.00003 a sample, which takes roughly 1.5 s to move two
                // thirds of the way; crickets off aims the night at zero, whatever the darkness.
                _night += ((Crickets ? Night : 0) - _night) * 0.00003;
                var (nightL, nightR) = _nightSounds.Next(_night);

                // Gain and mute ease in at 0.0015 a sample, about a thirtieth of a second at 22050
                // Hz, so muting never clicks.
                _level += ((Muted ? 0 : Gain) - _level) * 0.0015;
                // Tanh limits the sum to -1..1, so many loud sources overdrive softly instead of
                // clipping the 16-bit output.
                buffer[offset + n] = (float)(Math.Tanh((left * 0.8 + room + ambience + nightL) * 0.55) * _level);
                buffer[offset + n + 1] = (float)(Math.Tanh((right * 0.8 + room + ambience + nightR) * 0.55) * _level);
            }
            // Finished chimes are removed after the block, not inside the sample loop, which
            // iterates the list.
            _chimes.RemoveAll(c => c.Done);
            return count;
        }

        private double _level;
        private double _rain, _snow, _cab, _night;
    }

    /// <summary>
    /// A three-note chime, each note struck a little after the last and
    /// ringing out together, panned and sent to the room.
    /// </summary>
    private sealed class Chime
    {
        private static readonly double[] Notes = [784, 659.3, 523.3];
        private const double Gap = 0.42, Ring = 2.6;
        private readonly double _gain, _left, _right;
        private double _t;

        public Chime(double gain, double pan)
        {
            _gain = Math.Clamp(gain, 0, 1) * 0.32;
            // The pan of -1..1 maps to 0..90 degrees; cos and sin times 1.41 give a constant-power
            // spread with about unity gain at the centre.
            double angle = (Math.Clamp(pan, -1, 1) + 1) * Math.PI / 4;
            _left = Math.Cos(angle) * 1.41; _right = Math.Sin(angle) * 1.41;
        }

        /// <summary>
        /// A chime ends 2.6 s after its last note is struck: 3 × 0.42 + 2.6, about 3.9 s.
        /// </summary>
        public bool Done => _t > Gap * Notes.Length + Ring;

        public (double Left, double Right, double Send) Next()
        {
            double dry = 0;
            for (int i = 0; i < Notes.Length; i++)
            {
                double n = _t - i * Gap;
                // Notes start in order, so the first that has not begun means none later has
                // either.
                if (n < 0) break;
                double hz = Notes[i], phase = 2 * Math.PI * hz * n;
                // Each note rises over 6 ms so the strike does not click, then decays at 2.2 a
                // second.
                double edge = Math.Min(1, n / 0.006) * Math.Exp(-n * 2.2);
                // The overtones are what make it a bell rather than a whistle.
                dry += (Math.Sin(phase) + 0.45 * Math.Sin(2 * phase) * Math.Exp(-n * 6)
                    + 0.2 * Math.Sin(3.01 * phase) * Math.Exp(-n * 10)) * edge;
            }
            _t += 1.0 / Rate;
            dry *= _gain;
            return (dry * _left, dry * _right, dry * 0.8);
        }
    }

    /// <summary>
    /// One sound source: a train, a plane or a helicopter. Eases its own
    /// speed and gain, so a source that stops or leaves fades out.
    /// </summary>
    private sealed class Engine
    {
        private const double Dt = 1.0 / Rate;
        private readonly TrainKind _kind;
        private double _speed, _gain, _targetSpeed, _targetGain;
        private double _sinceChuff, _sinceJoint;
        private int _chuffs;
        private double _motor, _fifth, _octave, _rumble, _wobble;
        // How far the train has run, for finding rail joints under the axles.
        private double _travelled;
        private double _cocks;
        private readonly AircraftKind? _plane;
        private double _pan, _muffle;
        private double _targetPan, _targetMuffle;
        private double _muffledFirst, _muffled;
        private const double ChuffEvery = 18, BeamJointEvery = 120, BogieGap = 9, RailLength = 60, CocksFor = 70, CocksAfter = 4;
        private double _jetLow, _jetLow2, _jetBand, _whine;
        private double _blade;
        private double _rotorPhase;
        private double _revs, _targetRevs;
        private double _firing;
        private double _turbo;
        private double _exhaustLow, _exhaustLow2;
        private readonly System.Random _random = new();
        private readonly List<Burst> _bursts = [];
        private readonly Exhaust _exhaust = new();
        private double _secondThump = -1;
        private readonly Rolling _rolling = new();
        private readonly List<Clack> _clacks = [];
        private double[] _axles = [];
        private long[] _axleJoint = [];
        private double _standing = 99;
        private double _send = 0.3, _targetSend = 0.3;
        private bool _powered = true;

        public Engine(TrainKind kind, AircraftKind? plane = null) => (_kind, _plane) = (kind, plane);

        /// <summary>
        /// Pending bursts and clacks keep an engine alive after its gain is near zero, so they are
        /// not cut off.
        /// </summary>
        public bool Silent => _gain < 0.001 && _bursts.Count == 0 && _clacks.Count == 0;

        /// <summary>How loud each kind of source is.</summary>
        private double Loudness => _plane switch
        {
            AircraftKind.Jumbo => 0.25,
            AircraftKind.Turboprop => 0.32,
            AircraftKind.Helicopter => 0.3,
            not null => 0.21,
            _ => _kind switch
            {
                TrainKind.Monorail => 0.08,
                TrainKind.HighSpeed => 0.08,
                TrainKind.Diesel => 0.5,
                TrainKind.Tram => 0.3,
                TrainKind.Trolley => 0.4,
                TrainKind.Subway => 0.35,
                _ => 1.0,
            },
        };

        /// <summary>Where the source should be placed; eased towards sample by sample.</summary>
        public void Place(double pan, double muffle, double send)
            => (_targetPan, _targetMuffle, _targetSend) = (pan, muffle, send);

        /// <summary>The next sample, muffled, panned, and with its room send.</summary>
        public (double Left, double Right, double Send) NextPlaced()
        {
            _pan += (_targetPan - _pan) * .0004;
            _muffle += (_targetMuffle - _muffle) * .0006;
            _send += (_targetSend - _send) * .0004;

            double dry = Next();

            const double MuffleHz = 500;
            var smooth = 1 - Math.Exp(-2 * Math.PI * MuffleHz / Rate);
            // Two one-pole low-passes at 500 Hz give a steeper muffle; the muffled path is lifted
            // by 1.4 to make up for the lost highs.
            _muffledFirst += (dry - _muffledFirst) * smooth;
            _muffled += (_muffledFirst - _muffled) * smooth;
            dry = dry * (1 - _muffle) + _muffled * _muffle * 1.4;

            var angle = (_pan + 1) * Math.PI / 4;
            // The root of two keeps the middle as loud as the edges.
            return (dry * Math.Cos(angle) * Math.Sqrt(2), dry * Math.Sin(angle) * Math.Sqrt(2), dry * _send);
        }

        /// <summary>Where the engine should be headed, set from the latest voice.</summary>
        /// <param name="axles">Axle positions along the train; null keeps the current ones.</param>
        public void Target(double speed, double gain, double[]? axles, double throttle, bool powered)
        {
            _targetSpeed = speed;
            _targetGain = gain;
            _targetRevs = Math.Clamp(throttle, 0, 1);
            _powered = powered;
            if (axles == null) return;
            _axles = axles;
            // Start each axle at the joint it is on now, or every joint would
            // be due at once and a new train would start with a clatter.
            if (_axleJoint.Length != axles.Length) _axleJoint = new long[axles.Length];
            for (int i = 0; i < axles.Length; i++)
                _axleJoint[i] = (long)Math.Floor((_travelled - axles[i]) / RailLength);
        }

        public double Next()
        {
            // Speed eases at 0.0008 a sample, about 57 ms to move two thirds of the way, so pitch
            // glides rather than jumps.
            double speed = _speed += (_targetSpeed - _speed) * .0008;
            _gain += (_targetGain - _gain) * .0004;
            double v = 0, moved = speed * Dt;
            // Aircraft return here and never run rails, bursts or joints.
            if (_plane is { } plane)
                return (plane switch
                {
                    AircraftKind.Turboprop => Propellers(),
                    AircraftKind.Helicopter => Rotor(),
                    _ => Jets(),
                }) * _gain * Loudness;
            switch (_kind)
            {
                case TrainKind.Steam:
                    Chuffs(moved);
                    Cocks(moved);
                    // Steady hiss grows with speed up to 30, capped at 0.14.
                    v += _exhaust.Next(Math.Min(1, _speed / 30) * .14, _cocks);
                    v += Rails(moved, 1);
                    break;
                case TrainKind.HighSpeed:
                    v += Motors(140 + speed * 1.1, Math.Min(1, speed / 40) * (.25 + .35 * speed / 420));
                    v += Rails(moved, 0.6);
                    break;
                case TrainKind.Diesel:
                    v += Diesel();
                    v += Rails(moved, 0.9);
                    break;
                case TrainKind.Tram:
                    v += Motors(120 + speed * 1.6, Math.Min(1, speed / 20) * (.3 + .4 * speed / 120));
                    v += Rails(moved, 0.5);
                    break;
                case TrainKind.Trolley:
                    v += Motors(60 + speed * 1.2, Math.Min(1, speed / 15) * (.35 + .45 * speed / 80));
                    v += Rails(moved, 0.7);
                    break;
                case TrainKind.Subway:
                    v += Motors(10 * 9 + speed * 1.5, Math.Min(1, speed / 20) * (.3 + .4 * speed / 160));
                    v += Rails(moved, 0.9);
                    break;
                default:
                    v += Hum(95 + speed * .7, Math.Min(1, speed / 30) * (.3 + .3 * speed / 260));
                    Joints(moved, BeamJointEvery, Burst.Thump, 0.35);
                    break;
            }
            for (int i = _bursts.Count - 1; i >= 0; i--)
            {
                v += _bursts[i].Next();
                if (_bursts[i].Done) _bursts.RemoveAt(i);
            }
            return v * _gain * Loudness;
        }

        /// <summary>
        /// A jet engine: filtered noise that opens up and grows with thrust,
        /// a band around it, and a turbine whine. Thrust spools up slowly.
        /// </summary>
        private double Jets()
        {
            // Jets, rotors and props spool at 0.00003 a sample, about 1.5 s to move two thirds of
            // the way, so a takeoff builds rather than snaps.
            _revs += ((_powered ? _targetRevs : 0) - _revs) * 0.00003;
            double thrust = _revs;

            double roar = _random.NextDouble() * 2 - 1;
            const double Stage = 300, Sweep = 1200;
            var smooth = 1 - Math.Exp(-2 * Math.PI * (Stage + Sweep * thrust) / Rate);
            _jetLow += (roar - _jetLow) * smooth;
            _jetLow2 += (_jetLow - _jetLow2) * smooth;

            const double BandHz = 180;
            _jetBand += (_jetLow2 - _jetBand) * (1 - Math.Exp(-2 * Math.PI * BandHz / Rate));

            // the turbine's own whine, rising with thrust
            _whine += 2 * Math.PI * (1600 + 2200 * thrust) * Dt;

            // Fades in over the first part of the spool-up.
            double gate = Math.Min(1, _revs * 6);
            return (_jetLow2 * (1.5 + 5 * thrust) + _jetBand * 3 * thrust
                + Math.Sin(_whine) * 0.03 * (0.4 + thrust)) * gate;
        }

        /// <summary>
        /// A helicopter: the thump of the blades coming round over the
        /// engine's noise, and the turbine under them.
        /// </summary>
        private double Rotor()
        {
            _revs += ((_powered ? _targetRevs : 0) - _revs) * 0.00003;
            double rpm = _revs;

            // Blade passes: four a second at idle, twenty at full.
            _rotorPhase += 2 * Math.PI * (4 + 16 * rpm) * Dt;
            // A sharp peak once per pass rather than a smooth sine.
            double beat = Math.Pow(Math.Max(0, Math.Cos(_rotorPhase)), 10);

            double air = _random.NextDouble() * 2 - 1;
            double smooth = 1 - Math.Exp(-2 * Math.PI * (260 + 500 * beat) / Rate);
            _jetLow += (air - _jetLow) * smooth;
            _jetLow2 += (_jetLow - _jetLow2) * smooth;

            // the turbine under the blades, which comes up with them
            _whine += 2 * Math.PI * (2400 + 1400 * rpm) * Dt;

            double gate = Math.Min(1, _revs * 6);
            return (_jetLow2 * (1 + 7 * beat) * (0.3 + rpm) + Math.Sin(_whine) * 0.025 * rpm) * gate;
        }

        /// <summary>
        /// A propeller: a blade tone of six harmonics around ninety hertz
        /// over filtered air noise.
        /// </summary>
        private double Propellers()
        {
            _revs += ((_powered ? _targetRevs : 0) - _revs) * 0.00003;
            double rpm = _revs;

            _blade += 2 * Math.PI * (88 + 30 * rpm) * Dt;
            double blades = 0;
            for (int h = 1; h <= 6; h++)
                blades += Math.Sin(_blade * h) / h;

            double air = _random.NextDouble() * 2 - 1;
            double smooth = 1 - Math.Exp(-2 * Math.PI * (350 + 500 * rpm) / Rate);
            _jetLow += (air - _jetLow) * smooth;
            _jetLow2 += (_jetLow - _jetLow2) * smooth;

            double gate = Math.Min(1, _revs * 6);
            return (blades * (0.12 + 0.3 * rpm) + _jetLow2 * (1 + 2 * rpm)) * gate;
        }

        /// <summary>
        /// A diesel engine: cylinder firing, exhaust noise and a turbo whine,
        /// all following the throttle. Silent when not powered.
        /// </summary>
        private double Diesel()
        {
            // An unpowered diesel is silent and its revs freeze where they were.
            if (!_powered) return 0;
            _revs += (_targetRevs - _revs) * 0.00002;
            double rpm = 32 + 58 * _revs;
            _firing += 2 * Math.PI * rpm * Dt;
            double firing = 0;
            for (int h = 1; h <= 8; h++)
                firing += Math.Sin(h * _firing + h * h * 0.37) / Math.Pow(h, 1.1);
            firing *= 0.72 + 0.28 * Math.Sin(_firing * 0.5);

            const double Stage = 220, Sweep = 520;
            var smooth = 1 - Math.Exp(-2 * Math.PI * (Stage + Sweep * _revs) / Rate);
            double wind = _random.NextDouble() * 2 - 1;
            _exhaustLow += (wind - _exhaustLow) * smooth;
            _exhaustLow2 += (_exhaustLow - _exhaustLow2) * smooth;
            double exhaust = _exhaustLow2 * (1.2 + 3.5 * _revs);

            _turbo += 2 * Math.PI * (700 + 2100 * _revs) * Dt;
            double turbo = Math.Sin(_turbo) * 0.05 * Math.Max(0, _revs - 0.3);

            return (firing * 0.5 + exhaust + turbo) * (0.32 + 0.68 * _revs);
        }

        /// <summary>Rolling noise on the rails, plus a clack from each axle
        /// as it crosses a rail joint.</summary>
        private double Rails(double moved, double loudness)
        {
            _travelled += moved;

            double pace = Math.Min(1, _speed / 110);
            double res = _rolling.Next(pace) * loudness;

            // Below 4 no joints are counted, but _travelled still moves, so joints resume in step
            // once the train speeds up.
            if (_speed > 4)
                for (int axle = 0; axle < _axles.Length; axle++)
                {
                    long joint = (long)Math.Floor((_travelled - _axles[axle]) / RailLength);
                    if (joint <= _axleJoint[axle]) continue;
                    _axleJoint[axle] = joint;

                    // Harder at speed, and fainter the further back along
                    // the train the axle is.
                    if (_clacks.Count >= 24) continue;
                    double strike = 5 * loudness * Math.Pow(pace, 0.7)
                        * Math.Exp(-_axles[axle] / 150)
                        * (0.85 + _random.NextDouble() * 0.3);
                    _clacks.Add(new Clack(strike, pace, _random));
                }
            for (int i = _clacks.Count - 1; i >= 0; i--)
            {
                res += _clacks[i].Next();
                if (_clacks[i].Done) _clacks.RemoveAt(i);
            }
            return res;
        }

        /// <summary>Cylinder cocks: open after standing a while, closing
        /// again over the first stretch of running.</summary>
        private void Cocks(double moved)
        {
            if (_speed < 1)
            {
                _standing += Dt;
                // Cocks open once the train has stood still for 4 s and close over the first 70
                // units of running.
                if (_standing > CocksAfter) _cocks = 1;
                return;
            }
            _standing = 0;
            _cocks = Math.Max(0, _cocks - moved / CocksFor);
        }

        private void Chuffs(double moved)
        {
            if (_speed < 1) return;
            _sinceChuff += moved;
            if (_sinceChuff >= ChuffEvery)
            {
                _sinceChuff -= ChuffEvery;
                // Every fourth chuff is the strongest; slow chuffs are a
                // little stronger than fast ones.
                double strength = (_chuffs++ % 4 == 0 ? 1 : 0.75)
                    * (0.7 + 0.3 * Math.Min(1, 40 / Math.Max(_speed, 1)))
                    * (0.9 + _random.NextDouble() * 0.2);
                // The surge lasts most of the time until the next chuff: 18 / speed seconds.
                _exhaust.Surge(ChuffEvery / _speed, strength);
            }
        }

        /// <summary>
        /// A thump at every joint, and a second one a bogie's length later
        /// from the next wheel set. Silent below walking pace.
        /// </summary>
        private void Joints(double moved, double every, Func<double, Burst> make, double loudness)
        {
            if (_speed < 2) return;
            _sinceJoint += moved;

            double shake = loudness * Math.Min(1, _speed / 60);
            if (_sinceJoint >= every)
            {
                _sinceJoint -= every;
                _bursts.Add(make(shake));
                // The second thump comes a bogie gap of 9 units after the first.
                _secondThump = BogieGap;
            }
            // The countdown is decremented only while armed; it fires once when it crosses zero
            // and then stays below zero until re-armed.
            if (_secondThump >= 0 && (_secondThump -= moved) < 0)
                _bursts.Add(make(shake * 0.8));
        }

        private double Motors(double freq, double amp)
        {
            if (amp <= 0) return 0;
            _motor += 2 * Math.PI * freq * Dt;
            _fifth += 2 * Math.PI * freq * 1.502 * Dt;
            _octave += 2 * Math.PI * freq * 2.006 * Dt;
            _rumble += 2 * Math.PI * 47 * Dt;
            _wobble += 2 * Math.PI * 0.7 * Dt;
            double tone = Math.Sin(_motor) * 0.5 + Math.Sin(_fifth) * 0.22 + Math.Sin(_octave) * 0.14;
            double road = Math.Sin(_rumble) * (0.6 + 0.4 * Math.Sin(_wobble)) * Math.Min(1, _speed / 200);
            return (tone + road * 0.8) * amp;
        }

        /// <summary>A running motor's hum: four harmonics with a slow wobble.</summary>
        private double Hum(double freq, double amp)
        {
            if (amp <= 0) return 0;
            _motor += 2 * Math.PI * freq * Dt;
            _wobble += 2 * Math.PI * 6 * Dt;
            double tone = 0;
            for (int h = 1; h <= 4; h++) tone += Math.Sin(_motor * h) / (h * h);
            return tone * amp * (0.85 + 0.15 * Math.Sin(_wobble));
        }
    }

    /// <summary>A short decaying strike of a few falling tones, with an
    /// optional swept noise breath.</summary>
    private sealed class Burst
    {
        private readonly double[] _freqs, _amps, _phases;
        private readonly double _decay, _attack, _drop, _breath, _hiss, _from, _to;
        private double _t;
        private double _low1, _band1, _low2, _band2, _lastLow, _out;

        private Burst(double[] freqs, double[] amps, double decay, double attack, double drop,
            double breath = 0, double from = 0, double to = 0, double hiss = 0)
        {
            _freqs = freqs;
            _amps = amps;
            _phases = new double[freqs.Length];
            _decay = decay;
            _attack = attack;
            _drop = drop;
            _breath = breath;
            _from = from;
            _to = to;
            _hiss = hiss;
        }

        /// <summary>
        /// After seven decay times the envelope is below a thousandth, so the burst is done.
        /// </summary>
        public bool Done => _t > _decay * 7;

        public double Next()
        {
            double env = Math.Min(1, _t / _attack) * Math.Exp(-_t / _decay);
            // Pitch falls by the drop fraction over the first three decay times, then holds.
            double falling = 1 - _drop * Math.Min(1, _t / (_decay * 3));
            double value = 0;
            for (int i = 0; i < _freqs.Length; i++)
            {
                _phases[i] += 2 * Math.PI * _freqs[i] * falling / Rate;
                value += Math.Sin(_phases[i]) * _amps[i];
            }
            if (_breath > 0) value += Breath() * _breath;
            _t += 1.0 / Rate;
            return value * env;
        }

        /// <summary>Noise through a band-pass sweeping from the start
        /// frequency to the end one, plus some unfiltered hiss.</summary>
        private double Breath()
        {
            double x = _noise.Next();
            double hz = _to + (_from - _to) * Math.Exp(-_t / _decay);
            double f = 2 * Math.Sin(Math.PI * hz / Rate);
            double high1 = x - _low1 - 1.414 * _band1;
            _band1 += f * high1;
            _low1 += f * _band1;
            double high2 = _low1 - _low2 - 1.414 * _band2;
            _band2 += f * high2;
            _low2 += f * _band2;

            // A one-pole high-pass to remove the low end.
            _out = 0.9873395160400398 * (_out + _low2 - _lastLow);
            _lastLow = _low2;
            return _out * 3.4 + high1 * _hiss;
        }

        /// <summary>A low thump, for a wheel over a joint.</summary>
        public static Burst Thump(double strength) => new([88, 141], [strength * 0.8, strength * 0.3], 0.03, 0.003, 0.2);

        private static Noise _noise = new(2463534242);
    }

    /// <summary>
    /// Steam exhaust: a steady hiss, with a surge for each chuff whose
    /// strength shapes both the level and the brightness, and the hiss of
    /// the cylinder cocks while they are open.
    /// </summary>
    private sealed class Exhaust
    {
        private const double Dt = 1.0 / Rate;
        private double _t, _low1, _band1, _low2, _band2, _lastLow, _out;
        private double _hissLow;
        private double _bassLow1, _bassBand1, _bassLow2, _bassBand2;
        private const double CocksHz = 5000;
        private double _cocksHigh, _cocksLast, _cocksBand;
        /// <summary>Surges still sounding: when each began, how long it
        /// lasts, and how strong it is.</summary>
        private readonly List<(double At, double Decay, double Strength)> _surges = [];
        private Noise _noise = new(0x9E3779B9);

        /// <summary>Starts a chuff lasting most of the period until the next one.</summary>
        public void Surge(double period, double strength)
            => _surges.Add((At: _t, Decay: Math.Min(period * 0.85, 0.25), Strength: strength));

        public double Next(double steady, double cocks)
        {
            _t += Dt;
            for (int i = _surges.Count - 1; i >= 0; i--)
            {
                var (at, decay, strength) = _surges[i];
                double u = (_t - at) / decay;
                if (u >= 1) { _surges.RemoveAt(i); continue; }

                // Rises over the first 30% of the surge, then falls away.
                double envelope = u < 0.3 ? Math.Pow(Math.Sin(Math.PI / 2 * u / 0.3), 2)
                    : Math.Pow(Math.Cos(Math.PI / 2 * (u - 0.3) / 0.7), 2);
                steady += strength * envelope;
            }

            // Pressure is capped at 1.6 so stacked surges cannot push the filters too far.
            steady = Math.Min(steady, 1.6);
            if (steady < 0.0001) return 0;

            // Noise through a low-pass that opens as the pressure rises.
            double x = _noise.Next();
            double f = 320 + 780 * Math.Min(1, steady);
            double coef = 2 * Math.Sin(Math.PI * f / Rate);
            double h1 = x - _low1 - 1.414 * _band1;
            _band1 += coef * h1;
            _low1 += coef * _band1;
            double h2 = _low1 - _low2 - 1.414 * _band2;
            _band2 += coef * h2;
            _low2 += coef * _band2;

            // The same noise through a lower filter, taken off to thin the bass.
            const double LowHz = 160;
            const double f2 = 2 * Math.PI * LowHz / Rate;
            double lh1 = x - _bassLow1 - 1.414 * _bassBand1;
            _bassBand1 += f2 * lh1;
            _bassLow1 += f2 * _bassBand1;
            double lh2 = _bassLow1 - _bassLow2 - 1.414 * _bassBand2;
            _bassBand2 += f2 * lh2;
            _bassLow2 += f2 * _bassBand2;

            // Subtracting the scaled bass path thins the low end of the exhaust before the
            // DC-blocking high-pass.
            double dc = _low2 - _bassLow2 * 1.6;
            _out = 0.9887303832798441 * (_out + dc - _lastLow);
            _lastLow = dc;

            _hissLow += (h1 - _hissLow) * 0.35;
            double chuff = (_out * 2.35 + _hissLow * 0.025 * Math.Min(1, steady)) * steady;

            // The cocks' hiss, riding the same pressure.
            if (cocks > 0)
            {
                _cocksHigh = 0.6868496316499226 * (_cocksHigh + x - _cocksLast);
                _cocksLast = x;
                _cocksBand += (_cocksHigh - _cocksBand) * (1 - Math.Exp(-2 * Math.PI * CocksHz / Rate));
                chuff += _cocksBand * 0.35 * cocks * Math.Min(1, steady);
            }
            return chuff;
        }
    }

    /// <summary>
    /// The rolling noise of wheels on rail: filtered noise that brightens
    /// and grows with pace, with a slow flutter.
    /// </summary>
    private sealed class Rolling
    {
        private double _high, _last, _low1, _low2;
        private double _wobble;
        // Pace is eased so a sudden change does not jump the sound.
        private double _pace;
        private Noise _noise = new(0x85EBCA6B);

        public double Next(double pace)
        {
            _pace += (pace - _pace) * 0.001;
            // Below this pace the rolling noise is silent and its filters are left as they were.
            if (_pace < 0.005) return 0;
            double x = _noise.Next();
            _high = 0.9749955998866429 * (_high + x - _last);
            _last = x;

            var coef = 1 - Math.Exp(-2 * Math.PI * (300 + 200 * _pace) / Rate);
            _low1 += (_high - _low1) * coef;
            _low2 += (_low1 - _low2) * coef;

            _wobble += 2 * Math.PI * (0.6 + 1.4 * _pace) / Rate;
            return _low2 * 0.6 * Math.Pow(_pace, 1.3) * (0.85 + 0.15 * Math.Sin(_wobble));
        }
    }

    /// <summary>
    /// One axle crossing a rail joint: a short noise strike exciting a few
    /// damped resonant modes. Faster crossings are brighter and shorter.
    /// </summary>
    private sealed class Clack
    {
        private readonly int _strikeLength;
        private readonly double _bright;
        private double _strikeLow;
        private int _t;
        private Noise _noise;

        /// <summary>Each mode's frequency, ring time in seconds and gain.</summary>
        private static readonly (double Hz, double Seconds, double Gain)[] Modes =
            [(92, 0.045, 1), (215, 0.03, 0.75), (480, 0.018, 0.5),
             (1150, 0.008, 0.3), (2600, 0.0035, 0.16)];
        private readonly double[] _a1 = new double[Modes.Length], _a2 = new double[Modes.Length];
        private readonly double[] _in = new double[Modes.Length];
        private readonly double[] _y1 = new double[Modes.Length], _y2 = new double[Modes.Length];

        public Clack(double strength, double pace, Random random)
        {
            // Each clack gets its own noise seed from the engine's random source; a seed of zero
            // is never drawn.
            _noise = new((uint)random.Next(1, int.MaxValue));
            _bright = 0.35 + 0.65 * pace;
            for (int i = 0; i < Modes.Length; i++)
            {
                var (hz, seconds, gain) = Modes[i];
                double wave = 2 * Math.PI * hz * (0.95 + random.NextDouble() * 0.1) / Rate;
                double decay = Math.Exp(-1 / (seconds * Rate));
                _a1[i] = 2 * decay * Math.Cos(wave);
                _a2[i] = -decay * decay;
                // The upper two modes are scaled by brightness, so slow crossings sound duller.
                double brightness = i >= 3 ? _bright : 1;
                // The input gain is normalised for each mode's decay and frequency, so the modes
                // ring at the given gains.
                _in[i] = strength * gain * brightness * (1 - decay) * 2 * Math.Sin(wave);
            }
            // The strike lasts 1.2 ms at full pace and 2 ms from rest.
            _strikeLength = (int)(Rate * (0.0012 + 0.0008 * (1 - pace)));
        }

        /// <summary>
        /// A clack is done after 0.25 s, well past the 45 ms longest ring.
        /// </summary>
        public bool Done => _t > Rate * 0.25;

        public double Next()
        {
            double gate = 0;
            if (_t < _strikeLength)
            {
                double x = _noise.Next();
                double env = Math.Sin(Math.PI * _t / _strikeLength);
                _strikeLow += (x - _strikeLow) * (0.25 + 0.5 * _bright);
                gate = _strikeLow * env * env * 6;
            }
            _t++;

            double v = 0;
            for (int i = 0; i < Modes.Length; i++)
            {
                double next = _in[i] * gate + _a1[i] * _y1[i] + _a2[i] * _y2[i];
                _y2[i] = _y1[i];
                _y1[i] = next;
                v += next;
            }
            return v;
        }
    }

    /// <summary>
    /// Weather: rain as a bed of filtered pink noise with individual drops
    /// and plinks on top, snow as gusting wind. Both are darker and closer
    /// from inside a cab.
    /// </summary>
    private sealed class Ambience
    {
        private const int MaxDrops = 96;
        private int _dropCount;
        private double _pink0, _pink1, _pink2;
        private double _high, _last, _low1, _low2;
        private double _drift, _driftTo;
        private double _windLow1, _windLow2, _windHigh, _windLast;
        private double _gust;
        private readonly System.Random _random = new(7);
        private readonly (int Kind, double T, double Amp, double Hz, double Decay, double Phase, double Low, double Smooth)[] _drops
            = new (int, double, double, double, double, double, double, double)[MaxDrops];
        private Noise _noise = new(0x27D4EB2D);

        public double Next(double rain, double snow, double cab = 0)
        {
            // With weather off and no drops left, nothing runs and the filter state is frozen.
            if (rain < 0.002 && snow < 0.002 && _dropCount == 0) return 0;
            double v = 0;
            double x = _noise.Next();

            if (rain >= 0.002)
            {
                _pink0 = 0.99765 * _pink0 + x * 0.099046;
                _pink1 = 0.963 * _pink1 + x * 0.2965164;
                _pink2 = 0.57 * _pink2 + x * 1.0526913;
                double pink = (_pink0 + _pink1 + _pink2 + x * 0.1848) * 0.25;
                _high = 0.9093115410424342 * (_high + pink - _last);
                _last = pink;
                double smooth = 1 - Math.Exp(-2 * Math.PI * (2800 - 1700 * cab) / Rate);
                _low1 += (_high - _low1) * smooth;
                _low2 += (_low1 - _low2) * smooth;

                // The rain's level drifts now and then.
                if (_random.NextDouble() < 1.0 / Rate) _driftTo = _random.NextDouble();
                _drift += (_driftTo - _drift) * 0.00003;
                v += _low2 * 0.4 * (1 - 0.45 * cab) * Math.Pow(rain, 1.3) * (0.8 + 0.4 * _drift);

                // Drops start at about 30 + 900 × rain a second, up to 1.8 times as many in the
                // cab; at the 96 cap new drops are skipped.
                if (_dropCount < MaxDrops && _random.NextDouble() < (30 + 900 * rain) * (1 + 0.8 * cab) / Rate)
                    StartDrop(rain, cab);
            }

            for (int i = _dropCount - 1; i >= 0; i--)
            {
                ref var drop = ref _drops[i];
                double s;
                if (drop.Kind == 0)
                {
                    drop.Low += (_noise.Next() - drop.Low) * drop.Smooth;
                    s = drop.Low * Math.Exp(-drop.T / drop.Decay) * Math.Min(1, drop.T * Rate / 3);
                }
                else
                {
                    drop.Phase += 2 * Math.PI * drop.Hz * (1 + 30 * drop.T) / Rate;
                    s = Math.Sin(drop.Phase) * Math.Exp(-drop.T / drop.Decay) * Math.Min(1, drop.T * Rate / 8);
                }
                v += s * drop.Amp;
                drop.T += 1.0 / Rate;
                // A finished drop is replaced by the last live one; walking downward means the
                // moved drop has already been handled.
                if (drop.T > drop.Decay * 7) _drops[i] = _drops[--_dropCount];
            }

            if (snow >= 0.002)
            {
                _windHigh = 0.9669363785223981 * (_windHigh + x - _windLast);
                _windLast = x;
                double smooth = 1 - Math.Exp(-2 * Math.PI * (450 - 200 * cab) / Rate);
                _windLow1 += (_windHigh - _windLow1) * smooth;
                _windLow2 += (_windLow1 - _windLow2) * smooth;
                _gust += 2 * Math.PI / Rate;
                double gust = 0.55 + 0.25 * Math.Sin(_gust * 0.071) + 0.2 * Math.Sin(_gust * 0.19 + 1.3);
                v += _windLow2 * 0.8 * (1 + 0.5 * cab) * snow * gust * gust * (1 + 0.6 * cab * gust);
            }
            return v;
        }

        /// <summary>A new drop: mostly a short noise tick, sometimes a
        /// rising plink, which the cab roof hides.</summary>
        private void StartDrop(double rain, double cab)
        {
            double r = _random.NextDouble();
            double amp = (0.02 + 0.4 * r * r * r * r) * (0.5 + 0.5 * rain) * (1 + 0.9 * cab);
            ref var drop = ref _drops[_dropCount++];
            // Plinks are one in five outside and never from a full cab.
            if (_random.NextDouble() < 0.2 * (1 - cab))
            {
                drop = (1, 0, amp * 0.35, 1300 + 2700 * _random.NextDouble(), 0.003 + 0.007 * _random.NextDouble(), 0, 0, 0);
                return;
            }
            drop = (0, 0, amp, 0, (0.0004 + 0.001 * _random.NextDouble()) * (1 + 1.5 * cab), 0, 0,
                (0.3 + 0.4 * _random.NextDouble()) * (1 - 0.7 * cab));
        }
    }

    /// <summary>
    /// Night sounds: five crickets, each chirping short pulse trains from
    /// its own place, and an owl hooting now and then from a random side.
    /// Silent until it is dark enough.
    /// </summary>
    private sealed class NightSounds
    {
        private readonly Cricket[] _crickets;
        private double _owlPan, _owlPhase;
        private double _untilOwl = 20;
        private readonly System.Random _random = new(11);

        public NightSounds()
        {
            _crickets = [.. Enumerable.Range(0, 5).Select(i => new Cricket {
                Tone = 4200 + _random.NextDouble() * 900,
                Pan = -0.9 + 1.8 * i / 4 + (_random.NextDouble() - 0.5) * 0.2,
                Level = 0.02 + _random.NextDouble() * 0.02,
                Interval = 0.7 + _random.NextDouble() * 0.6,
                Next = _random.NextDouble() * 2,
                Count = 3 + _random.Next(2),
            })];
        }

        private sealed class Cricket
        {
            public double Tone, Pan, Level, Interval, Next, Phase;
            public int Count;
            public double T = -1;
        }

        public (double Left, double Right) Next(double night)
        {
            if (night < 0.01) return (0, 0);
            double left = 0, right = 0;
            double dt = 1.0 / Rate;

            foreach (var c in _crickets)
            {
                c.Next -= dt;
                // A cricket waits for its next chirp only while silent; the timer keeps counting
                // through the chirp.
                if (c.T < 0 && c.Next <= 0)
                {
                    c.T = 0;
                    c.Next = c.Interval * (0.9 + _random.NextDouble() * 0.2);
                }
                if (c.T < 0) continue;

                // A chirp is Count pulses 24 ms apart, each sounding for 18 ms.
                int pulse = (int)(c.T / 0.024);
                double local = c.T - pulse * 0.024;
                double v = 0;
                if (pulse < c.Count && local < 0.018)
                {
                    double u = Math.Sin(Math.PI * local / 0.018);
                    c.Phase += 2 * Math.PI * c.Tone / Rate;
                    v = Math.Sin(c.Phase) * u * u * c.Level;
                }
                c.T += dt;
                if (c.T > c.Count * 0.024) c.T = -1;

                var a = (c.Pan + 1) * Math.PI / 4;
                left += v * Math.Cos(a);
                right += v * Math.Sin(a);
            }

            _untilOwl -= dt;
            // The first owl comes after 20 s of night, and later ones every 30 to 90 s.
            if (_owlT < 0 && _untilOwl <= 0)
            {
                _owlT = 0;
                _owlPan = _random.NextDouble() * 1.6 - 0.8;
                _untilOwl = 30 + _random.NextDouble() * 60;
            }
            if (_owlT >= 0)
            {
                double v = 0;
                foreach (var (at, len, hz) in Hoots)
                {
                    double local = _owlT - at;
                    if (local < 0 || local > len) continue;
                    double u = Math.Sin(Math.PI * local / len);
                    _owlPhase += 2 * Math.PI * hz * (1 - 0.06 * local / len) / Rate;
                    // Hoots do not overlap, so assigning rather than adding gives the one
                    // sounding.
                    v = (Math.Sin(_owlPhase) + 0.12 * Math.Sin(2 * _owlPhase)) * u * u * 0.05;
                }
                _owlT += dt;
                if (_owlT > 2.2) _owlT = -1;

                var a = (_owlPan + 1) * Math.PI / 4;
                left += v * Math.Cos(a);
                right += v * Math.Sin(a);
            }

            // Nothing is heard below 0.3 darkness; full level is reached at 0.8.
            double gain = Math.Clamp((night - 0.3) / 0.5, 0, 1);
            return (left * gain, right * gain);
        }

        private static readonly (double, double, double)[] Hoots =
        [
            (0.0, 0.5, 400), (0.95, 0.22, 390), (1.25, 0.7, 380),
        ];

        private double _owlT = -1;
    }

    /// <summary>Xorshift white noise in -1..1; a zero seed becomes one.</summary>
    private struct Noise(uint seed)
    {
        /// <summary>
        /// Xorshift stays at zero forever from a zero state, so zero becomes one.
        /// </summary>
        private uint _state = seed == 0 ? 1 : seed;
        public double Next()
        {
            _state ^= _state << 13;
            _state ^= _state >> 17;
            _state ^= _state << 5;
            // Dividing by the largest uint maps the state into 0..1, then into -1..1.
            return _state / 4294967295.0 * 2 - 1;
        }
    }

    /// <summary>
    /// The shared reverb: a short pre-delay, then eight damped combs in
    /// parallel and four all-passes in series, returned the same to both
    /// sides.
    /// </summary>
    private sealed class Room
    {
        private const double Damping = 0.50, Wet = 0.9;
        /// <summary>
        /// Comb lengths are distinct, so their echoes do not line up into a single ringing pitch.
        /// </summary>
        private readonly double[][] _combs = [.. CombLengths.Select(n => new double[n])];
        private readonly int[] _combAt = new int[CombLengths.Length];
        private readonly double[] _combLow = new double[CombLengths.Length];
        private readonly double[][] _passes = [.. PassLengths.Select(n => new double[n])];
        private readonly int[] _passAt = new int[PassLengths.Length];

        private static readonly int[] CombLengths = [558, 594, 638, 678, 711, 745, 778, 808];
        private static readonly int[] PassLengths = [278, 220, 170, 112];

        private const double Feedback = 0.83;

        // Pre-delay before the input reaches the combs.
        private const int PreDelayLength = 330;
        private readonly double[] _gap = new double[PreDelayLength];
        private int _gapAt;

        public double Next(double input)
        {
            // At 22050 Hz the 330-sample ring buffer delays the input by about 15 ms.
            double fed = _gap[_gapAt];
            _gap[_gapAt] = input;
            _gapAt = (_gapAt + 1) % _gap.Length;
            double wet = fed * 0.015;
            double tail = 0;
            for (int c = 0; c < _combs.Length; c++)
            {
                var line = _combs[c];
                double back = line[_combAt[c]];
                // A one-pole low-pass in each comb loop makes the tail darker as it decays.
                _combLow[c] = back * Damping + _combLow[c] * (1 - Damping);
                line[_combAt[c]] = wet + _combLow[c] * Feedback;
                _combAt[c] = (_combAt[c] + 1) % line.Length;
                tail += back;
            }
            for (int p = 0; p < _passes.Length; p++)
            {
                var pass = _passes[p];
                double back = pass[_passAt[p]];
                pass[_passAt[p]] = tail + back * 0.5;
                // The all-passes smear the echoes into a dense tail without colouring the level.
                tail = back - tail;
                _passAt[p] = (_passAt[p] + 1) % pass.Length;
            }
            // The same wet signal goes to both sides, so the room has no stereo width.
            return tail * Wet * 3;
        }
    }
}
