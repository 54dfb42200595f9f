/*
 * Each test runs the plug-in through the host from PluginTest. Start writes the config and loads
 * the plug-in, a game and the catalog, and can hand the player relics; the test then acts through
 * the host (daytime, chests, damage, pointer and keyboard events, frames) and checks the results.
 * Harmony patches, Application.version and the console are shared static state, so a test that
 * changes them puts them back.
 */
extern alias stubs;
using CursedRelics.Example;
using HarmonyLib;
using SuperFantasyKingdom;
using SuperFantasyKingdom.Status;
using SuperFantasyKingdom.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using Kingdom = stubs::WeeklyContracts.Kingdom;
using RelicRewards = stubs::HoldTheLine.RelicRewards;
using Wager = stubs::HoldTheLine.Wager;
using Week = stubs::HoldTheLine.Week;

namespace CursedRelics.Tests;

/// <summary>One test for each job in JOBS.md, in its order.</summary>
public class JobTests : PluginTest
{
    [Fact]
    public void Start_warns_binds_settings_and_patches_and_stop_removes_the_patches()
    {
        // The version warning goes to the console, so output is captured here. The finally block
        // restores the console and the stub's default version, or later tests would see 0.9.0.
        var console = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        Application.version = "0.9.0";
        try { Start(chance: 150); }
        finally { Console.SetOut(console); Application.version = "0.8.071"; }
        Assert.Contains("0.9.0 is untested", log.ToString());
        // A configured chance of 150 is clamped to 100, and the clamped value is written back to
        // the config file.
        Assert.Equal(100, Plugin.Chance.Value);
        Assert.False(Plugin.Paid.Value);
        Assert.Contains("CursedChancePercent = 100", File.ReadAllText(Path.Combine(Folder, "config", "calsatro.cursedrelics.cfg")));
        Assert.Contains("Choices", Owned());
        Assert.Contains("Draw", Owned());
        // Disposing the host unloads the plug-in, which must remove every patch it owns.
        Host.Dispose();
        Assert.Empty(Owned());
    }

    [Fact]
    public void Catalog_serves_the_cursed_relics_with_their_texts_and_icons()
    {
        Start();
        var relic = Host.Relics.AddRelic(Catalog.Crown);
        Assert.True(relic.gameObject.activeSelf);
        Assert.True(Host.Relics.IsUnlocked(Catalog.Crown));
        Assert.Equal("Pauper's Crown", relic.GetTitle());
        Assert.StartsWith("Gift: At dusk, 5 coins or fewer", relic.GetDescription());
        Assert.Equal(1, relic.GetIcon().texture.width);
        // The catalog still serves the game's own relics by their ids.
        Assert.Equal("Greenhouse", Host.Catalog.GetRelic("GreenHouse").GetTitle());
    }

    [Fact]
    public void Paupers_crown_with_four_coins_raises_power_for_the_night()
    {
        Start(relics: Catalog.Crown);
        Host.Resources.AddToCoins(4);
        var unit = Unit();
        var alerts = new List<string>();
        Host.Alerts.Shown += (title, text) => alerts.Add(text);
        Host.Daytime.Advance();
        // Four coins is at or below the limit of five, so the first Advance gives 10 × 1.25 =
        // 12.5. After two more Advances the night is over and power is back to 10.
        Assert.Equal(12.5f, unit.GetCombatAbility().Power, 3);
        Assert.Equal("4 coins at dusk. Unit Power +25% tonight.", Assert.Single(alerts));
        Host.Daytime.Advance();
        Host.Daytime.Advance();
        Assert.Equal(10f, unit.GetCombatAbility().Power, 3);
    }

    [Fact]
    public void Vultures_covenant_raises_a_unit_hit_on_a_weak_monster()
    {
        Start(relics: Catalog.Vulture);
        var monster = Monster();
        monster.ReceiveDamage(new Damage { damageAmount = 800 });
        monster.ReceiveDamage(new Damage { damageAmount = 100, origin = Unit() });
        // After 800 damage the monster has 200 of 1000 health left. The unit's 100-point hit then
        // takes 135, leaving 65, a 35% raise.
        Assert.Equal(65, monster.GetCurrentHealth(), 3);
    }

    [Fact]
    public void Cinder_gospel_burn_from_a_unit_lasts_twice_as_long_and_ticks_for_70_percent()
    {
        Start(relics: Catalog.Gospel);
        var monster = Monster();
        var statuses = monster.GetComponent<StatusManager>();
        statuses.AddStatus(new StatusScriptableObject { Duration = 4, Amount = 10 }, 1, Unit());
        var burn = Assert.Single(statuses.GetStatuses());
        // The 4-second burn lasts 8 seconds, and its expiration is measured from the current time.
        Assert.Equal(8, burn.duration);
        Assert.Equal(Time.time + 8, burn.expiration, 3);
        Host.Frames(1.1f);
        // After 1.1 seconds one tick has landed: 70% of 10 is 7, so 1000 − 7 = 993.
        Assert.Equal(993, monster.GetCurrentHealth(), 3);
    }

    [Fact]
    public void Chest_offers_one_cursed_relic_and_a_new_session_restores_the_offer()
    {
        Start(chance: 100);
        var offer = Host.OpenChest<Clickable.DropBossChest>().Select(Id).ToArray();
        Assert.Single(offer, RewardIntegration.IsCursed);
        // The new session has a chance of 0, so the same offer can only come back from saved data
        // for the same run.
        Restart(chance: 0);
        Assert.Equal(offer, Host.OpenChest<Clickable.DropBossChest>().Select(Id));
    }

    [Fact]
    public void Companion_offers_are_mixed_and_the_wager_skips_reserved_relics()
    {
        Start(chance: 100, paid: true);
        Kingdom.Offer = Ordinary;
        Assert.Single(Kingdom.Choices(), RewardIntegration.IsCursed);
        var wager = new Wager { Run = Host.Data.RunID, Day = 3, Offer = Ordinary };
        // An unclaimed week reserves every catalog id after the first. The draw is still expected
        // to hold the Crown.
        wager.Unclaimed.Add(new Week { Choices = Catalog.Ids.Skip(1).ToArray() });
        Assert.Contains(Catalog.Crown, RelicRewards.Draw(wager));
        Assert.Single(RewardIntegration.PaidWagerChoices(Ordinary, "other plug-in"), RewardIntegration.IsCursed);
    }

    [Fact]
    public void Cursed_card_wears_its_frame_until_it_shows_an_ordinary_relic()
    {
        Start(chance: 100);
        var card = Host.OpenChest<Clickable.DropBossChest>().Single(card => RewardIntegration.IsCursed(Id(card)));
        var banner = card.GetFace().transform.Find("Banner").GetComponent<Image>();
        var description = card.GetFace().transform.Find("Description").GetComponent<TextMeshProUGUI>();
        Assert.True(Host.WearsCursedFrame(card));
        Assert.Equal(new Color(.67f, .68f, .92f, 1), banner.color);
        Assert.Equal(new Vector4(8, 2, 12, 6), description.margin);
        // Showing an ordinary relic on the same card must undo the banner colour and the
        // description margin.
        card.Init(Host.Catalog.GetRelic("Lantern"));
        Assert.False(Host.WearsCursedFrame(card));
        Assert.Equal(Color.white, banner.color);
        Assert.Equal(default, description.margin);
    }

    [Fact]
    public void Cursed_card_is_highlighted_while_pointed_at_or_selected()
    {
        Start(chance: 100);
        var card = Host.OpenChest<Clickable.DropBossChest>().Single(card => RewardIntegration.IsCursed(Id(card)));
        var button = card.GetCardButton();
        var (face, resting, active) = (card.GetFace(), card.GetFace().sprite, button.spriteState.pressedSprite);
        void Pointer<T>(Action<T, PointerEventData> handle) where T : IEventSystemHandler
        {
            // Each pointer event is followed by a short frame, so per-frame code runs before the
            // sprite is checked.
            ExecuteEvents.Execute<T>(button.gameObject, handler => handle(handler, new PointerEventData(Host.Events)));
            Host.Frames(.1f);
        }
        Pointer<IPointerEnterHandler>((handler, data) => handler.OnPointerEnter(data));
        Assert.Same(active, face.sprite);
        Pointer<IPointerExitHandler>((handler, data) => handler.OnPointerExit(data));
        Assert.Same(resting, face.sprite);
        Host.Events.SetSelectedGameObject(button.gameObject);
        Host.Frames(.1f);
        Assert.Same(active, face.sprite);
        Host.Events.SetSelectedGameObject(null);
        // The selection is cleared first, so it cannot keep the card highlighted once the card
        // shows an ordinary relic.
        card.Init(Host.Catalog.GetRelic("Lantern"));
        Pointer<IPointerEnterHandler>((handler, data) => handler.OnPointerEnter(data));
        Assert.Same(resting, face.sprite);
    }

    [Fact]
    public void Tab_moves_the_selection_between_the_cards_and_wraps()
    {
        Start(chance: 100);
        var cards = Host.OpenChest<Clickable.DropBossChest>();
        // Press takes effect on the next frame. That frame sees the key as pressed that frame, and
        // the first Tab selects the first card.
        Host.Keyboard.tabKey.Press();
        Host.Frames(.1f);
        Assert.Same(cards[0].gameObject, Host.Events.currentSelectedGameObject);
        Host.Keyboard.leftShiftKey.Press();
        // The Tab key is never released, so a second Press is enough to mark it pressed again.
        // With Shift held, the selection moves back from the first card and wraps to the third.
        Host.Keyboard.tabKey.Press();
        Host.Frames(.1f);
        Assert.Same(cards[2].gameObject, Host.Events.currentSelectedGameObject);
    }
}
