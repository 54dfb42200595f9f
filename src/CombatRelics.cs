/*
 * Applies three cursed relics' combat effects: Vulture's Covenant scales unit hits on monsters by
 * the monster's health, Red Mercy boosts generic healing of units, and Hollow Bulwark stops empty
 * shields from regenerating.
 */
using HarmonyLib;
using SuperFantasyKingdom;

namespace CursedRelics;

[HarmonyPatch]
internal static class CombatRelics
{
    [HarmonyPrefix, HarmonyPatch(typeof(Health), nameof(Health.ReceiveDamage))]
    private static void Covenant(Health __instance, ref Damage __0)
    {
        // Status damage, non-positive hits and any hit other than a unit striking a monster are
        // left alone.
        if (__0.isStatus || __0.damageAmount <= 0 || __0.origin is not UnitBase
            || __instance.GetEntity() is not MonsterBase || !Catalog.Held(Catalog.Vulture)) return;
        float health = __instance.GetHealthPercentageAbs();
        // 100 damage becomes 135 below 25% health and 85 above 75%.
        if (health < 0.25f) __0.damageAmount *= 1.35f;
        else if (health > 0.75f) __0.damageAmount *= 0.85f;
    }

    [HarmonyPrefix, HarmonyPatch(typeof(Health), nameof(Health.ReceiveHeal))]
    private static void Mercy(Health __instance, ref Heal __0)
    {
        if (Night.Mercy && __instance.GetEntity() is UnitBase && __0.healAmount > 0
            && (__0.healType == HealType.GenericHealing || __0.healType == HealType.GenericHealingRegeneration))
            __0.healAmount *= 1.30f;
    }

    [HarmonyPostfix, HarmonyPatch(typeof(UnitHealth), nameof(UnitHealth.GetShieldRegenAmount))]
    private static void EmptyShield(UnitHealth __instance, ref float __result)
    {
        if (Night.Hollow && __instance.GetShieldAmountAbs() <= 0) __result = 0;
    }
}
