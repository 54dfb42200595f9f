/*
 * Gives cursed relic reward cards their own highlight. The card face shows the active sprite while
 * the pointer is over the card or pressing it, or while keyboard or controller navigation has
 * selected it; otherwise a hover or active sprite is reset to resting. SetUp attaches or reuses
 * the component on each button and disables it for ordinary cards.
 */
using SuperFantasyKingdom;
using System;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;
namespace CursedRelics;

internal sealed class RelicCardInteraction : MonoBehaviour,
    IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler, ISelectHandler, IDeselectHandler
{
    private Button button = null!;
    private Image face = null!;
    private Sprite resting = null!, hover = null!, active = null!;
    private bool pointerInside, pointerDown, navigationFocus;

    /// <summary>
    /// If the resting or active sprite is missing, the card is left as it is; an existing component
    /// is reused, so a button never gets two.
    /// </summary>
    internal static void SetUp(Button button, Image face, Sprite? resting, Sprite? hover, Sprite? active, bool cursed)
    {
        button.TryGetComponent<RelicCardInteraction>(out var interaction);
        if (!cursed) { if (interaction) interaction.enabled = false; return; }
        if (!active || !resting) return;
        if (!interaction) interaction = button.gameObject.AddComponent<RelicCardInteraction>();
        interaction.button = button; interaction.face = face;
        interaction.resting = resting; interaction.hover = hover!; interaction.active = active;
        interaction.enabled = true;
    }
    public void OnPointerEnter(PointerEventData eventData) => pointerInside = true;
    public void OnPointerExit(PointerEventData eventData) { pointerInside = pointerDown = false; }
    public void OnPointerDown(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) pointerDown = true; }
    public void OnPointerUp(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) pointerDown = false; }
    /// <summary>
    /// A selection made by a pointer doesn't count here, so a clicked card stops its highlight once
    /// the pointer leaves.
    /// </summary>
    public void OnSelect(BaseEventData eventData) => navigationFocus = eventData is not PointerEventData;
    public void OnDeselect(BaseEventData eventData) => navigationFocus = false;
    /// <summary>
    /// Sets the sprite again every frame after Update, and only highlights buttons that are active
    /// and interactable.
    /// </summary>
    private void LateUpdate()
    {
        if (!button || !face) return;
        var selected = navigationFocus && EventSystem.current &&
            ReferenceEquals(EventSystem.current.currentSelectedGameObject, gameObject);
        if (button.isActiveAndEnabled && button.IsInteractable() && (pointerInside || pointerDown || selected))
        { if (!ReferenceEquals(face.sprite, active)) face.sprite = active; }
        else RestoreFace();
    }
    /// <summary>
    /// Clearing the flags keeps a card that is enabled again from starting with its highlight on.
    /// </summary>
    private void OnDisable() { pointerInside = pointerDown = navigationFocus = false; RestoreFace(); }
    private void RestoreFace()
    {
        if (face && (face.sprite == active || face.sprite == hover)) face.sprite = resting;
    }
}
