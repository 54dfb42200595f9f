/*
 * Tracks one night's cursed relic effects in static state. Dusk reads which relics are held,
 * shrinks the wall when a wall relic applies, and calls Refresh, which runs ApplyPower on every
 * unit. Later events flip flags and call Refresh again: a wall hit, the midnight state switch, the
 * first ally death and the bell timer in Update. Because ApplyPower rebuilds its modifiers from
 * the current flags on each call, the effects never stack. End must run before the next Dusk; it
 * returns the withheld wall capacity and clears the flags, and the Harmony patches keep withheld
 * in step when the game rescales or replaces the wall's capacity.
 */
using BepInEx.Configuration;
using HarmonyLib;
using SuperFantasyKingdom;
using UnityEngine;

namespace CursedRelics;

[HarmonyPatch]
internal static class Night
{
    /// <summary>
    /// Tags every modifier this class adds, so ApplyPower can strip them all with one
    /// RemoveAllModifiersFromOrigin call before adding them again.
    /// </summary>
    private const int Origin = -18430672;
    /// <summary>
    /// Day the active night belongs to; -1 means no night is active, which makes End return at
    /// once.
    /// </summary>
    private static int day = -1;
    private static float crown, bellUntil;
    private static bool rang;
    private static bool bell, rampart, glass, hourglass, afterMidnight, ledger, paidFerryman;
    private static WallManager? wall;
    /// <summary>
    /// withheld is the capacity taken from the wall tonight, which End gives back; wallScale is the
    /// factor that was applied to the wall.
    /// </summary>
    private static float withheld, wallScale;private static readonly AccessTools.FieldRef<WallManager, float> Hp = AccessTools.FieldRefAccess<WallManager, float>("m_Hitpoints");
    private static readonly AccessTools.FieldRef<WallManager, float> Max = AccessTools.FieldRefAccess<WallManager, float>("m_MaxHitpoints");

    internal static bool Hollow { get; private set; }
    internal static bool Mercy { get; private set; }

    /// <summary>
    /// A repeat call for the same day returns early, so the wall is never shrunk twice; a new day
    /// first ends the previous night.
    /// </summary>
    internal static void Dusk(int currentDay)
    {
        if (day == currentDay) return;
        End(); day = currentDay;
        glass = Catalog.Held(Catalog.Glass);
        hourglass = Catalog.Held(Catalog.Hourglass);
        ledger = Catalog.Held(Catalog.Ledger);
        Hollow = Catalog.Held(Catalog.Hollow);
        Mercy = Catalog.Held(Catalog.Mercy);
        string? lines = null;
        if (Catalog.Held(Catalog.Crown))
        {
            // Example: 5 coins gives +0.25, while 6 coins gives -0.1.
            var coins = ResourceManager.Instance.GetCoins(); crown = coins <= 5 ? .25f : -.1f;
            lines = coins + (coins == 1 ? " coin" : " coins") + " at dusk. Unit Power " + (crown > 0 ? "+25%" : "−10%") + " tonight.";
        }
        var manager = WallManager.Instance;
        // The Max > 0 check keeps SetWallCapacity and the later restore in End away from a wall
        // with no capacity.
        if (manager && manager.HasWall() && Max(manager) > 0)
        {
            bell = Catalog.Held(Catalog.Bell); rampart = Catalog.Held(Catalog.Rampart);
            if (bell || rampart)
            {
                wall = manager;
                // The bell alone gives 0.8 and the rampart alone gives 1.25; both together give
                // 0.8 × 1.25 = 1, which leaves capacity unchanged.
                wallScale = (bell ? .8f : 1) * (rampart ? 1.25f : 1);
                SetWallCapacity();
                // Max + withheld recovers the capacity before shrinking, e.g. 1000 → 800 with the
                // bell alone.
                lines = (lines == null ? "" : lines + "\n") +
                    $"Wall capacity {Max(wall) + withheld:0.##} → {Max(wall):0.##} tonight.";
            }
        }
        Refresh();
        if (lines != null) AlertManager.Instance.DisplayMessage("Cursed Relics", lines);
    }

    /// <summary>
    /// Only the first drop in wall hitpoints each night rings the bell, which gives +40% Power
    /// until the 12-second window ends.
    /// </summary>
    internal static void Hit(float before, float after)
    {
        if (wall && bell && !rang && before > after) { rang = true; bellUntil = Time.time + 12f; Refresh(); }
    }

    /// <summary>
    /// Runs first and before the switch, while the state still reads as the evening of the tracked
    /// day; afterMidnight stops the penalty from firing twice.
    /// </summary>
    [HarmonyPrefix, HarmonyPatch(typeof(DaytimeManager), "SwitchState"), HarmonyPriority(Priority.First)]
    private static void AtMidnight(DaytimeManager __instance)
    {
        if (!hourglass || afterMidnight || !__instance.IsEvening() || __instance.CurrentDay() != day) return;
        afterMidnight = true; Refresh();
        AlertManager.Instance.DisplayMessage("Hourglass of Ash", "Midnight. Units lose 20% Power for the rest of battle.");
    }

    /// <summary>
    /// Only the first death each night pays out, because paidFerryman stays set until End.
    /// </summary>
    internal static void UnitDied(UnitBase? unit)
    {
        if (!unit || !ledger || paidFerryman) return;
        paidFerryman = true; var resources = ResourceManager.Instance;
        resources.AddToCoins(3); resources.ResourceAmountChanged(ResourceType.Coins); Refresh();
        AlertManager.Instance.DisplayMessage("Ferryman’s Ledger", "First ally lost. Gain 3 coins and lose 20% Power tonight.");
    }

    /// <summary>
    /// Called each frame from Plugin.Update; once the window has passed, Refresh removes the bell
    /// bonus.
    /// </summary>
    internal static void Update() { if (bellUntil > 0 && Time.time >= bellUntil) { bellUntil = 0; Refresh(); } }

    /// <summary>
    /// Records capacity before the game rescales the wall, so AfterScale can scale withheld by the
    /// same ratio: a change from 800 to 880 turns 200 withheld into 220.
    /// </summary>
    [HarmonyPrefix, HarmonyPatch(typeof(WallManager), "AddToHitpointMultiplier")]
    private static void BeforeScale(WallManager __instance, out float __state)
        => __state = wall == __instance ? Max(__instance) : 0f;
    [HarmonyPostfix, HarmonyPatch(typeof(WallManager), "AddToHitpointMultiplier")]
    private static void AfterScale(WallManager __instance, float __state)
    {
        if (__state > 0 && wall == __instance) withheld *= Max(wall) / __state;
    }
    /// <summary>
    /// A positive replacement capacity is shrunk again by wallScale, and withheld is recomputed
    /// from the new capacity.
    /// </summary>
    [HarmonyPostfix, HarmonyPatch(typeof(WallManager), "SetAdditionalHitpoints")]
    private static void ReplacementCapacity(WallManager __instance, int val)
    {
        if (val > 0 && wall == __instance) SetWallCapacity();
    }
    private static void SetWallCapacity()
    {
        // Example: Max 1000 with wallScale 0.8 withholds 200 and leaves Max at 800; Hp shrinks by
        // the same factor, so the fill fraction holds.
        withheld = Max(wall!) * (1 - wallScale);
        Max(wall!) *= wallScale; Hp(wall!) *= wallScale;
    }
    internal static void End()
    {
        if (day < 0) return;
        if (wall && Max(wall) > 0)
        {
            // Keeps the fill fraction: 400 of 800 becomes 500 of 1000 once 200 is returned.
            var fraction = Hp(wall) / Max(wall); Max(wall) += withheld; Hp(wall) = Max(wall) * fraction;
        }
        wall = null; day = -1; withheld = wallScale = crown = bellUntil = 0;
        paidFerryman = ledger = afterMidnight = hourglass = glass = rampart = bell = rang = Mercy = Hollow = false;
        Refresh();
    }
    private static void Refresh()
    {
        if (!UnitManager.Instance) return;
        foreach (var unit in UnitManager.Instance.GetAllUnits())
        {
            var damage = unit && unit.GetUnitStats() is { } stats ? stats.damage : null;
            if (damage == null) continue;
            var before = damage.Value; ApplyPower(unit);
            // GetStats on the combat ability is only called when a unit's damage value actually
            // changed.
            if (!Mathf.Approximately(before, damage.Value)) unit.GetCombatAbility()?.GetStats();
        }
    }

    /// <summary>
    /// Also runs after grid changes and on unit spawn. It strips this class's modifiers first, so
    /// repeated calls never stack, and then each active effect adds its own multiplicative
    /// modifier.
    /// </summary>
    [HarmonyPostfix, HarmonyPatch(typeof(UnitBase), "AfterGridChange")]
    internal static void ApplyPower(UnitBase __instance)
    {
        if (!__instance || __instance.GetUnitStats() is not { } stats) return;
        var damage = stats.damage; damage.RemoveAllModifiersFromOrigin(Origin);
        AddPower(damage, crown); if (bellUntil > Time.time) AddPower(damage, .4f);
        if (hourglass) AddPower(damage, afterMidnight ? -.2f : .35f);
        if (glass) AddPower(damage, .3f);if (rampart) AddPower(damage, -.15f);
        if (Mercy) AddPower(damage, -.2f);if (paidFerryman) AddPower(damage, -.2f);
        if (__instance.GetHealth() is not { } health) return;
        var hp = stats.maxHealth.Value; var shield = stats.maxShield.Value;
        // The health fraction is read before the maximum changes, so it can be restored
        // afterwards.
        var fraction = health.GetHealthPercentage() * Mathf.Sign(hp);
        stats.maxHealth.RemoveAllModifiersFromOrigin(Origin);
        stats.maxShield.RemoveAllModifiersFromOrigin(Origin);
        if (glass) stats.maxHealth.AddModifier(new StatModifier(-.25f, StatModifierType.Multiplicative, Origin));
        if (Hollow) stats.maxShield.AddModifier(new StatModifier(.5f, StatModifierType.Multiplicative, Origin));
        if (!Mathf.Approximately(hp, stats.maxHealth.Value) && hp != 0) { health.SetHealthPercentage(fraction); health.SetCurrentHealth(); }
        // The shield fraction is taken against the old maximum, so 30 of 60 stays at 0.5 of the
        // new one; shield > 0 avoids dividing by zero.
        if (!Mathf.Approximately(shield, stats.maxShield.Value) && shield > 0)
        { health.SetShieldPercentage(health.GetShieldAmountAbs() / shield); health.SetCurrentShield(); }
    }
    /// <summary>
    /// A zero factor adds nothing, so crown stays without a modifier when PaupersCrown isn't held.
    /// </summary>
    private static void AddPower(Stat damage, float factor)
    { if (factor != 0) damage.AddModifier(new StatModifier(factor, StatModifierType.Multiplicative, Origin)); }
}
