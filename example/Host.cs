// The example host: plays the game's and BepInEx's part around the plug-in, on the stand-ins from stubs/.
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using SuperFantasyKingdom;
using SuperFantasyKingdom.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

namespace CursedRelics.Example;

public sealed class Host : IDisposable
{
    private readonly GameObject game = new("Game");
    private readonly List<GameObject> plugins = new();
    public AddressablesManager Catalog { get; }
    public RelicManager Relics { get; }
    public ResourceManager Resources { get; }
    public WallManager Wall { get; }
    public UnitManager Units { get; }
    public DaytimeManager Daytime { get; }
    public OverlayManager Overlay { get; }
    public AlertManager Alerts { get; }
    public GameDataManager Data { get; }
    public EventSystem Events { get; }
    public Keyboard Keyboard { get; } = new();

    /// <summary>Starts the game's managers, with the config folder and the persistent data folder in the given folder.</summary>
    public Host(string folder, params Type[] companions)
    {
        Paths.ConfigPath = Path.Combine(folder, "config");
        Application.persistentDataPath = Path.Combine(folder, "data");
        Catalog = game.AddComponent<AddressablesManager>();
        Relics = game.AddComponent<RelicManager>();
        Resources = game.AddComponent<ResourceManager>();
        Wall = game.AddComponent<WallManager>();
        Units = game.AddComponent<UnitManager>();
        Daytime = game.AddComponent<DaytimeManager>();
        Overlay = game.AddComponent<OverlayManager>();
        Alerts = game.AddComponent<AlertManager>();
        Data = game.AddComponent<GameDataManager>();
        game.AddComponent<GamepadManager>();
        game.AddComponent<CombatManager>();
        Events = game.AddComponent<EventSystem>();
        Keyboard.current = Keyboard;
        foreach (var companion in companions.Length > 0 ? companions : new[] { typeof(WeeklyContracts.WeeklyContractsPlugin), typeof(HoldTheLine.HoldTheLinePlugin) })
            Load(companion);
    }

    /// <summary>Loads a plug-in as BepInEx's chainloader does: its component on a GameObject, then its entry by GUID.</summary>
    public BaseUnityPlugin Load(Type plugin)
    {
        var holder = new GameObject(plugin.Name);
        plugins.Add(holder);
        var instance = (BaseUnityPlugin)holder.AddComponent(plugin);
        Chainloader.PluginInfos[plugin.GetCustomAttribute<BepInPlugin>()!.GUID] = new PluginInfo { Instance = instance };
        return instance;
    }

    public Plugin LoadPlugin() => (Plugin)Load(typeof(Plugin));

    public void LoadCatalog()
    {
        for (var loading = Catalog.LoadCatalog(); loading.MoveNext();) Time.Step(.02f);
    }

    /// <summary>Plays frames of a tenth of a second for the given time.</summary>
    public void Frames(float seconds)
    {
        for (var frame = 0; frame < Math.Max(1, (int)Math.Round(seconds * 10)); frame++) Time.Step(.1f);
    }

    /// <summary>Opens a chest of the given kind at a place and returns the offered cards.</summary>
    public UICardRelic[] OpenChest<T>(float x = 0, float y = 0) where T : Clickable.DropBossChest
    {
        var chest = new GameObject(typeof(T).Name).AddComponent<T>();
        chest.transform.SetParent(game.transform, false);
        chest.transform.position = new Vector3(x, y, 0);
        chest.Open();
        return Overlay.GetMerchant().GetComponentsInChildren<UICardRelic>();
    }

    public static bool WearsCursedFrame(UICardRelic card)
        => card.GetFace().transform.Find("Cursed Relic Trim") is { } trim && trim.gameObject.activeSelf;

    /// <summary>Unloads the plug-ins (OnDestroy) and closes the game.</summary>
    public void Dispose()
    {
        plugins.ForEach(UnityEngine.Object.Destroy);
        Chainloader.PluginInfos.Clear();
        UnityEngine.Object.Destroy(game);
    }
}
