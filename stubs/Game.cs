// Stand-in for the city-defence game the plug-in runs in: its managers, units, health, stats, wall, relics,
// catalog, statuses, chests, reward overlay and cards, with only the members the plug-in calls (and the host's
// ways to play them). The methods the plug-in patches keep real bodies and are never inlined.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using SuperFantasyKingdom.Buildings;
using SuperFantasyKingdom.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SuperFantasyKingdom
{
    public enum GameState { INIT, MENU, GAME, PAUSE, VICTORY, DEFEAT, TITLE, TUTORIAL }
    public enum ResourceType { Coins, Wood, Stone }
    public enum StatModifierType { Flat, Multiplicative }
    public enum HealType { GenericHealing, GenericHealingRegeneration, Lifesteal }
    public enum Races { Humans, Elves, Multiple }
    public enum Rarity { Common, Rare, Unique }
    public enum EffectKeywordType { Burn, Shield }

    /// <summary>One instance per manager type, set when the component wakes.</summary>
    public abstract class Manager<T> : MonoBehaviour where T : Manager<T>
    {
        public static T Instance { get; private set; }
        protected virtual void Awake() => Instance = (T)this;
    }

    public static class GameManager
    {
        public static event Action OnGameInit;
        public static event Action<GameState> BeforeStateChange;
        public static void InitGame() => OnGameInit?.Invoke();
        public static void ChangeState(GameState state) => BeforeStateChange?.Invoke(state);
    }

    public class GameDataManager : Manager<GameDataManager>
    {
        public string RunID { get; set; } = Guid.NewGuid().ToString();
        public string GetRunID() => RunID;
    }

    public class GamepadManager : Manager<GamepadManager>
    {
        public bool InUse { get; set; }
        public bool IsGamepadInUse() => InUse;
    }

    public class CombatManager : Manager<CombatManager>
    {
        public bool BurnStacks { get; set; } = true;
        public bool CanBurnStack() => BurnStacks;
    }

    public class AlertManager : Manager<AlertManager>
    {
        public event Action<string, string> Shown;
        public void DisplayMessage(string title, string text) => Shown?.Invoke(title, text);
    }

    public class ResourceManager : Manager<ResourceManager>
    {
        private int coins;
        public int GetCoins() => coins;
        public void AddToCoins(int amount) => coins += amount;
        /// <summary>Where the game redraws its resource bar; the stand-in has none.</summary>
        public void ResourceAmountChanged(ResourceType type) { }
    }

    /// <summary>Day, then evening from sunset, then night from midnight, then the next day's morning.</summary>
    public class DaytimeManager : Manager<DaytimeManager>
    {
        private enum Phase { Day, Evening, Night }
        public static event Action<int> OnSunsetStart;
        public static event Action<int> BeforeMorningStart;
        private Phase phase;
        private int day = 1;
        public int CurrentDay() => day;
        public bool IsEvening() => phase == Phase.Evening;
        public void Advance() => SwitchState();

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SwitchState()
        {
            if (phase == Phase.Day) { phase = Phase.Evening; OnSunsetStart?.Invoke(day); }
            else if (phase == Phase.Evening) phase = Phase.Night;
            else { BeforeMorningStart?.Invoke(day); phase = Phase.Day; day++; }
        }
    }

    public class WallManager : Manager<WallManager>
    {
        private float m_Hitpoints, m_MaxHitpoints, m_Multiplier = 1;
        private bool built;
        public bool HasWall() => built;
        public float GetWallHitpoints() => m_Hitpoints;
        public float GetMaxWallHitpoints() => m_MaxHitpoints;
        public void Build(int hitpoints) { built = true; SetAdditionalHitpoints(hitpoints); }
        public void Upgrade(float multiplier) => AddToHitpointMultiplier(multiplier);
        public void Attack(float damage) => WallGetsHit(damage);

        /// <summary>Replaces the wall's capacity, at full health.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SetAdditionalHitpoints(int val) => m_Hitpoints = m_MaxHitpoints = val * m_Multiplier;

        /// <summary>Rescales the capacity and keeps the fill fraction.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void AddToHitpointMultiplier(float value)
        {
            var ratio = (m_Multiplier + value) / m_Multiplier;
            m_Multiplier += value;
            m_MaxHitpoints *= ratio;
            m_Hitpoints *= ratio;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void WallGetsHit(float damage) => m_Hitpoints = Math.Max(0, m_Hitpoints - damage);
    }

    public class StatModifier
    {
        public readonly float Value;
        public readonly StatModifierType Type;
        public readonly int Origin;
        public StatModifier(float value, StatModifierType type, int origin) { Value = value; Type = type; Origin = origin; }
    }

    /// <summary>Base value plus flat modifiers, then times (1 + value) for each multiplicative one.</summary>
    public class Stat
    {
        private readonly float baseValue;
        private readonly List<StatModifier> modifiers = new();
        public Stat(float baseValue) => this.baseValue = baseValue;
        public float Value => modifiers.Where(m => m.Type == StatModifierType.Multiplicative)
            .Aggregate(baseValue + modifiers.Where(m => m.Type == StatModifierType.Flat).Sum(m => m.Value), (value, m) => value * (1 + m.Value));
        public void AddModifier(StatModifier modifier) => modifiers.Add(modifier);
        public void RemoveAllModifiersFromOrigin(int origin) => modifiers.RemoveAll(m => m.Origin == origin);
    }

    public class Stats
    {
        public Stat damage = new(0), maxHealth = new(0), maxShield = new(0);
    }
    public class UnitStats : Stats { }
    public class MonsterStats : Stats { }

    public struct Damage
    {
        public float damageAmount;
        public bool isStatus;
        public Entity origin;
    }

    public struct Heal
    {
        public float healAmount;
        public HealType healType;
    }

    public class Attack { }

    public abstract class Entity : MonoBehaviour
    {
        protected Stats stats;
        public Stats GetStats() => stats;
        public Health GetHealthComponent() => GetComponent<Health>();

        /// <summary>Sets the entity up with its stats and a full health component (shield included).</summary>
        public void Setup(float damage, float maxHealth, float maxShield)
        {
            stats.damage = new Stat(damage); stats.maxHealth = new Stat(maxHealth); stats.maxShield = new Stat(maxShield);
            var health = (Health)gameObject.AddComponent(this is UnitBase ? typeof(UnitHealth) : typeof(Health));
            health.SetCurrentHealth(); health.SetCurrentShield();
            gameObject.AddComponent<Status.StatusManager>();
        }
    }

    public class MonsterBase : Entity
    {
        private void Awake() => stats = new MonsterStats();
    }

    public class UnitBase : Entity
    {
        private CombatAbility ability;
        private void Awake() { stats = new UnitStats(); ability = new CombatAbility(this); }
        public UnitStats GetUnitStats() => (UnitStats)stats;
        public CombatAbility GetCombatAbility() => ability;
        public UnitHealth GetHealth() => GetComponent<UnitHealth>();
        public void MoveOnGrid() => AfterGridChange();

        /// <summary>A new grid place changes the unit's neighbours, so its ability reads its stats again.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void AfterGridChange() => ability.GetStats();
    }

    /// <summary>The unit's attack, which deals the Power its stats held when last read.</summary>
    public class CombatAbility
    {
        private readonly UnitBase unit;
        public float Power { get; private set; }
        public CombatAbility(UnitBase unit) => this.unit = unit;
        public float GetStats() => Power = unit.GetUnitStats().damage.Value;
    }

    public class Health : MonoBehaviour
    {
        protected float healthPercentage = 1, shieldPercentage = 1, currentHealth, currentShield;
        public Entity GetEntity() => GetComponent<Entity>();
        protected Stats Stats => GetEntity().GetStats();
        public float GetHealthPercentage() => healthPercentage;
        public float GetHealthPercentageAbs() => Math.Abs(healthPercentage);
        public float GetCurrentHealth() => currentHealth;
        public void SetHealthPercentage(float percentage) => healthPercentage = percentage;
        public void SetCurrentHealth() => currentHealth = Stats.maxHealth.Value * healthPercentage;
        public float GetShieldAmountAbs() => currentShield;
        public void SetShieldPercentage(float percentage) => shieldPercentage = percentage;
        public void SetCurrentShield() => currentShield = Stats.maxShield.Value * shieldPercentage;

        /// <summary>The shield takes the damage first, then health.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReceiveDamage(Damage damage)
        {
            var absorbed = Math.Min(currentShield, damage.damageAmount);
            currentShield -= absorbed;
            currentHealth = Math.Max(0, currentHealth - (damage.damageAmount - absorbed));
            shieldPercentage = Stats.maxShield.Value > 0 ? currentShield / Stats.maxShield.Value : 0;
            healthPercentage = currentHealth / Stats.maxHealth.Value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReceiveHeal(Heal heal)
        {
            currentHealth = Math.Min(Stats.maxHealth.Value, currentHealth + heal.healAmount);
            healthPercentage = currentHealth / Stats.maxHealth.Value;
        }
    }

    /// <summary>A unit's health, whose shield regenerates a tenth of its capacity each second.</summary>
    public class UnitHealth : Health
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetShieldRegenAmount() => Stats.maxShield.Value * .1f;

        private void Update()
        {
            var max = Stats.maxShield.Value;
            currentShield = Math.Min(max, currentShield + GetShieldRegenAmount() * Time.deltaTime);
            shieldPercentage = max > 0 ? currentShield / max : 0;
        }
    }

    public class UnitManager : Manager<UnitManager>
    {
        public static event Action<UnitBase> OnUnitSpawn;
        public static event Action<UnitBase> OnUnitDeath;
        private readonly List<UnitBase> units = new();
        public List<UnitBase> GetAllUnits() => units.ToList();

        public UnitBase Spawn(string name, float damage, float maxHealth, float maxShield)
        {
            var unit = new GameObject(name).AddComponent<UnitBase>();
            unit.transform.SetParent(transform, false);
            unit.Setup(damage, maxHealth, maxShield);
            unit.GetCombatAbility().GetStats();
            units.Add(unit);
            OnUnitSpawn?.Invoke(unit);
            return unit;
        }

        public void Kill(UnitBase unit)
        {
            units.Remove(unit);
            OnUnitDeath?.Invoke(unit);
            Destroy(unit.gameObject);
        }
    }

    public class Item : MonoBehaviour
    {
        protected string identifier, title, description;
        protected Sprite icon;
        public string GetIdentifier() => identifier;
        public Sprite GetIcon() => icon;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetTitle() => title;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetDescription() => description;
    }

    public class Relic : Item
    {
#pragma warning disable CS0414, CS0169 // Set by the game's data; the plug-in writes them on its clones.
        private Races kingdom;
        private string relatedUnit;
        private BuildingType requiredBuilding;
        private int requiredKingdomLevel;
        private Relic upgrade;
        private Rarity rarity;
        private bool law, generic, racial, soldAtCartographer1, soldAtCartographer2, soldAtCartographer3,
            soldAtCartographer4, triggerOnLoad, triggerLater;
        private EffectKeywordType[] keywords;
        private Attack attack;
        private float cooldown;
#pragma warning restore CS0414, CS0169

        internal static Relic Make(string id, string title, string description)
        {
            var relic = new GameObject(id, typeof(Image)).AddComponent<Relic>();
            var texture = new Texture2D(64, 64);
            relic.identifier = id; relic.title = title; relic.description = description;
            relic.icon = Sprite.Create(texture, new Rect(0, 0, 64, 64), new Vector2(.5f, .5f), 100);
            relic.GetComponent<Image>().sprite = relic.icon;
            relic.gameObject.SetActive(false);
            return relic;
        }
    }

    /// <summary>The game's relic prefabs, loaded by the LoadCatalog coroutine.</summary>
    public class AddressablesManager : Manager<AddressablesManager>
    {
        private readonly Dictionary<string, Relic> relics = new();
        private bool loaded;
        public bool IsLoaded() => loaded;
        public Dictionary<string, Relic> GetAllRelics() => relics;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public IEnumerator LoadCatalog()
        {
            foreach (var (id, title, text) in new[] {
                ("GreenHouse", "Greenhouse", "Farms yield 1 more food."),
                ("BetterBerries", "Better Berries", "Berry bushes yield 2 more food."),
                ("Whetstone", "Whetstone", "Units deal 5% more damage."),
                ("IronRations", "Iron Rations", "Units heal 1 HP each second."),
                ("Lantern", "Lantern", "Towers see 10% further.") })
            {
                relics[id] = Relic.Make(id, title, text);
                yield return null;
            }
            loaded = true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Relic GetRelic(string prefabName) => prefabName != null && relics.TryGetValue(prefabName, out var relic) ? relic : null;
    }

    public class RelicManager : Manager<RelicManager>
    {
        private readonly List<Relic> relics = new();
        private readonly HashSet<string> unlocked = new() { "GreenHouse", "BetterBerries", "Whetstone", "IronRations", "Lantern" };
        public bool HasRelic(string relic) => relics.Any(held => held.GetIdentifier() == relic);
        public bool CanAddRelic(string relic) => !HasRelic(relic);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsUnlocked(string relic) => unlocked.Contains(relic);

        /// <summary>Gives the player the relic with this id, as picking its reward card does.</summary>
        public Relic AddRelic(string identifier)
        {
            var prefab = AddressablesManager.Instance.GetRelic(identifier);
            return prefab && CanAddRelic(identifier) ? SpawnRelic(prefab) : null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Relic SpawnRelic(Relic relic)
        {
            var spawned = Instantiate(relic);
            spawned.transform.SetParent(transform, false);
            relics.Add(spawned);
            return spawned;
        }
    }

    public class Clickable : MonoBehaviour
    {
        /// <summary>A chest whose opening offers relics drawn from its pool on the reward overlay.</summary>
        public class DropBossChest : Clickable
        {
            private static readonly System.Random Dice = new();
            public List<string> RelicPool = new() { "GreenHouse", "BetterBerries", "Whetstone", "IronRations", "Lantern" };
            public void Open() => OverlayManager.Instance.GetMerchant().Open(DrawRelic);

            private Relic DrawRelic()
            {
                var ids = RelicPool.Where(id => RelicManager.Instance.IsUnlocked(id) && RelicManager.Instance.CanAddRelic(id)).ToList();
                return ids.Count == 0 ? null : AddressablesManager.Instance.GetRelic(ids[Dice.Next(ids.Count)]);
            }
        }
        public class DropKingdomChest : DropBossChest { }
        public class DropWorkerChest : DropBossChest { }
    }
}

namespace SuperFantasyKingdom.Buildings
{
    public enum BuildingType { House, Farm, Relic }
}

namespace SuperFantasyKingdom.Status
{
    /// <summary>A status's data: the Burn it applies.</summary>
    public class StatusScriptableObject
    {
        public float Duration { get; set; }
        public float Amount { get; set; }
        public float GetDuration() => Duration;
        public float GetAmount() => Amount;
    }

    public abstract class Status
    {
        public float duration, expiration, amount;
        public abstract void OnTick(Entity entity, Stats stats);
    }

    public class BurnStatus : Status
    {
        /// <summary>A new Burn on a burning entity: amounts add on monsters when Burns stack, else the larger stays; the time restarts.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Stack(StatusScriptableObject newStatus, float modifier, Stats stats)
        {
            var added = newStatus.GetAmount() * modifier;
            amount = stats is MonsterStats && CombatManager.Instance.CanBurnStack() ? amount + added : Math.Max(amount, added);
            expiration = Time.time + newStatus.GetDuration();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnTick(Entity entity, Stats stats)
        {
            var damage = new Damage { isStatus = true };
            damage.damageAmount = amount;
            entity.GetHealthComponent().ReceiveDamage(damage);
        }
    }

    /// <summary>An entity's statuses; each ticks once a second until it expires.</summary>
    public class StatusManager : MonoBehaviour
    {
        private readonly List<Status> statuses = new();
        private float nextTick;
        public IReadOnlyList<Status> GetStatuses() => statuses;

        public void AddStatus(StatusScriptableObject newStatus, float modifier, Entity origin)
        {
            if (CanAddStatus(newStatus, modifier, origin))
                AddStatusInternally(new BurnStatus { duration = newStatus.GetDuration(), amount = newStatus.GetAmount() * modifier }, origin);
        }

        /// <summary>False when a Burn already burns here, which the new one stacks onto.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanAddStatus(StatusScriptableObject newStatus, float modifier, Entity origin)
        {
            var burning = statuses.OfType<BurnStatus>().FirstOrDefault();
            burning?.Stack(newStatus, modifier, GetComponent<Entity>().GetStats());
            return burning == null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddStatusInternally(Status status, Entity origin)
        {
            status.expiration = Time.time + status.duration;
            statuses.Add(status);
            if (statuses.Count == 1) nextTick = Time.time + 1;
        }

        private void Update()
        {
            if (statuses.Count == 0 || Time.time < nextTick) return;
            nextTick += 1;
            var entity = GetComponent<Entity>();
            foreach (var status in statuses.ToList()) status.OnTick(entity, entity.GetStats());
            statuses.RemoveAll(status => Time.time >= status.expiration);
        }
    }
}

namespace SuperFantasyKingdom.UI
{
    public class OverlayManager : Manager<OverlayManager>
    {
        private UIOverlayMerchant merchant;
        protected override void Awake()
        {
            base.Awake();
            merchant = new GameObject("Merchant", typeof(RectTransform)).AddComponent<UIOverlayMerchant>();
            merchant.transform.SetParent(transform, false);
            merchant.gameObject.SetActive(false);
        }
        public bool IsOpen() => merchant.gameObject.activeSelf;
        public UIOverlayMerchant GetMerchant() => merchant;
    }

    /// <summary>The reward overlay: three relic cards to pick one from.</summary>
    public class UIOverlayMerchant : MonoBehaviour
    {
        private Func<Relic> m_GetRelicCallback;
        private readonly List<string> m_Choices = new();
        public void Open(Func<Relic> getRelic) { m_GetRelicCallback = getRelic; gameObject.SetActive(true); GenerateRelics(true); }
        public void Reroll() => GenerateRelics(true);

        /// <summary>Draws three fresh choices when reroll is true, then shows a card for each choice.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void GenerateRelics(bool reroll)
        {
            if (reroll)
            {
                m_Choices.Clear();
                for (var tries = 0; m_Choices.Count < 3 && tries < 100; tries++)
                {
                    var id = m_GetRelicCallback()?.GetIdentifier();
                    if (id != null && !m_Choices.Contains(id)) m_Choices.Add(id);
                }
            }
            foreach (var old in GetComponentsInChildren<UICardRelic>()) Destroy(old.gameObject);
            foreach (var id in m_Choices)
            {
                var card = new GameObject("Card " + id, typeof(RectTransform)).AddComponent<UICardRelic>();
                card.transform.SetParent(transform, false);
                card.Init(AddressablesManager.Instance.GetRelic(id));
            }
        }
    }

    /// <summary>A reward card: a button over a face image (with its "BG" art field), a titled banner and a description.</summary>
    public class UICardRelic : MonoBehaviour
    {
        private Image card;
        private TextMeshProUGUI title, description;
        private Button button;
        private string m_RelicIdentifier;

        private void Awake()
        {
            button = gameObject.AddComponent<Button>();
            card = Child(transform, "Face").AddComponent<Image>();
            card.sprite = Art("card");
            button.spriteState = new SpriteState { highlightedSprite = Art("card-hover"), pressedSprite = Art("card-active") };
            Child(card.transform, "BG").AddComponent<Image>();
            var banner = Child(card.transform, "Banner");
            banner.AddComponent<Image>();
            title = Child(banner.transform, "Title").AddComponent<TextMeshProUGUI>();
            description = Child(card.transform, "Description").AddComponent<TextMeshProUGUI>();
        }

        private static GameObject Child(Transform parent, string name)
        {
            var child = new GameObject(name, typeof(RectTransform));
            child.transform.SetParent(parent, false);
            return child;
        }

        private static Sprite Art(string name)
        {
            var sprite = Sprite.Create(new Texture2D(128, 192), new Rect(0, 0, 128, 192), new Vector2(.5f, .5f), 100);
            sprite.name = name;
            return sprite;
        }

        public Button GetCardButton() => button;
        public Image GetFace() => card;
        public string GetTitle() => title.text;
        public string GetDescription() => description.text;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Init(Relic relic)
        {
            m_RelicIdentifier = relic.GetIdentifier();
            title.text = relic.GetTitle();
            description.text = relic.GetDescription();
        }
    }
}
