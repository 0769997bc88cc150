/*
 * Describes one piece of ground scenery by its kind, position, facing and variant, and sorts kinds
 * through static lookups: footprint radius, display name, whether a kind is a stop or a city
 * building, and its palette group. IsBuilding is worked out from GroupOf, so moving a kind to
 * another group also changes whether it counts as a building.
 */
using System.Windows;

namespace LocoSim.Models;

/// <summary>One item of ground scenery.</summary>
public sealed class SceneryItem
{
    /// <summary>
    /// Kind and Variant are fixed once built, while Pos and Rotation have setters so the item can
    /// be moved or turned afterwards.
    /// </summary>
    public SceneryItem(SceneryKind kind, Point pos, double rotation, int variant)
    {
        Kind = kind;
        Pos = pos;
        Rotation = rotation;
        Variant = variant;
    }

    public SceneryKind Kind { get; }

    /// <summary>Where it stands.</summary>
    public Point Pos { get; set; }

    /// <summary>Which way it faces.</summary>
    public double Rotation { get; set; }

    public int Variant { get; }

    /// <summary>Rough footprint: how far in any direction it reaches.</summary>
    public double Radius => RadiusOf(Kind);

    /// <summary>
    /// A kind without an arm of its own gets a radius of 10, and Radius looks the value up again
    /// from Kind each time it is read.
    /// </summary>
    public static double RadiusOf(SceneryKind kind) => kind switch
    {
        SceneryKind.House => 22,
        SceneryKind.Cottage => 16,
        SceneryKind.Shop => 24,
        SceneryKind.Station => 56,
        SceneryKind.Church => 34,
        SceneryKind.Factory => 40,
        SceneryKind.SignalBox => 12,
        SceneryKind.WaterTower => 13,
        SceneryKind.Barn => 28,
        SceneryKind.EngineShed => 70,
        SceneryKind.Pine => 11,
        SceneryKind.Oak => 15,
        SceneryKind.Bush => 7,
        SceneryKind.Rock => 9,
        SceneryKind.Person => 4,
        SceneryKind.Crowd => 12,
        SceneryKind.Car => 10,
        SceneryKind.Lamp => 4,
        SceneryKind.Signal => 5,
        SceneryKind.Bench => 7,
        SceneryKind.TramStop => 16,
        SceneryKind.Skyscraper => 29,
        SceneryKind.OfficeBlock => 30,
        SceneryKind.Apartments => 27,
        SceneryKind.DepartmentStore => 34,
        SceneryKind.Runway => 180,
        SceneryKind.ControlTower => 14,
        SceneryKind.Terminal => 120,
        SceneryKind.SubwayStation => 15,
        SceneryKind.Hospital => 44,
        _ => 10
    };

    /// <summary>
    /// Only multi-word kinds and Lamp get their own text. Every other kind falls back to its enum
    /// identifier, so House shows as "House".
    /// </summary>
    public static string NameOf(SceneryKind kind) => kind switch
    {
        SceneryKind.SignalBox => "Signal box",
        SceneryKind.WaterTower => "Water tower",
        SceneryKind.EngineShed => "Engine shed",
        SceneryKind.Crowd => "Crowd",
        SceneryKind.Lamp => "Street lamp",
        SceneryKind.TramStop => "Tram stop",
        SceneryKind.OfficeBlock => "Office block",
        SceneryKind.DepartmentStore => "Department store",
        SceneryKind.ControlTower => "Control tower",
        SceneryKind.SubwayStation => "Subway station",
        _ => kind.ToString()
    };

    /// <summary>
    /// These are the kinds Signalling.Rebuild looks for track beside when it builds its stop
    /// points.
    /// </summary>
    public static bool IsStop(SceneryKind kind) => kind is SceneryKind.Station or SceneryKind.TramStop or SceneryKind.SubwayStation;

    /// <summary>
    /// Depends on the order of SceneryKind's declarations: a kind counts only if it is declared
    /// from Skyscraper through DepartmentStore.
    /// </summary>
    public static bool IsCity(SceneryKind kind) => kind is >= SceneryKind.Skyscraper and <= SceneryKind.DepartmentStore;

    /// <summary>True for anything in the buildings, city or airport groups.</summary>
    public static bool IsBuilding(SceneryKind kind)
    {
        // GroupOf tries its arms in order and the first match wins, so its ranges also depend on
        // declaration order. A kind that matches no arm lands in "People and things", which is not
        // a building group.
        string @group = GroupOf(kind);
        // For example, House gives "Buildings" and so true, while Pine gives "Nature" and so
        // false.
        return @group is "Buildings" or "City" or "Airport";
    }

    /// <summary>Palette group heading.</summary>
    public static string GroupOf(SceneryKind kind) => kind switch
    {
        <= SceneryKind.EngineShed => "Buildings",
        >= SceneryKind.Pine and <= SceneryKind.Rock => "Nature",
        SceneryKind.SubwayStation => "Buildings",
        >= SceneryKind.Skyscraper and <= SceneryKind.DepartmentStore or SceneryKind.Hospital => "City",
        >= SceneryKind.Runway => "Airport",
        SceneryKind.TramStop => "Buildings",
        _ => "People and things"
    };
}
