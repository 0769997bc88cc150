/*
 * Declares three ratings in the order Good, Fair, Poor; Good is the default.
 */
namespace LocoSim.Services;

public enum DisplayHealth { Good, Fair, Poor }
