/*
 * Loads the settings, applies this assembly's Harmony patches, hooks two optional companion
 * plugins by reflection, and wires game events to Night and Rewards. Sunset starts a night through
 * Night.Dusk, while morning, game init, certain state changes and teardown end it through
 * Night.End. OnDestroy detaches the handlers that Awake attached and removes the patches.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using SuperFantasyKingdom;
using UnityEngine;

namespace CursedRelics;

[BepInPlugin("calsatro.cursedrelics", "Cursed Relics", "0.2.15"), BepInDependency("sfk.weeklycontracts", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("calsatro.holdtheline", BepInDependency.DependencyFlags.SoftDependency)]
public sealed class Plugin : BaseUnityPlugin
{
    private Harmony? patches;
    internal static ConfigEntry<int> Chance = null!;
    internal static ConfigEntry<bool> Paid = null!;
    internal static BepInEx.Logging.ManualLogSource Log = null!;
    private void Awake()
    {
        // Only logs a warning for a game version that fails to parse or is newer, and loading
        // continues.
        var v = Application.version;if (!System.Version.TryParse(v, out var gameVersion) || gameVersion > new System.Version("0.8.071")) Logger.LogWarning($"Super Fantasy Kingdom {v} is untested for this mod. Last tested on 0.8.071. If you encounter an issue while playing with this mod, report it at https://modhub.example/cursed-relics/issues");
        Log = Logger;
        Chance = Config.Bind("Rewards", "CursedChancePercent", 35, new ConfigDescription("Chance for one cursed option in an eligible three-relic reward.", new AcceptableValueRange<int>(0, 100)));
        Paid = Config.Bind("Rewards", "AllowPaidWager", false, "Allow a cooperating Hold the Line relic wager to offer one cursed choice.");
        // If any patch throws, the patches already applied are undone before the error propagates,
        // so no partial set stays active.
        patches = new("calsatro.cursedrelics"); try { patches.PatchAll(typeof(Plugin).Assembly); } catch { patches.UnpatchSelf(); throw; }
        // The companion's Choices method is patched only if its type exists and the method returns
        // string[], so a changed companion API is skipped instead of failing.
        if (Chainloader.PluginInfos.TryGetValue("sfk.weeklycontracts", out var weekly))
        {
            var assembly = weekly.Instance.GetType().Assembly;
            var kingdom = assembly.GetType("WeeklyContracts.Kingdom");
            var choices = kingdom == null ? null : AccessTools.Method(kingdom, "Choices", System.Type.EmptyTypes);
            if (choices?.ReturnType == typeof(string[]))
                patches.Patch(choices, postfix: new HarmonyMethod(typeof(Rewards), nameof(Rewards.Weekly)));
        }
        if (Chainloader.PluginInfos.TryGetValue("calsatro.holdtheline", out var holdTheLine))
        {
            var assembly = holdTheLine.Instance.GetType().Assembly;
            var rewards = assembly.GetType("HoldTheLine.RelicRewards");
            // Draw is matched by name alone, then accepted only if it returns string[] and takes
            // exactly one parameter.
            var draw = rewards == null ? null : AccessTools.Method(rewards, "Draw", null, null);
            if (draw?.ReturnType == typeof(string[]) && draw.GetParameters().Length is 1)
                patches.Patch(draw, postfix: new HarmonyMethod(typeof(Rewards), nameof(Rewards.Wager)));
        }
        // Running Night.End on init clears any night state left over from an earlier game.
        GameManager.OnGameInit += Night.End; GameManager.OnGameInit += Rewards.ResetOpenings;
        DaytimeManager.OnSunsetStart += Night.Dusk; DaytimeManager.BeforeMorningStart += Morning;
        GameManager.BeforeStateChange += StateChange; UnitManager.OnUnitSpawn += Night.ApplyPower;
        UnitManager.OnUnitDeath += Night.UnitDied;
    }
    private static void Morning(int _) => Night.End();
    /// <summary>
    /// Victory, defeat, the title screen and the tutorial end the night, and any other state leaves
    /// it running.
    /// </summary>
    private static void StateChange(GameState state)
    { if (state is GameState.VICTORY or GameState.DEFEAT or GameState.TITLE or GameState.TUTORIAL) Night.End(); }
    private void Update() { Night.Update(); Rewards.KeyboardFocus(); }
    private void OnDestroy()
    {
        GameManager.OnGameInit -= Night.End; GameManager.OnGameInit -= Rewards.ResetOpenings;
        DaytimeManager.OnSunsetStart -= Night.Dusk; DaytimeManager.BeforeMorningStart -= Morning;
        GameManager.BeforeStateChange -= StateChange; UnitManager.OnUnitSpawn -= Night.ApplyPower;
        UnitManager.OnUnitDeath -= Night.UnitDied;
        Night.End();patches?.UnpatchSelf();
    }
}
