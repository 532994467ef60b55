/*
 * Numbered pit service commands: clearing, tear-off, fuel, each tire, fast repair, and clearing
 * each of these.
 */
namespace IrSdk
{
    public enum PitCommandMode
    {
        Clear = 0, Tearoff = 1, Fuel = 2,
        LF = 3, RF = 4, LR = 5, RR = 6,
        ClearTires = 7, FastRepair = 8,
        ClearTearoff = 9, ClearFastRepair = 10, ClearFuel = 11,
    }
}
