namespace LocoSim.Models;

/// <summary>
/// The levels track can sit at, from tunnel to high, and how high each stands on screen.
/// </summary>
public static class Levels
{
    public const int Tunnel = -1;
    public const int Ground = 0;
    public const int Hill = 1;
    public const int High = 2;
    public const int Min = -1, Max = 2;
    /// <summary>
    /// A level stands 34 units above the one below, so High is drawn 68 above Ground.
    /// </summary>
    public const double Height = 34;   // world units per level on screen

    /// <summary>
    /// Listed from lowest to highest, in the same order as Min to Max.
    /// </summary>
    public static readonly int[] All = { Tunnel, Ground, Hill, High };
    public static double HeightOf(double level) => level * Height;
    public static bool IsValid(int level) => level is >= Tunnel and <= High;

    public static string Name(int level) => level switch
    {
        Tunnel => "Tunnel",
        Ground => "Ground",
        Hill => "Hill",
        High => "High",
        _ => level.ToString()
    };
}
