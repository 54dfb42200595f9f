using CursedRelics.Example;
using HarmonyLib;
using SuperFantasyKingdom;
using SuperFantasyKingdom.UI;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace CursedRelics.Tests;

/// <summary>Each test runs the plug-in in a fresh host, with its config and data in a temporary folder.</summary>
public abstract class PluginTest : IDisposable
{
    protected static readonly string[] Ordinary = { "GreenHouse", "Whetstone", "Lantern" };
    protected readonly string Folder = Directory.CreateTempSubdirectory("cursed-relics").FullName;
    protected Host Host;

    protected PluginTest() => Host = new Host(Folder);

    /// <summary>Writes the settings, loads the plug-in, starts a game, loads the catalog and gives the player the relics.</summary>
    protected void Start(int chance = 35, bool paid = false, params string[] relics)
    {
        Directory.CreateDirectory(Path.Combine(Folder, "config"));
        File.WriteAllText(Path.Combine(Folder, "config", "calsatro.cursedrelics.cfg"),
            $"[Rewards]\nCursedChancePercent = {chance}\nAllowPaidWager = {paid}\n");
        Host.LoadPlugin();
        GameManager.InitGame();
        Host.LoadCatalog();
        foreach (var id in relics) Host.Relics.AddRelic(id);
    }

    /// <summary>Unloads the plug-in and the game, then starts both again in the same run, as a new session does.</summary>
    protected void Restart(int chance)
    {
        var run = Host.Data.RunID;
        Host.Dispose();
        Host = new Host(Folder);
        Host.Data.RunID = run;
        Start(chance);
    }

    protected UnitBase Unit() => Host.Units.Spawn("Knight", 10, 100, 20);

    protected Health Monster(float health = 1000)
    {
        var monster = new UnityEngine.GameObject("Goblin").AddComponent<MonsterBase>();
        monster.Setup(0, health, 0);
        return monster.GetHealthComponent();
    }

    protected static string Id(UICardRelic card) => Traverse.Create(card).Field("m_RelicIdentifier").GetValue<string>();

    protected static IEnumerable<string> Owned()
        => Harmony.GetAllPatchedMethods().Where(method => Harmony.GetPatchInfo(method).Owners.Contains("calsatro.cursedrelics")).Select(method => method.Name);

    public void Dispose()
    {
        Host.Dispose();
        Directory.Delete(Folder, true);
    }
}
