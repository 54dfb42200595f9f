// Loads the plug-in into the stand-in game, gives the player the relics named as arguments, plays one night,
// opens one boss chest and presses Tab once, printing what the game would show.
using CursedRelics;
using CursedRelics.Example;
using SuperFantasyKingdom;

using var host = new Host(AppContext.BaseDirectory);
host.Alerts.Shown += (title, text) => Console.WriteLine($"Alert: {title}: {text}");
// Steps the catalog coroutine to its end, so the relic prefabs exist before AddRelic looks them
// up.
host.LoadPlugin();
GameManager.InitGame();
host.LoadCatalog();
// AddRelic returns null when the catalog has no such id or the relic is already held, and that
// null Relic reads as false in this test.
foreach (var id in args.Length > 0 ? args : new[] { "calsatro_CR_PaupersCrown", "calsatro_CR_LastWatch" })
    Console.WriteLine(host.Relics.AddRelic(id) ? "Relic held: " + id : "Unknown relic id skipped: " + id);

host.Resources.AddToCoins(4);
host.Wall.Build(1000);
// Spawns Knight, Archer and Priest with damage 10, 15 and 20 (10 + 5 × index), 100 max health and
// 20 shield each.
var units = new[] { "Knight", "Archer", "Priest" }.Select((name, i) => host.Units.Spawn(name, 10 + 5 * i, 100, 20)).ToList();
void Show(string moment)
{
    Console.WriteLine($"-- {moment} (day {host.Daytime.CurrentDay()}): coins {host.Resources.GetCoins()}, wall capacity {host.Wall.GetMaxWallHitpoints():0.##}");
    foreach (var unit in host.Units.GetAllUnits())
        Console.WriteLine($"   {unit.name}: Power {unit.GetCombatAbility().Power:0.##}, max health {unit.GetUnitStats().maxHealth.Value:0.##}, shield {unit.GetUnitStats().maxShield.Value:0.##}");
}
Show("day");
// Each Advance moves one phase: day to evening, firing OnSunsetStart; evening to night; night to
// the next morning, firing BeforeMorningStart before the day count rises.
host.Daytime.Advance();
Show("sunset");
host.Wall.Attack(50);
Show("wall hit");
// Frames(13) plays 130 steps of a tenth of a second each.
host.Frames(13);
Show("13 s later");
host.Daytime.Advance();
Show("midnight");
host.Units.Kill(units[0]);
Show("an ally fell");
host.Daytime.Advance();
Show("morning");

Console.WriteLine("-- boss chest");
var cards = host.OpenChest<Clickable.DropBossChest>();
host.Frames(.1f);
foreach (var card in cards)
    Console.WriteLine($"   {card.GetTitle()}{(Host.WearsCursedFrame(card) ? " [cursed frame]" : "")}: {card.GetDescription().Replace("\n", " ")}");
host.Keyboard.tabKey.Press();
host.Frames(.1f);
host.Keyboard.tabKey.Release();
Console.WriteLine("After Tab, selected: " + (host.Events.currentSelectedGameObject?.name ?? "nothing"));
