/*
 * Declares the model's enums, none with explicit values, so each member's number is its position
 * from zero and a field left unset holds the first member.
 */
namespace LocoSim.Models;

public enum AircraftKind { Airliner, Jumbo, Turboprop, Helicopter }

/// <summary>
/// An unset Aspect is Red.
/// </summary>
public enum Aspect { Red, Yellow, Green }

public enum BridgeStyle { Girder, Truss, StoneArch, Trestle }

public enum Busyness { Quiet, Busy, RushHour }

/// <summary>
/// 19 members, SteamLoco 0 to SubwayCabRear 18; adding one anywhere but the end renumbers all after
/// it.
/// </summary>
public enum CarKind
{
    SteamLoco,
    Tender,
    Coach,
    Boxcar,
    Caboose,
    PowerCar,
    HsCoach,
    PowerCarRear,
    MonoCab,
    MonoCar,
    MonoCabRear,
    DieselLoco,
    TramEnd,
    TramMiddle,
    TramEndRear,
    TrolleyCar,
    SubwayCab,
    SubwayCar,
    SubwayCabRear
}

/// <summary>
/// An unset Cargo is None, the zero member.
/// </summary>
public enum Cargo { None, Grain, Supplies }

public enum EventKind { Crowd, Harvest, Works }

public enum EventState { Coming, On, Met, Missed, Over }

public enum FlightPhase
{
    Approach,
    Rollout,
    TaxiIn,
    AtGate,
    Pushback,
    TaxiOut,
    Holding,
    LineUp,
    Takeoff,
    Climb
}

public enum HeliKind { AirAmbulance, Charter }

public enum HeliPhase { Inbound, Descending, OnPad, Lifting, Outbound }

public enum RailwaySetting { Countryside, Winter, Desert }

/// <summary>
/// 30 members; Hospital, the last, is 29.
/// </summary>
public enum SceneryKind
{
    House,
    Cottage,
    Shop,
    Station,
    Church,
    Factory,
    SignalBox,
    WaterTower,
    Barn,
    EngineShed,
    Pine,
    Oak,
    Bush,
    Rock,
    Person,
    Crowd,
    Car,
    Lamp,
    Signal,
    Bench,
    TramStop,
    Skyscraper,
    OfficeBlock,
    Apartments,
    DepartmentStore,
    Runway,
    ControlTower,
    Terminal,
    SubwayStation,
    Hospital
}

public enum TerrainKind { Hill, Mountain, Lake }

public enum TrackStyle { Classic, HighSpeed, Monorail, Street, Tram }

/// <summary>
/// Straight is 0 and Finished 15; appending after Finished keeps the earlier numbers.
/// </summary>
public enum WalkthroughStep
{
    Straight,
    FirstSwitch,
    Curves,
    SecondSwitch,
    StraightBack,
    CloseLoop,
    JoinRoads,
    ThrowSwitch,
    Signals,
    Station,
    SecondStation,
    PutTrain,
    OpenCab,
    Throttle,
    AutoDrive,
    Finished
}

/// <summary>
/// Clear, the zero member, is what a new WeatherKind field holds.
/// </summary>
public enum WeatherKind { Clear, Rain, Snow }
