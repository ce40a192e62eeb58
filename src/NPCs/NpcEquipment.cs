/*
 * Holds fixed item-ID lists for each kind of NPC outfit and exposes all of them as one
 * deduplicated sequence.
 */
namespace Champions_of_Elatt.NPCs;

using System.Collections.Generic;

// The real gear sets the mod's custom NPCs are dressed in, by kind of NPC.
public static class NpcEquipment
{
    private static readonly int[] PaladinTrainer =
    {
        2000140,
        -1957,
        -1967,
        -1966,
    };

    private static readonly int[] ClericTrainer =
    {
        3000063,
        -1968,
    };

    private static readonly int[] Priests =
    {
        3000063,
        3000060,
        3000062,
    };

    private static readonly int[] Merchant =
    {
        3000042,
        3000070,
        3000062,
    };

    private static readonly int[] CandleKnight =
    {
        -1935,
        -1964,
        -1967,
        -1966,
    };

    private static readonly int[] WanderingPaladin =
    {
        2000010,
        -1962,
        -1908,
        -1967,
        -1966,
    };

    private static readonly int[] WanderingCleric =
    {
        2020010,
        5110040,
        3000063,
        -1968,
        3000062,
    };

    public static IEnumerable<int> AllIDs()
    {
        // A new set is made on each enumeration.
        var seen = new HashSet<int>();
        foreach (int[] set in new[] { PaladinTrainer, ClericTrainer, Priests, Merchant, CandleKnight, WanderingPaladin, WanderingCleric })
        {
            // Zero is skipped, and an ID shared by several sets is yielded once, at its first
            // occurrence; for example, 3000063 appears in three sets but is yielded once.
            foreach (int id in set) { if (id != 0 && seen.Add(id)) yield return id; }
        }
    }
}
