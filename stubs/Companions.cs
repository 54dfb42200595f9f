// Stand-ins for the two optional companion plug-ins the plug-in looks up by GUID: the weekly-contracts plug-in
// (Kingdom.Choices) and the Hold the Line wager plug-in (RelicRewards.Draw). Each returns the offer its state holds.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;

namespace WeeklyContracts
{
    [BepInPlugin("sfk.weeklycontracts", "Weekly Contracts", "1.0.0")]
    public class WeeklyContractsPlugin : BaseUnityPlugin { }

    public static class Kingdom
    {
        public static string[] Offer { get; set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string[] Choices() => (string[])Offer?.Clone();
    }
}

namespace HoldTheLine
{
    [BepInPlugin("calsatro.holdtheline", "Hold the Line", "1.0.0")]
    public class HoldTheLinePlugin : BaseUnityPlugin { }

    /// <summary>A week's relic wager: the weeks whose offers are still unclaimed, and the new offer.</summary>
    public class Wager
    {
        public List<Week> Unclaimed { get; } = new();
        public string Run { get; set; }
        public int Day { get; set; }
        public string[] Offer { get; set; }
    }

    public class Week
    {
        public string[] Choices { get; set; }
    }

    public static class RelicRewards
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string[] Draw(Wager wager) => (string[])wager.Offer?.Clone();
    }
}
