using BepInEx;
namespace HoldTheLine
{
    /// <summary>An older wager plug-in whose Draw takes two arguments.</summary>
    [BepInPlugin("calsatro.holdtheline", "Hold the Line", "0.9.0")]
    public class OlderHoldTheLine : BaseUnityPlugin { }

    public static class RelicRewards
    {
        public static string[] Draw(string run, int day) => new[] { run, day.ToString(), "" };
    }
}
