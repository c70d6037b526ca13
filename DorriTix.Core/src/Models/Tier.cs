/*
 * Reservation tiers a scanned candidate falls into; the allocator orders by the numeric value.
 * T1..T4 are the short names the command line uses for the same four tiers.
 */
namespace DorriTix.Core.Models;

public enum Tier
{
    SpotNoPur = 1,
    OldReleased = 2,
    Either = 3,
    NotSpotPur = 4,
    T1 = SpotNoPur,
    T2 = OldReleased,
    T3 = Either,
    T4 = NotSpotPur,
}
