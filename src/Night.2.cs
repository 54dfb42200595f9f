/*
 * Runs night-long relic effects for a kingdom-defence game as a BepInEx plugin that patches game
 * methods through Harmony. At sunset, Dusk resets the previous night, reads which relics are held,
 * may shrink the wall's capacity, and pushes damage, health and shield modifiers onto every unit.
 * Wall hits, midnight, the first ally death and a frame timer switch some effects on or off during
 * the night; each change calls Refresh so every unit's modifiers are rebuilt. End puts the
 * withheld wall capacity back and clears all state, and Plugin calls it at morning, on game init,
 * at victory, defeat, title or tutorial, and on unload.
 */
using System;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using SuperFantasyKingdom;
using UnityEngine;

namespace CursedRelics
{
    [HarmonyPatch]
    internal static class Night
    {
        /// <summary>
        /// Tags every modifier added here, so all of them can be removed in one call and rebuilt
        /// without stacking.
        /// </summary>
        const int Origin = -18430672;
        /// <summary>
        /// -1 means no night is active; End returns early while it holds.
        /// </summary>
        static int day = -1;
        static float crown, bellUntil;
        static bool rang, bell, rampart, glass, hourglass, afterMidnight, ledger, paidFerryman;
        static WallManager wall;
        /// <summary>
        /// withheld is the wall capacity taken away for the night and returned by End; wallScale is
        /// the factor applied to both capacity and hit points.
        /// </summary>
        static float withheld, wallScale;
        internal static bool Hollow { get; private set; }
        internal static bool Mercy { get; private set; }

        static readonly AccessTools.FieldRef<WallManager, float> Hp =
            AccessTools.FieldRefAccess<WallManager, float>("m_Hitpoints");
        static readonly AccessTools.FieldRef<WallManager, float> Max =
            AccessTools.FieldRefAccess<WallManager, float>("m_MaxHitpoints");

        internal static void Dusk(int currentDay)
        {
            // A second sunset event for the same day returns here, so the wall is not shrunk
            // twice.
            if (day == currentDay) return;
            // Restores any wall still scaled from an earlier night before new factors are read.
            End();
            day = currentDay;
            glass = Catalog.Held("calsatro_CR_GlassCrown");
            hourglass = Catalog.Held("calsatro_CR_HourglassOfAsh");
            ledger = Catalog.Held("calsatro_CR_FerrymansLedger");
            Hollow = Catalog.Held("calsatro_CR_HollowBulwark");
            Mercy = Catalog.Held("calsatro_CR_RedMercy");
            var message = "";
            if (Catalog.Held("calsatro_CR_PaupersCrown"))
            {
                int coins = ResourceManager.Instance.GetCoins();
                // Example: 5 coins gives +25%, 6 coins gives -10%.
                crown = coins <= 5 ? .25f : -.1f;
                message = (coins == 1 ? "1 coin" : coins + " coins") + " at dusk. Unit Power " +
                    (crown > 0 ? "+25%" : "−10%") + " tonight.";
            }
            var manager = WallManager.Instance;
            if (manager && manager.HasWall() && Max(manager) > 0)
            {
                bell = Catalog.Held("calsatro_CR_LastWatch");
                rampart = Catalog.Held("calsatro_CR_GildedRampart");
                if (bell || rampart)
                {
                    wall = manager;
                    // Bell alone gives 0.8, rampart alone 1.25, and both give 1.0, which leaves
                    // withheld at zero.
                    wallScale = (bell ? .8f : 1) * (rampart ? 1.25f : 1);
                    SetWallCapacity();
                    if (message.Length > 0) message += "\n";
                    // Max plus withheld is the capacity before scaling, so 1000 scaled by 0.8
                    // reads "1000 → 800".
                    message += $"Wall capacity {Max(wall) + withheld:0.##} → {Max(wall):0.##} tonight.";
                }
            }
            Refresh();
            if (message.Length > 0) AlertManager.Instance.DisplayMessage("Cursed Relics", message);
        }

        internal static void Hit(float before, float after)
        {
            // Only the first drop in wall hit points each night rings the bell; the negated
            // comparison also rejects NaN.
            if (!wall || !bell || rang || !(before > after)) return;
            rang = true;
            // Update clears bellUntil after 12 seconds and refreshes, which removes the +40%.
            bellUntil = Time.time + 12f;
            Refresh();
        }

        /// <summary>
        /// Priority 800 is Harmony's First, so this prefix runs before other prefixes of lower
        /// priority on the same method.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(DaytimeManager), "SwitchState"), HarmonyPriority(800)]
        static void AtMidnight(DaytimeManager __instance)
        {
            // Fires only while the manager still reports evening for the tracked day, and
            // afterMidnight keeps it to one firing per night.
            if (!hourglass || afterMidnight || !__instance.IsEvening() ||
                __instance.CurrentDay() != day) return;
            afterMidnight = true;
            Refresh();
            AlertManager.Instance.DisplayMessage("Hourglass of Ash",
                "Midnight. Units lose 20% Power for the rest of battle.");
        }

        internal static void UnitDied(UnitBase unit)
        {
            // Only the first death of the night pays out; paidFerryman also adds the -20% in
            // ApplyPower.
            if (!unit || !ledger || paidFerryman) return;
            paidFerryman = true;
            var resources = ResourceManager.Instance;
            resources.AddToCoins(3);
            resources.ResourceAmountChanged(ResourceType.GLORY);
            Refresh();
            AlertManager.Instance.DisplayMessage("Ferryman’s Ledger",
                "First ally lost. Gain 3 coins and lose 20% Power tonight.");
        }

        internal static void Update()
        {
            if (bellUntil > 0 && Time.time >= bellUntil)
            {
                bellUntil = 0;
                Refresh();
            }
        }

        [HarmonyPrefix, HarmonyPatch(typeof(WallManager), "AddToHitpointMultiplier")]
        static void BeforeScale(WallManager __instance, out float __state)
        {
            // Harmony hands __state from this prefix to the matching postfix; 0 marks a wall this
            // class does not track.
            __state = wall == __instance ? Max(__instance) : 0;
        }

        [HarmonyPostfix, HarmonyPatch(typeof(WallManager), "AddToHitpointMultiplier")]
        static void AfterScale(WallManager __instance, float __state)
        {
            // Keeps withheld in proportion to the new capacity: withheld 200 at max 800, with max
            // raised to 1200, becomes 300.
            if (__state > 0 && wall == __instance) withheld *= Max(wall) / __state;
        }

        [HarmonyPostfix, HarmonyPatch(typeof(WallManager), "SetAdditionalHitpoints")]
        static void ReplacementCapacity(WallManager __instance, int val)
        {
            // A new positive value here shrinks the wall again with the night's factor.
            if (val > 0 && wall == __instance) SetWallCapacity();
        }

        static void SetWallCapacity()
        {
            // Must run before Max is reduced, because it reads the unscaled capacity.
            withheld = Max(wall) * (1 - wallScale);
            Max(wall) *= wallScale;
            Hp(wall) *= wallScale;
        }

        internal static void End()
        {
            if (day < 0) return;
            if (wall && Max(wall) > 0)
            {
                // Keeps the wall's damage ratio: 400 of 800 becomes 500 of 1000 after 200 is
                // returned.
                float fraction = Hp(wall) / Max(wall);
                Max(wall) += withheld;
                Hp(wall) = Max(wall) * fraction;
            }
            wall = null;
            day = -1;
            // Zeroing crown and bellUntil and clearing the flags makes the Refresh below remove
            // every modifier this class added.
            withheld = bellUntil = crown = 0;
            paidFerryman = ledger = afterMidnight = hourglass = glass = rampart = bell = rang =
                Mercy = Hollow = false;
            Refresh();
        }

        static void Refresh()
        {
            if (!UnitManager.Instance) return;
            foreach (var unit in UnitManager.Instance.GetAllUnits())
                if (unit && unit.GetUnitStats()?.damage is { } damage)
                {
                    float before = damage.Value;
                    ApplyPower(unit);
                    // GetStats on the combat ability is called only for units whose damage value
                    // changed.
                    if (!Mathf.Approximately(before, damage.Value))
                        unit.GetCombatAbility()?.GetStats();
                }
        }

        /// <summary>
        /// Runs on every grid change and unit spawn; because it first removes all Origin modifiers,
        /// repeated calls give the same result.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(UnitBase), "AfterGridChange")]
        internal static void ApplyPower(UnitBase __instance)
        {
            if (!__instance) return;
            var stats = __instance.GetUnitStats();
            if (stats is null) return;
            var damage = stats.damage;
            // Each active effect below adds its own MULTIPLY modifier, and a zero factor adds
            // none.
            damage.RemoveAllModifiersFromOrigin(Origin);
            AddPower(damage, crown);
            if (bellUntil > Time.time) AddPower(damage, .4f);
            if (hourglass) AddPower(damage, afterMidnight ? -.2f : .35f);
            if (glass) AddPower(damage, .3f);
            if (rampart) AddPower(damage, -.15f);
            if (Mercy) AddPower(damage, -.2f);
            if (paidFerryman) AddPower(damage, -.2f);

            var health = __instance.GetHealth();
            if (health is null) return;
            // Captures the maximums before their modifiers are rebuilt so current health and
            // shield can be rescaled afterwards.
            float max = stats.maxHealth.Value;
            float maxShield = stats.maxShield.Value;
            float fraction = health.GetHealthPercentage() * Mathf.Sign(max);
            stats.maxHealth.RemoveAllModifiersFromOrigin(Origin);
            stats.maxShield.RemoveAllModifiersFromOrigin(Origin);
            if (glass)
                stats.maxHealth.AddModifier(new StatModifier(-.25f, StatModifierType.MULTIPLY, Origin));
            if (Hollow)
                stats.maxShield.AddModifier(new StatModifier(.5f, StatModifierType.MULTIPLY, Origin));
            // Health keeps its old percentage when the maximum changes; a zero old maximum is
            // skipped.
            if (!Mathf.Approximately(max, stats.maxHealth.Value) && max != 0)
            {
                health.SetHealthPercentage(fraction);
                health.SetCurrentHealth();
            }
            if (!Mathf.Approximately(maxShield, stats.maxShield.Value) && maxShield > 0)
            {
                // Current shield becomes a share of the old maximum, so the same shield amount
                // reads as a new percentage of the new maximum.
                health.SetShieldPercentage(health.GetShieldAmountAbs() / maxShield);
                health.SetCurrentShield();
            }
        }

        static void AddPower(Stat damage, float factor)
        {
            if (factor != 0)
                damage.AddModifier(new StatModifier(factor, StatModifierType.MULTIPLY, Origin));
        }
    }

    /// <summary>
    /// The other two plugins are soft dependencies, so they load first when present but are not
    /// required.
    /// </summary>
    [BepInPlugin("calsatro.cursedrelics", "Cursed Relics", "0.2.12")]
    [BepInDependency("sfk.weeklycontracts", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("calsatro.holdtheline", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        internal static ConfigEntry<int> Chance;
        internal static ConfigEntry<bool> Paid;
        internal static BepInEx.Logging.ManualLogSource Log;
        Harmony patches;

        void Awake()
        {
            Log = Logger;
            // Values outside 0 to 100 are rejected by the range rule.
            Chance = Config.Bind("Rewards", "CursedChancePercent", 35,
                new ConfigDescription("Chance for one cursed option in an eligible three-relic reward.",
                new AcceptableValueRange<int>(0, 100)));
            Paid = Config.Bind("Rewards", "AllowPaidWager", false,
                "Allow a cooperating Hold the Line relic wager to offer one cursed choice.");
            patches = new Harmony("calsatro.cursedrelics");
            // If PatchAll fails, every patch already applied is removed before the exception goes
            // on.
            try { patches.PatchAll(typeof(Plugin).Assembly); }
            catch { patches.UnpatchSelf(); throw; }
            if (Chainloader.PluginInfos.TryGetValue("sfk.weeklycontracts", out var weekly))
            {
                var kingdom = weekly.Instance.GetType().Assembly
                    .GetType("WeeklyContracts.Kingdom");
                var choices = kingdom is null ? null :
                    AccessTools.Method(kingdom, "Choices", Type.EmptyTypes);
                // Patches the optional mod's method only when it exists and returns string[].
                if (choices?.ReturnType == typeof(string[]))
                    patches.Patch(choices, postfix: new HarmonyMethod(typeof(Rewards), "Weekly"));
            }
            if (Chainloader.PluginInfos.TryGetValue("calsatro.holdtheline", out var holdTheLine))
            {
                var rewards = holdTheLine.Instance.GetType().Assembly
                    .GetType("HoldTheLine.RelicRewards");
                var draw = rewards is null ? null :
                    AccessTools.Method(rewards, "Draw",
                    null, null);
                // Needs a string[] return and one parameter, since the Draw lookup ignores the
                // parameter types.
                if (draw?.ReturnType == typeof(string[]) && draw.GetParameters().Length == 1)
                    patches.Patch(draw, postfix: new HarmonyMethod(typeof(Rewards), "Wager"));
            }
            GameManager.OnGameInit += Night.End;
            GameManager.OnGameInit += Rewards.ResetOpenings;
            DaytimeManager.OnSunsetStart += Night.Dusk;
            DaytimeManager.BeforeMorningStart += Morning;
            GameManager.BeforeStateChange += StateChange;
            UnitManager.OnUnitSpawn += Night.ApplyPower;
            UnitManager.OnUnitDeath += Night.UnitDied;
        }
        static void Morning(int _) => Night.End();
        static void StateChange(GameState state)
        {
            // Ending the night on these states restores the wall even when no morning follows.
            if (state is GameState.VICTORY or GameState.DEFEAT or GameState.TITLE or GameState.TUTORIAL)
                Night.End();
        }
        void Update()
        {
            Night.Update();
            Rewards.KeyboardFocus();
        }
        void OnDestroy()
        {
            GameManager.OnGameInit -= Night.End;
            GameManager.OnGameInit -= Rewards.ResetOpenings;
            DaytimeManager.OnSunsetStart -= Night.Dusk;
            DaytimeManager.BeforeMorningStart -= Morning;
            GameManager.BeforeStateChange -= StateChange;
            UnitManager.OnUnitSpawn -= Night.ApplyPower;
            UnitManager.OnUnitDeath -= Night.UnitDied;
            Night.End();
            patches?.UnpatchSelf();
        }
    }

    public static class RewardIntegration
    {
        /// <summary>
        /// A relic counts as cursed when its id is in Catalog.Ids.
        /// </summary>
        public static bool IsCursed(string id) => System.Array.IndexOf(Catalog.Ids, id) >= 0;
        /// <summary>
        /// Returns the ordinary choices unchanged unless the paid-wager setting is on.
        /// </summary>
        public static string[] PaidWagerChoices(string[] ordinary, string rewardKey) =>
            Plugin.Paid.Value ? Rewards.Mix(ordinary, rewardKey, null) : ordinary;
    }
}
