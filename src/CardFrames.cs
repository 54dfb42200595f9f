/*
 * Dresses relic cards for cursed relics each time a card is initialized: it adds or re-shows a
 * trim behind the card face, a field over the art area and a sigil near the upper right, tints the
 * title banner, pads the description and keeps signed percentages from splitting. For other relics
 * it hides those layers and undoes the tint and padding, so a card initialized again shows no
 * leftovers. Overlay sprites come from embedded PNGs, decoded once and cached. The two helper
 * components remember the original color and margins so each change can be undone exactly.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using HarmonyLib;
using SuperFantasyKingdom;
using SuperFantasyKingdom.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CursedRelics;

[HarmonyPatch(typeof(UICardRelic), nameof(UICardRelic.Init))]
internal static class CardFrames
{
    private const string TrimName = "Cursed Relic Trim";
    private const string SigilName = "Cursed Relic Sigil";
    private const string FieldName = "Cursed Relic Icon Field";
    private const string BannerName = "Cursed Relic Banner";
    /// <summary>
    /// Each is decoded by the first cursed card that needs it, through ??=, and then reused by
    /// every later card.
    /// </summary>
    private static Sprite trim, sigil, iconField, ribbon;
    /// <summary>
    /// Matches a sign, digits and a percent, such as +25% or -15%.
    /// </summary>
    private static readonly Regex SignedPercent = new(@"[+-][0-9]+%");

    [HarmonyPostfix] private static void SetFrame(UICardRelic __instance, Relic __0, Image ___card, TextMeshProUGUI ___title,
        TextMeshProUGUI ___description)
    {
        if (!___card) return;
        RectTransform face = ___card.rectTransform;
        var artField = face.Find("BG") as RectTransform;
        var banner = ___title ? ___title.transform.parent as RectTransform : null;
        bool cursed = RewardIntegration.IsCursed(__0.GetIdentifier());
        if (cursed)
        {
            // First sibling so the trim draws behind the card's existing children.
            SetLayer(face, TrimName, trim ??= ReadSprite("frame.relic.png"), Vector2.zero, Vector2.one)
                .transform.SetAsFirstSibling();
            if (artField) SetLayer(artField, FieldName, iconField ??= ReadSprite("frame.relic-icon-field.png"), Vector2.zero, Vector2.one);
            SetLayer(face, SigilName, sigil ??= ReadSprite("frame.relic-sigil.png"),
                new Vector2(0.81f, 0.76f), new Vector2(0.9f, 0.85f));
        }
        else
        {
            HideLayer(face, TrimName);
            HideLayer(face, SigilName);
            HideLayer(artField, FieldName);
        }
        SetRibbon(banner, cursed);
        SetDescriptionPadding(face, ___description, cursed);
        var button = __instance.GetCardButton();
        RelicCardInteraction.SetUp(button, ___card, ___card.sprite, button.spriteState.highlightedSprite, button.spriteState.pressedSprite, cursed);
    }

    private static void SetDescriptionPadding(RectTransform face, TextMeshProUGUI description, bool cursed)
    {
        if (!description) return;
        description.TryGetComponent(out RelicDescriptionPadding padding);
        if (cursed)
        {
            if (!padding) padding = description.gameObject.AddComponent<RelicDescriptionPadding>();
            padding.Apply(face, description);
            // nobr keeps a value like +25% together in TextMeshPro instead of breaking it after
            // the sign.
            description.text = SignedPercent.Replace(description.text, "<nobr>$0</nobr>");
        }
        else if (padding) padding.Restore(description);
    }

    private static void SetRibbon(RectTransform banner, bool cursed)
    {
        // The banner is the title's parent; without an Image on it to tint, nothing is changed,
        // cursed or not.
        if (!banner || !banner.TryGetComponent(out Image backing)) return;
        Transform layer = banner.Find(BannerName);
        if (!cursed)
        {
            if (!layer) return;
            layer.GetComponent<RelicBannerTint>().Restore(backing);
            layer.gameObject.SetActive(false);
            return;
        }
        // layer was looked up before SetLayer, so when it was missing, a fresh tint component is
        // added to the newly made image.
        var image = SetLayer(banner, BannerName, ribbon ??= ReadSprite("frame.relic-banner.png"),
            new Vector2(0.025f, 0.355f), new Vector2(0.975f, 0.786f));
        image.transform.SetAsFirstSibling();
        (layer ? layer.GetComponent<RelicBannerTint>() : image.gameObject.AddComponent<RelicBannerTint>()).Apply(backing);
    }

    private static void HideLayer(RectTransform parent, string name)
    {
        if (!parent) return;
        Transform child = parent.Find(name);
        if (child) child.gameObject.SetActive(false);
    }

    private static Image SetLayer(RectTransform parent, string name, Sprite sprite, Vector2 from, Vector2 to)
    {
        Transform existing = parent.Find(name);
        // Reuses a layer made on an earlier call, keeping the sprite and anchors it got then.
        if (existing) { existing.gameObject.SetActive(true); return existing.GetComponent<Image>(); }
        var child = new GameObject(name, typeof(RectTransform), typeof(Image));
        var rect = (RectTransform)child.transform;
        rect.SetParent(parent, false);
        rect.anchorMin = from;
        rect.anchorMax = to;
        // Zero offsets make the child fill exactly its anchor box, given as fractions of the
        // parent's size.
        rect.offsetMin = rect.offsetMax = Vector2.zero;
        var image = child.GetComponent<Image>();
        image.sprite = sprite;
        // Overlays take no raycasts, so clicks still reach the card button underneath.
        image.raycastTarget = false;
        return image;
    }

    private static Sprite ReadSprite(string resource)
    {
        using Stream input = typeof(CardFrames).Assembly.GetManifestResourceStream(resource)
            ?? throw new InvalidOperationException("Missing embedded card art " + resource);
        using var png = new MemoryStream();
        input.CopyTo(png);
        // The 2x2 size is a placeholder that LoadImage replaces with the PNG's dimensions;
        // HideAndDontSave keeps the texture from being saved or unloaded as unused.
        var texture = new Texture2D(2, 2)
        {
            name = resource,
            filterMode = FilterMode.Point,
            wrapMode = TextureWrapMode.Clamp,
            hideFlags = HideFlags.HideAndDontSave
        };
        if (!ImageConversion.LoadImage(texture, png.ToArray())) throw new InvalidDataException(resource);
        Sprite sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f), 32);
        sprite.name = resource;
        sprite.hideFlags = HideFlags.HideAndDontSave;
        return sprite;
    }
}

/// <summary>
/// Multiplies the banner color, cutting red and green more than blue and keeping alpha. The
/// original is captured only on the first Apply, so repeated calls don't compound the tint, and
/// Restore does nothing unless a tint is in place.
/// </summary>
internal sealed class RelicBannerTint : MonoBehaviour
{
    private Color original;
    private bool applied;

    internal void Apply(Image backing)
    {
        if (applied) return;
        original = backing.color;
        backing.color = original * new Color(0.67f, 0.68f, 0.92f, 1f);
        applied = true;
    }

    internal void Restore(Image backing)
    {
        if (!applied) return;
        backing.color = original;
        applied = false;
    }
}

/// <summary>
/// Widens the description's margins (left, top, right, bottom) for cursed cards and can restore the
/// exact prior margins; like the tint, it records them only on the first Apply.
/// </summary>
internal sealed class RelicDescriptionPadding : MonoBehaviour
{
    private Vector4 original;
    private bool applied;

    internal void Apply(RectTransform face, TextMeshProUGUI description)
    {
        if (applied) return;
        original = description.margin;
        // Converts one unit of face space into the description's local space, so the padding is
        // measured in face units. If the description is scaled to half the face's size, scale is 2
        // and the left margin grows by 16.
        Vector3 scale = description.rectTransform.InverseTransformVector(face.TransformVector(new Vector3(1, 1, 0)));
        description.margin = original + new Vector4(8 * scale.x, 2 * scale.y, 12 * scale.x, 6 * scale.y);
        applied = true;
    }

    internal void Restore(TextMeshProUGUI description)
    {
        if (!applied) return;
        description.margin = original;
        applied = false;
    }
}
