/*
 * Adds ten cursed relics to the game's relic catalog. Once the addressables catalog finishes
 * loading, each relic the game lacks is cloned from a base relic prefab, stripped of shop, law and
 * trigger flags, given an embedded icon and kept inactive as a prototype. Later patches let
 * lookups fall back to these prototypes, report them unlocked, activate spawned copies and supply
 * their title and description. Available and Held are the checks other code uses to offer a relic
 * and to test ownership.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using SuperFantasyKingdom;
using SuperFantasyKingdom.Buildings;
using SuperFantasyKingdom.UI;
using UnityEngine;
using UnityEngine.UI;
using static SuperFantasyKingdom.AddressablesManager;

namespace CursedRelics;

[HarmonyPatch]
internal static class Catalog
{
    internal const string Crown = "calsatro_CR_PaupersCrown";
    internal const string Bell = "calsatro_CR_LastWatch";
    internal const string Gospel = "calsatro_CR_CinderGospel";
    internal const string Hourglass = "calsatro_CR_HourglassOfAsh";
    internal const string Glass = "calsatro_CR_GlassCrown";
    internal const string Hollow = "calsatro_CR_HollowBulwark";
    internal const string Ledger = "calsatro_CR_FerrymansLedger";
    internal const string Vulture = "calsatro_CR_VulturesCovenant";
    internal const string Rampart = "calsatro_CR_GildedRampart";
    internal const string Mercy = "calsatro_CR_RedMercy";

    /// <summary>
    /// Same order as Ids; Text uses the index found in Ids to pick the matching entry.
    /// </summary>
    private static readonly (string Id, string Name, string Gift, string Curse)[] Entries =
    {
        (Crown, "Pauper's Crown", "At dusk, 5 coins or fewer grant +25% Power.", "With 6+, lose 10% Power that night."),
        (Bell, "Bell of the Last Watch", "First wall hit grants +40% Power for 12s.", "Start each night with 20% less wall health capacity."),
        (Gospel, "Cinder Gospel", "Your Burns last twice as long.", "Each tick deals 30% less damage."),
        (Hourglass, "Hourglass of Ash", "+35% Power from dusk to midnight.", "-20% Power from midnight to the end of battle."),
        (Glass, "Glass Crown", "+30% Power at night.", "Units have 25% less max HP that night."),
        (Hollow, "Hollow Bulwark", "+50% Shield capacity at night.", "Empty Shields cannot regenerate on their own that night."),
        (Ledger, "Ferryman's Ledger", "The first ally to fall each night earns 3 coins.", "Then allies lose 20% Power that night."),
        (Vulture, "Vulture's Covenant", "Hits deal +35% damage below 25% enemy HP.", "Hits deal -15% above 75% enemy HP."),
        (Rampart, "Gilded Rampart", "+25% wall health capacity at night.", "Units lose 15% Power that night."),
        (Mercy, "Red Mercy", "Units receive 30% more HP healing at night.", "Units lose 20% Power that night.")
    };

    internal static readonly string[] Ids = Entries.Select(entry => entry.Id).ToArray();
    private static readonly Dictionary<string, Relic> Prototypes = new();
    /// <summary>
    /// Manager already registered with; a different instance triggers a fresh registration.
    /// </summary>
    private static AddressablesManager registered;

    /// <summary>
    /// A Harmony postfix may replace a returned coroutine: this one replays every step of the
    /// original, then registers once the catalog reports loaded.
    /// </summary>
    [HarmonyPostfix, HarmonyPatch(typeof(AddressablesManager), nameof(AddressablesManager.LoadCatalog))]
    private static IEnumerator Loaded(IEnumerator __result, AddressablesManager __instance)
    {
        while (__result.MoveNext()) yield return __result.Current;
        if (__instance.IsLoaded()) Register(__instance);
    }

    private static void Register(AddressablesManager manager)
    {
        if (registered == manager) return;
        registered = manager;
        // Drops prototypes built for an earlier manager before rebuilding.
        Prototypes.Clear();
        var template = manager.GetRelic("GreenHouse") ?? manager.GetRelic("BetterBerries");
        if (!template) throw new InvalidOperationException("Missing base relic prefab.");
        foreach (string id in Ids)
        {
            // An id the game already knows gets no prototype, so the lookup and text patches leave
            // it to the game.
            if (manager.GetAllRelics().ContainsKey(id)) continue;
            Relic prototype = UnityEngine.Object.Instantiate(template);
            // Inactive and kept across scene loads, the prototype only serves as the source for
            // spawned copies.
            prototype.gameObject.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(prototype.gameObject);
            prototype.name = id;
            // Private fields are set by name through reflection, so each name must match a field
            // on the relic to take effect.
            var fields = Traverse.Create(prototype);
            fields.Field("identifier").SetValue(id);
            fields.Field("kingdom").SetValue(Races.Multiple);
            fields.Field("relatedUnit").SetValue("");
            fields.Field("requiredBuilding").SetValue(BuildingType.Relic);
            fields.Field("requiredKingdomLevel").SetValue(0);
            fields.Field("upgrade").SetValue(null);
            fields.Field("rarity").SetValue(Rarity.Unique);
            foreach (string flag in new[] { "law", "generic", "racial", "soldAtCartographer1",
                "soldAtCartographer2", "soldAtCartographer3", "soldAtCartographer4",
                "triggerOnLoad", "triggerLater" })
            {
                fields.Field(flag).SetValue(false);
            }
            fields.Field("keywords").SetValue(Array.Empty<EffectKeywordType>());
            fields.Field("attack").SetValue(new Attack());
            fields.Field("cooldown").SetValue(1e9f);
            using Stream image = typeof(Catalog).Assembly.GetManifestResourceStream(id + ".png");
            using var bytes = new MemoryStream();
            image.CopyTo(bytes);
            var texture = new Texture2D(2, 2)
            {
                filterMode = FilterMode.Point,
                hideFlags = HideFlags.HideAndDontSave
            };
            ImageConversion.LoadImage(texture, bytes.ToArray());
            // Pixels per unit are scaled to give the new icon the template icon's world size: a
            // 64-pixel-wide image against a 32-pixel template icon at 100 ppu gets 200 ppu.
            var sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height),
                new Vector2(0.5f, 0.5f), template.GetIcon().pixelsPerUnit * texture.width / template.GetIcon().rect.width);
            sprite.hideFlags = HideFlags.HideAndDontSave;
            fields.Field("icon").SetValue(sprite);
            Image shownIcon = prototype.GetComponent<Image>();
            if (shownIcon != null) shownIcon.sprite = sprite;
            Prototypes.Add(id, prototype);
        }
        Plugin.Log.LogInfo("Registered " + Prototypes.Count + " cursed relics.");
    }

    [HarmonyPostfix, HarmonyPatch(typeof(AddressablesManager), nameof(AddressablesManager.GetRelic))]
    private static void Resolve(string prefabName, ref Relic __result)
    {
        // Fills in only when the game found nothing, so a relic the game defines under the same
        // name wins.
        if (!__result && prefabName != null && Prototypes.TryGetValue(prefabName, out Relic prototype)) __result = prototype;
    }

    [HarmonyPostfix, HarmonyPatch(typeof(RelicManager), nameof(RelicManager.IsUnlocked))]
    private static void Unlock(string relic, ref bool __result) => __result |= relic != null && Prototypes.ContainsKey(relic);

    [HarmonyPostfix, HarmonyPatch(typeof(RelicManager), nameof(RelicManager.SpawnRelic), typeof(Relic))]
    private static void ShowInstance(Relic __result)
    {
        // Copies of an inactive prototype start inactive, so spawned instances are switched on
        // here.
        if (__result && Prototypes.ContainsKey(__result.name)) __result.gameObject.SetActive(true);
    }
    [HarmonyPrefix, HarmonyPatch(typeof(Item), nameof(Item.GetTitle))]
    private static bool Title(Item __instance, ref string __result) => Text(__instance, true, ref __result);

    [HarmonyPrefix, HarmonyPatch(typeof(Item), nameof(Item.GetDescription))]
    private static bool Description(Item __instance, ref string __result) => Text(__instance, false, ref __result);

    /// <summary>
    /// Returning false skips the game's method and uses result; true lets it run for every other
    /// item, including ids the game already supplied.
    /// </summary>
    private static bool Text(Item item, bool title, ref string result)
    {
        int index = Array.IndexOf(Ids, item.GetIdentifier());
        if (index < 0 || !Prototypes.ContainsKey(Ids[index])) return true;
        var entry = Entries[index];
        // The description puts Gift, then Curse on a new line, with the curse in dark red rich
        // text.
        result = title ? entry.Name : "Gift: " + entry.Gift + "\n<color=#991F29>Curse: " + entry.Curse + "</color>";
        return false;
    }

    /// <summary>
    /// Bell and Rampart also need a wall, since their effects act on wall health; the rest need
    /// only be registered, unlocked and addable.
    /// </summary>
    internal static bool Available(string id)
        => Prototypes.ContainsKey(id) && RelicManager.Instance.IsUnlocked(id) && RelicManager.Instance.CanAddRelic(id)
        && ((id != Bell && id != Rampart) || (WallManager.Instance && WallManager.Instance.HasWall()));

    /// <summary>
    /// False when no RelicManager instance exists.
    /// </summary>
    internal static bool Held(string id) => RelicManager.Instance && RelicManager.Instance.HasRelic(id);
}
