/*
 * Gives Cinder Gospel its effect: Burns from player units last twice as long and tick for less, in
 * proportion to how much of each Burn's amount those units supplied. Applying or refreshing a Burn
 * records that share. A per-thread flag set around CanAddStatus marks refreshes by player units,
 * and a transpiled tick scales the damage by the share.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using SuperFantasyKingdom;
using SuperFantasyKingdom.Status;
using UnityEngine;
using Cmd = HarmonyLib.CodeInstruction;

namespace CursedRelics;

[HarmonyPatch]
internal static class BurnHooks
{
    /// <summary>
    /// Fraction, 0 to 1, of a Burn's current amount credited to player units; an instance created
    /// on demand starts at 0.
    /// </summary>
    private sealed class Contribution { internal float Share; }
    private static readonly ConditionalWeakTable<BurnStatus, Contribution> Sources = new();
    /// <summary>
    /// True only while a CanAddStatus call with a player-unit origin is running, which is how
    /// AfterStack tells that a refresh is the player's.
    /// </summary>
    [ThreadStatic] private static bool playerRefresh;

    [HarmonyPostfix, HarmonyPatch(typeof(StatusManager), nameof(StatusManager.AddStatusInternally))]
    private static void Applied(Status status, Entity origin)
    {
        if (status is not BurnStatus burn || origin is not UnitBase || !Catalog.Held(Catalog.Gospel)) return;
        Sources.GetOrCreateValue(burn).Share = 1f;
        if (burn.duration > 0) burn.duration *= 2f;
        // Extend doubles the time still left, so an expiration 5s ahead becomes 10s ahead.
        Extend(burn);
    }

    private static void Extend(BurnStatus burn)
    {
        float remaining = burn.expiration - Time.time;
        if (remaining > 0) burn.expiration += remaining;
    }

    [HarmonyPrefix, HarmonyPatch(typeof(StatusManager), nameof(StatusManager.CanAddStatus))]
    private static void Source(Entity origin, out bool __state)
    {
        // The saved value is put back by the finalizer, even when CanAddStatus throws.
        __state = playerRefresh;
        playerRefresh = origin is UnitBase && Catalog.Held(Catalog.Gospel);
    }

    [HarmonyFinalizer, HarmonyPatch(typeof(StatusManager), nameof(StatusManager.CanAddStatus))]
    private static void Restore(bool __state) => playerRefresh = __state;

    [HarmonyPrefix, HarmonyPatch(typeof(BurnStatus), nameof(BurnStatus.Stack))]
    private static void BeforeStack(BurnStatus __instance, out float __state) => __state = __instance.amount;

    [HarmonyPostfix, HarmonyPatch(typeof(BurnStatus), nameof(BurnStatus.Stack))]
    private static void AfterStack(BurnStatus __instance, float __state, StatusScriptableObject newStatus, float modifier,
        Stats stats)
    {
        bool present = Sources.TryGetValue(__instance, out Contribution contribution);
        if (!playerRefresh && !present) return;
        if (playerRefresh && __instance.duration > 0 && newStatus.GetDuration() > 0) Extend(__instance);
        contribution ??= Sources.GetOrCreateValue(__instance);
        float added = newStatus.GetAmount() * modifier;
        float playerShare = playerRefresh ? 1 : 0;
        // Amounts that add up blend by weight: 10 player-owned plus 10 from an enemy gives (10×1 +
        // 10×0) / 20 = 0.5. Otherwise a larger incoming amount takes the Burn over and sets the
        // share to the newcomer's owner, and a smaller one leaves it unchanged.
        if (stats is MonsterStats && CombatManager.Instance.CanBurnStack() && __instance.amount > 0)
            contribution.Share = Mathf.Clamp01((__state * contribution.Share + added * playerShare) / __instance.amount);
        else if (added > __state)
            contribution.Share = playerShare;
    }

    [HarmonyTranspiler, HarmonyPatch(typeof(BurnStatus), nameof(BurnStatus.OnTick), typeof(Entity), typeof(Stats))]
    private static IEnumerable<Cmd> Tick(IEnumerable<Cmd> instructions)
    {
        List<Cmd> code = instructions.ToList();
        var damageAmount = AccessTools.Field(typeof(Damage), nameof(Damage.damageAmount));
        int index = code.FindIndex(i => i.StoresField(damageAmount));
        if (index < 0 || code.Count(i => i.StoresField(damageAmount)) != 1)
            throw new InvalidOperationException("Unknown Burn tick layout.");
        // Goes just before the single damageAmount store: it loads this Burn and passes the
        // computed damage through TickDamage, taking over the store's labels so every branch still
        // reaches the call.
        code.InsertRange(index, new[]
        {
            new Cmd(OpCodes.Ldarg_0).MoveLabelsFrom(code[index]),
            Cmd.Call(typeof(BurnHooks), nameof(TickDamage))
        });
        return code;
    }

    /// <summary>
    /// A share of 0.5 gives damage × 0.85; untracked Burns pass through unchanged.
    /// </summary>
    private static float TickDamage(float damage, BurnStatus burn)
        => Sources.TryGetValue(burn, out Contribution contribution) ? damage * (1 - 0.30f * contribution.Share) : damage;
}
