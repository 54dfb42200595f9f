/*
 * Adds a possible cursed relic to three-card relic offers and adds keyboard focus cycling and a
 * wall-hit hook. Mix is the shared step: from a text key it picks, by hash alone, whether to swap
 * one of three ordinary ids for an available catalog id, and which slot and id to use. Weekly and
 * Wager build that key from run and day, and Prepare builds it from a chest visit. Prepare saves
 * each chest's offer and roll count to a JSON file, so reopening a chest shows the same cards.
 * WallHit passes each wall hitpoint write to Night.Hit.
 */
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using SuperFantasyKingdom;
using SuperFantasyKingdom.UI;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace CursedRelics
{
	[HarmonyPatch]
	static class Rewards
	{
		internal static void ResetOpenings()
		{
			Openings.Clear();
		}

		/// <summary>
		/// On Tab, moves selection forward through the interactable merchant card buttons, and on
		/// Shift+Tab backward, wrapping at the ends. It acts only while keyboard input is in use
		/// and exactly three cards are shown, at least one of them cursed.
		/// </summary>
		internal static void KeyboardFocus()
		{
			var keyboard = Keyboard.current;
			if (keyboard == null || !keyboard.tabKey.wasPressedThisFrame)
				return;

			var overlay = OverlayManager.Instance;
			var events = EventSystem.current;
			if (!events || !overlay || !overlay.IsOpen() || !GamepadManager.Instance || GamepadManager.Instance.IsGamepadInUse())
				return;

			var merchant = overlay.GetMerchant();
			if (!merchant || !merchant.isActiveAndEnabled)
				return;

			var cards = merchant.GetComponentsInChildren<UICardRelic>();
			if (cards.Length != 3 || !cards.Any(card => RewardIntegration.IsCursed(CardId(card))))
				return;

			var buttons = cards
				.Select(card => card.GetCardButton())
				.Where(button => button && button.isActiveAndEnabled && button.IsInteractable())
				.ToArray();
			if (buttons.Length == 0)
				return;

			var current = Array.FindIndex(buttons, button => button.gameObject == events.currentSelectedGameObject);
			var previous = keyboard.leftShiftKey.isPressed || keyboard.rightShiftKey.isPressed;
			// With nothing selected, Tab picks the first button and Shift+Tab the last. Adding
			// Length before the modulo keeps the index from going negative: with 3 buttons and
			// current 0, Shift gives (0 - 1 + 3) % 3 = 2.
			var next = current < 0 ? (previous ? buttons.Length - 1 : 0) : (current + (previous ? -1 : 1) + buttons.Length) % buttons.Length;
			events.SetSelectedGameObject(buttons[next].gameObject);
		}

		/// <summary>
		/// 32-bit FNV-1a over each UTF-16 char, relying on unchecked wraparound, so equal keys
		/// always give equal results.
		/// </summary>
		static uint Hash(string key)
		{
			var value = 2166136261U;
			foreach (var x in key)
				value = (value ^ x) * 16777619U;
			return value;
		}

		/// <summary>
		/// Deterministic: the same key and inputs always give the same offer. Input other than
		/// three distinct, non-empty, non-cursed ids is returned unchanged.
		/// </summary>
		internal static string[] Mix(string[] ordinary, string key, HashSet<string> reserved = null)
		{
			if (ordinary == null || ordinary.Length != 3 || ordinary.Any(string.IsNullOrEmpty) || ordinary.Any(RewardIntegration.IsCursed) || ordinary.Distinct().Count() != 3)
				return ordinary;

			// The "/chance", "/slot" and "/item" suffixes give separate hashes from one key. With
			// Chance at 25, only remainders 0 to 24 continue.
			if (Hash(key + "/chance") % 100 >= Plugin.Chance.Value)
				return ordinary;

			// Ids in reserved are skipped, so a cursed id already offered elsewhere is not picked
			// again.
			var options = Catalog.Ids.Where(id => Catalog.Available(id) && reserved?.Contains(id) != true).ToArray();
			if (options.Length == 0)
				return ordinary;

			// Works on a copy, so the caller's array is left as it was.
			var result = (string[])ordinary.Clone();
			result[Hash(key + "/slot") % 3] = options[Hash(key + "/item") % options.Length];
			return result;
		}

		static readonly AccessTools.FieldRef<UIOverlayMerchant, Func<Relic>> Generator = AccessTools.FieldRefAccess<UIOverlayMerchant, Func<Relic>>("m_GetRelicCallback");
		static readonly AccessTools.FieldRef<Clickable.DropBossChest, List<string>> Pool = AccessTools.FieldRefAccess<Clickable.DropBossChest, List<string>>("RelicPool");
		/// <summary>
		/// Holds one Visit per chest instance. The table does not keep a chest alive.
		/// </summary>
		static readonly ConditionalWeakTable<Clickable.DropBossChest, Visit> Visits = new ConditionalWeakTable<Clickable.DropBossChest, Visit>();
		/// <summary>
		/// Counts how many chest instances share one base key, so a later chest with the same key
		/// gets its own suffix. ResetOpenings clears it.
		/// </summary>
		static readonly Dictionary<string, int> Openings = new Dictionary<string, int>();

		internal static void Weekly(ref string[] __result)
		{
			__result = Mix(__result, GameDataManager.Instance.GetRunID() + "/weekly/" + DaytimeManager.Instance.CurrentDay(), null);
		}

		/// <summary>
		/// Skipped unless Paid is set. If any unclaimed entry has null Choices, the result is left
		/// untouched.
		/// </summary>
		internal static void Wager(object __0, ref string[] __result)
		{
			if (!Plugin.Paid.Value)
				return;

			var wager = Traverse.Create(__0);
			if (!(wager.Property("Unclaimed").GetValue() is System.Collections.IEnumerable unclaimed))
				return;

			var reserved = new HashSet<string>();
			foreach (var item in unclaimed)
			{
				var choices = Traverse.Create(item).Property("Choices").GetValue<string[]>();
				if (choices == null)
					return;
				reserved.UnionWith(choices);
			}

			var key = wager.Property("Run").GetValue<string>() + "/wager/" + wager.Property("Day").GetValue<int>();
			__result = Mix(__result, key, reserved);
		}

		[HarmonyPatch(typeof(UIOverlayMerchant), "GenerateRelics")]
		[HarmonyTranspiler]
		static IEnumerable<CodeInstruction> Cards(IEnumerable<CodeInstruction> instructions)
		{
			var code = instructions.ToList();
			var enumerate = AccessTools.Method(typeof(List<string>), nameof(List<string>.GetEnumerator));
			// Fails the patch if there is not exactly one GetEnumerator call, rather than guessing
			// where to hook.
			var start = code.FindIndex(c => c.Calls(enumerate));
			if (start < 0 || code.Count(c => c.Calls(enumerate)) != 1)
				throw new InvalidOperationException("Unknown reward renderer.");

			// Dup copies the list that GetEnumerator is about to consume. Prepare takes that copy
			// with this and the first argument, so the stack is the same afterwards. The labels
			// move to Dup, so branches to the call still run Prepare.
			code.InsertRange(start, new[] {
				new CodeInstruction(OpCodes.Dup).MoveLabelsFrom(code[start]),
				new CodeInstruction(OpCodes.Ldarg_0),
				new CodeInstruction(OpCodes.Ldarg_1),
				CodeInstruction.Call(typeof(Rewards), nameof(Prepare))
			});
			return code;
		}

		static void Prepare(List<string> choices, UIOverlayMerchant picker, bool reroll)
		{
			// Runs only when the flag is set, there are three choices and the relic callback
			// belongs to one of the three chest types checked below.
			if (!reroll || choices.Count != 3 || !(Generator(picker)?.Target is Clickable.DropBossChest chest))
				return;

			var kind = chest.GetType();
			if (kind != typeof(Clickable.DropBossChest) && kind != typeof(Clickable.DropKingdomChest) && kind != typeof(Clickable.DropWorkerChest))
				return;

			if (!Guid.TryParse(GameDataManager.Instance.GetRunID(), out var run))
				return;

			var visit = Visits.GetValue(chest, _ =>
			{
				var position = chest.transform.position;
				var key = FormattableString.Invariant($"{run:N}/{DaytimeManager.Instance.CurrentDay()}/{kind.Name}");
				// Boss chests are keyed by run, day and type. Other chest types also add their x
				// and y position in round-trip format.
				if (kind != typeof(Clickable.DropBossChest))
					key += FormattableString.Invariant($"/{position.x:R}/{position.y:R}");

				Openings.TryGetValue(key, out var occurrence);
				Openings[key] = occurrence + 1;
				// The first chest with a key gets no suffix, and a second gets "/1".
				if (occurrence > 0)
					key += "/" + occurrence.ToString(CultureInfo.InvariantCulture);

				return new Visit { Key = key };
			});
			var path = Path.Combine(Application.persistentDataPath, "CursedRelics", run.ToString("N"), Hash(visit.Key).ToString("x8", CultureInfo.InvariantCulture) + ".json");
			var pool = Pool(chest);
			string[] stored = null;
			try
			{
				// The file is read only on a visit's first roll. The stored key must match,
				// because different keys can share a hash file name.
				if (visit.Roll == 0 && File.Exists(path))
				{
					var offer = JsonConvert.DeserializeObject<Offer>(File.ReadAllText(path));
					if (offer?.Key == visit.Key && offer.Roll > 0 && Valid(offer.Choices, pool))
					{
						stored = offer.Choices;
						visit.Roll = offer.Roll;
					}
				}

				if (stored == null)
				{
					// Post-increment: the first roll mixes with ".../0" and saves Roll as 1. A
					// loaded Roll continues that count.
					stored = Mix(choices.ToArray(), visit.Key + "/" + visit.Roll++);
					Directory.CreateDirectory(Path.GetDirectoryName(path));
					// Writing to a temporary file and then replacing or moving it means the
					// checkpoint is never left half-written.
					var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
					File.WriteAllText(temporary, JsonConvert.SerializeObject(new Offer { Key = visit.Key, Roll = visit.Roll, Choices = stored }));
					if (File.Exists(path))
						File.Replace(temporary, path, null);
					else
						File.Move(temporary, path);
				}
			}
			catch (Exception error) when (error is IOException || error is UnauthorizedAccessException || error is JsonException)
			{
				Plugin.Log.LogWarning("Could not read or write the chest checkpoint: " + error.Message);
			}

			// If only the write failed, the mixed offer is still used. If the read failed, the
			// game's choices stay as they were. The list is changed in place because the game
			// enumerates that list.
			if (stored != null)
				for (var i = 0; i < 3; i++)
					choices[i] = stored[i];
		}

		/// <summary>
		/// Accepts three distinct, non-empty ids with at most one cursed. A cursed id must be
		/// available, and the others must be in the chest's pool, unlocked and addable.
		/// </summary>
		static bool Valid(string[] row, List<string> pool)
		{
			return row != null && row.Length == 3 && row.Distinct().Count() == 3 && row.Count(RewardIntegration.IsCursed) <= 1 && row.All(id =>
				!string.IsNullOrEmpty(id) && (RewardIntegration.IsCursed(id) ? Catalog.Available(id) :
					pool.Contains(id) && RelicManager.Instance.IsUnlocked(id) && RelicManager.Instance.CanAddRelic(id)));
		}

		static readonly AccessTools.FieldRef<UICardRelic, string> CardId = AccessTools.FieldRefAccess<UICardRelic, string>("m_RelicIdentifier");

		sealed class Visit { internal string Key; internal int Roll; }
		/// <summary>
		/// Shape of the checkpoint JSON. Its public fields are what the serializer writes.
		/// </summary>
		sealed class Offer { public string Key; public int Roll; public string[] Choices; }
	}

	[HarmonyPatch(typeof(WallManager), "WallGetsHit")]
	static class WallHit
	{
		static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
		{
			var code = instructions.ToList();
			var field = typeof(WallManager).GetField("m_Hitpoints", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic) ?? throw new MissingFieldException(typeof(WallManager).FullName, "m_Hitpoints");
			// The patch needs exactly one store to m_Hitpoints, otherwise it throws.
			var writes = code.FindAll(i => i.StoresField(field));
			if (writes.Count != 1)
				throw new InvalidOperationException("Expected one HP write in WallGetsHit. Bell hook unavailable.");

			var hit = writes[0];
			var self = new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(hit);
			// Before the store, the stack holds the wall and the new value. Adding the wall and
			// calling Observe consumes both and pushes the same value back, so the store is
			// unchanged. The labels move to the inserted load, so jumps still pass through
			// Observe.
			code.InsertRange(code.IndexOf(hit), new[] { self, new CodeInstruction(OpCodes.Call, new Func<float, WallManager, float>(Observe).Method) });
			return code;
		}

		static float Observe(float remaining, WallManager wall)
		{
			// Runs before the field is written, so it gets the GetWallHitpoints value from before
			// the store, together with the value about to be stored.
			Night.Hit(wall.GetWallHitpoints(), remaining);
			return remaining;
		}
	}
}
