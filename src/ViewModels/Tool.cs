/*
 * Lists eight tools; a Tool value left unset is Select.
 */
namespace LocoSim.ViewModels;

public enum Tool
{
    Select,
    Track,
    Flex,
    Signal,
    Scenery,
    Terrain,
    Train,
    Run
}
