/*
 * Tests the plugin's rules by starting it with chosen relics, reward chance or flags, driving the
 * test host (damage, heals, day advances, elapsed frames, wall hits, chest openings, restarts) and
 * asserting the exact numbers or cards that result. Every test calls Start first. Start, Restart,
 * Unit, Monster, Id, Owned, Ordinary and Folder are members this class gets from PluginTest.
 */
extern alias stubs;
using System.Reflection.Emit;
using CursedRelics.Example;
using HarmonyLib;
using SuperFantasyKingdom;
using SuperFantasyKingdom.Status;
using Xunit;
using RelicRewards = stubs::HoldTheLine.RelicRewards;
using Wager = stubs::HoldTheLine.Wager;

namespace CursedRelics.Tests;

/// <summary>The rules, branches and error paths the jobs rest on.</summary>
public class RuleTests : PluginTest
{
    [Fact]
    public void Covenant_limits_are_strict()
    {
        // The first 750 damage leaves one monster at 250, exactly a quarter, and the 250 damage
        // leaves the other at 750, exactly three quarters. The unit's 100 damage then lands
        // unchanged on both (250→150, 750→650), so a monster sitting exactly on a limit gets no
        // change from the covenant.
        Start(relics: Catalog.Vulture);
        var (quarter, threeQuarters) = (Monster(), Monster());
        quarter.ReceiveDamage(new Damage { damageAmount = 750 });
        threeQuarters.ReceiveDamage(new Damage { damageAmount = 250 });
        quarter.ReceiveDamage(new Damage { damageAmount = 100, origin = Unit() });
        threeQuarters.ReceiveDamage(new Damage { damageAmount = 100, origin = Unit() });
        Assert.Equal(150, quarter.GetCurrentHealth(), 3);
        Assert.Equal(650, threeQuarters.GetCurrentHealth(), 3);
    }

    [Fact]
    public void Mercy_and_hollow_bulwark_act_only_at_night()
    {
        Start(relics: new[] { Catalog.Mercy, Catalog.Hollow });
        var health = Unit().GetHealth();
        health.ReceiveDamage(new Damage { damageAmount = 70 });
        health.ReceiveHeal(new Heal { healAmount = 10, healType = HealType.GenericHealing });
        Assert.Equal(60, health.GetCurrentHealth(), 3);
        // Before the advance the heal leaves health at 60. After it, the two 10-point heals add 23
        // in total (60→83), and shield regeneration must stay zero.
        Host.Daytime.Advance();
        health.ReceiveHeal(new Heal { healAmount = 10, healType = HealType.GenericHealing });
        health.ReceiveHeal(new Heal { healAmount = 10, healType = HealType.Lifesteal });
        Assert.Equal(83, health.GetCurrentHealth(), 3);
        Assert.Equal(0, health.GetShieldRegenAmount());
    }

    [Fact]
    public void Burn_stacked_by_a_unit_onto_a_monster_burn_ticks_by_the_weighted_share()
    {
        Start(relics: Catalog.Gospel);
        var monster = Monster();
        var statuses = monster.GetComponent<StatusManager>();
        var burn = new StatusScriptableObject { Duration = 4, Amount = 10 };
        // The same burn is added twice, once with the monster as its source and once with a unit.
        // 1.1 seconds of frames must then take exactly 17 health (1000→983).
        statuses.AddStatus(burn, 1, monster.GetEntity());
        statuses.AddStatus(burn, 1, Unit());
        Host.Frames(1.1f);
        Assert.Equal(983, monster.GetCurrentHealth(), 3);
    }

    [Fact]
    public void Bell_rings_once_for_twelve_seconds_and_the_rescaled_wall_gets_its_capacity_back()
    {
        Start(relics: Catalog.Bell);
        Host.Wall.Build(1000);
        var unit = Unit();
        Host.Daytime.Advance();
        Assert.Equal(800, Host.Wall.GetMaxWallHitpoints(), 3);
        // The first wall hit takes power to 14. A hit after 12.5 seconds leaves it at 10, so the
        // bell's effect is over and does not start again.
        Host.Wall.Attack(50);
        Assert.Equal(14, unit.GetCombatAbility().Power, 3);
        Host.Frames(12.5f);
        Host.Wall.Attack(50);
        Assert.Equal(10, unit.GetCombatAbility().Power, 3);
        // The wall was rescaled to 800. After this upgrade and two more advances its maximum reads
        // 1100, so the built 1000 comes back with the upgrade on top.
        Host.Wall.Upgrade(.1f);
        Host.Daytime.Advance();
        Host.Daytime.Advance();
        Assert.Equal(1100, Host.Wall.GetMaxWallHitpoints(), 3);
    }

    [Fact]
    public void Hourglass_turns_at_midnight_and_the_ledger_pays_for_the_first_death_only()
    {
        Start(relics: new[] { Catalog.Hourglass, Catalog.Ledger });
        var unit = Unit();
        Host.Daytime.Advance();
        Assert.Equal(13.5f, unit.GetCombatAbility().Power, 3);
        Host.Daytime.Advance();
        Assert.Equal(8, unit.GetCombatAbility().Power, 3);
        // Two units die, but the coin count is asserted at 3 and the watched unit's power drops
        // from 8 to 6.4.
        Host.Units.Kill(Unit());
        Host.Units.Kill(Unit());
        Assert.Equal(3, Host.Resources.GetCoins());
        Assert.Equal(6.4f, unit.GetCombatAbility().Power, 3);
    }

    [Fact]
    public void Ending_twice_or_dusk_twice_on_one_day_changes_nothing_more()
    {
        Start(relics: Catalog.Bell);
        Host.Wall.Build(1000);
        Host.Daytime.Advance();
        // Calling dusk again on the same day must leave the wall at 800 rather than scaling it
        // further. After victory it reads 1000, and the later defeat must not change it again.
        Night.Dusk(Host.Daytime.CurrentDay());
        Assert.Equal(800, Host.Wall.GetMaxWallHitpoints(), 3);
        GameManager.ChangeState(GameState.VICTORY);
        Assert.Equal(1000, Host.Wall.GetMaxWallHitpoints(), 3);
        GameManager.ChangeState(GameState.DEFEAT);
        Assert.Equal(1000, Host.Wall.GetMaxWallHitpoints(), 3);
    }

    [Fact]
    public void Chance_zero_never_mixes()
    {
        Start(chance: 0);
        Assert.DoesNotContain(Host.OpenChest<Clickable.DropWorkerChest>(4, 2), card => RewardIntegration.IsCursed(Id(card)));
    }

    [Fact]
    public void A_checkpoint_with_another_key_or_a_row_outside_the_pool_is_not_used()
    {
        Start(chance: 100);
        Host.OpenChest<Clickable.DropBossChest>();
        var file = Directory.GetFiles(Path.Combine(Folder, "data", "CursedRelics"), "*.json", SearchOption.AllDirectories).Single();
        // Splitting on quotes gives the first property's value at index 3. For {"Key":"k",...} the
        // pieces are {, Key, :, k.
        var key = File.ReadAllText(file).Split('"')[3];
        foreach (var (storedKey, row) in new[] { (key + "/other", Ordinary), (key, new[] { "GreenHouse", "Whetstone", "Nowhere" }) })
        {
            // Either the key does not match or the row contains "Nowhere". Either way, after the
            // restart the chest must show exactly one cursed card.
            File.WriteAllText(file, Newtonsoft.Json.JsonConvert.SerializeObject(new { Key = storedKey, Roll = 1, Choices = row }));
            Restart(chance: 100);
            Assert.Single(Host.OpenChest<Clickable.DropBossChest>(), card => RewardIntegration.IsCursed(Id(card)));
        }
    }

    [Fact]
    public void A_transpiler_target_with_another_layout_fails_the_start_and_leaves_no_patch()
    {
        var other = new Harmony("tests.layout");
        var hit = AccessTools.Method(typeof(WallManager), "WallGetsHit");
        other.Patch(hit, transpiler: new HarmonyMethod(typeof(RuleTests), nameof(SecondStore)));
        // The finally removes the other Harmony instance's patch even when the assertion fails, so
        // it cannot leak into other tests.
        try { Assert.ThrowsAny<Exception>(() => Start()); }
        finally { other.UnpatchAll(other.Id); }
        // Nothing may remain in Owned() after the failed start.
        Assert.Empty(Owned());
    }

    private static IEnumerable<CodeInstruction> SecondStore(IEnumerable<CodeInstruction> code)
    {
        // Adds a self-assignment of m_Hitpoints in front of the method's original instructions.
        // The value does not change, but the IL now holds a store the plugin's transpiler does not
        // expect.
        var field = AccessTools.Field(typeof(WallManager), "m_Hitpoints");
        return new[] { new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Ldarg_0),
            new CodeInstruction(OpCodes.Ldfld, field), new CodeInstruction(OpCodes.Stfld, field) }.Concat(code);
    }

    [Fact]
    public void A_companion_method_with_another_signature_is_skipped()
    {
        Host.Load(typeof(HoldTheLine.OlderHoldTheLine));
        // OlderHoldTheLine is loaded before the start. Even with paid set, Draw must not appear in
        // Owned().
        Start(chance: 100, paid: true);
        Assert.DoesNotContain("Draw", Owned());
    }

    [Fact]
    public void Wager_stays_untouched_without_allow_paid_wager()
    {
        Start(chance: 100);
        // Started without the paid flag, Draw must return the offer it was given, Ordinary.
        Assert.Equal(Ordinary, RelicRewards.Draw(new Wager { Run = Host.Data.RunID, Day = 1, Offer = Ordinary }));
    }
}

