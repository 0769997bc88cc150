namespace LocoSim.Models;

/// <summary>What kind of traction a train has.</summary>
public enum TrainKind { Steam, HighSpeed, Monorail, Diesel, Tram, Trolley, Subway }

/// <summary>What a train is built for.</summary>
public enum TrainRole { Passenger, Goods }
