// Does the loader's and the game's part on the stand-in host: starts a world, loads the plugin,
// steps frames at 60 a second and gives input as a player would, then unloads the plugin.
using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BoozeVasya;
using BoozeVasya.Integration;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

// The first argument names the game folder; with none, a new temporary folder is made, so the run
// starts with no config or score files.
string game = args.Length > 0 ? Path.GetFullPath(args[0]) : Directory.CreateTempSubdirectory("boozevasya-").FullName;
string config = Path.Combine(game, "BepInEx", "config");
Console.WriteLine("Game folder: " + game);

Host.StartWorld(config);
Console.WriteLine("Installed the mod in " + Host.InstallPlugin<BoozeVasyaPlugin>());
BoozeVasyaPlugin plugin = Host.LoadPlugin<BoozeVasyaPlugin>();
Host.LoadPrefabs();
Engine.Step();

// Bind reads General/OpenKey from the plugin's config file when the key is there; F8 is used, and
// written to the file, only when it is missing.
KeyCode openKey = plugin.Config.Bind("General", "OpenKey", new KeyboardShortcut(KeyCode.F8), "").Value.MainKey;
Tap(openKey);
Console.WriteLine($"Pressed {openKey}: overlay open = {BoozeVasyaPlugin.Manager!.IsOpen}");
Show("Overlay");

Tap(KeyCode.Return);
Show("After Enter");
// Runs at most 600 simulated seconds of 60 frames each. It stops early once the overlay closes or
// its message shows the localized game-over text, and it prints the overlay every tenth second.
for (int second = 1; BoozeVasyaPlugin.Manager.IsOpen && Overlay("Message") != ModText.Get("bv_game_over") && second <= 600; second++)
{
    for (int frame = 0; frame < 60; frame++)
        Engine.Step();
    if (second % 10 == 0)
        Show($"After {second} s");
}
Show("Game over");
string bestFile = Path.Combine(config, "BoozeVasya", "best-score.txt");
Console.WriteLine($"Personal best file {bestFile}: {(File.Exists(bestFile) ? File.ReadAllText(bestFile) : "none")}");
// The ranking is printed in its own order, with places numbered from 1.
foreach (var (entry, place) in WorldLeaderboard.Instance!.Ranking.Entries.Select((e, i) => (e, i + 1)))
    Console.WriteLine($"World top three #{place}: {entry.Name} {entry.Score}");
Tap(openKey);
Console.WriteLine($"Pressed {openKey} again: overlay open = {BoozeVasyaPlugin.Manager.IsOpen}");

// Places a copy of the prefab registered under ArcadeTable.PrefabName, then steps half a second of
// frames before reading it.
GameObject table = UnityEngine.Object.Instantiate(PieceManager.Instance.GetPiece(ArcadeTable.PrefabName)!.PiecePrefab);
for (int frame = 0; frame < 30; frame++)
    Engine.Step();
Console.WriteLine("Arcade table hover text: " + table.GetComponent<Hoverable>().GetHoverText().Replace("\n", " | "));
foreach (Text plate in table.GetComponentsInChildren<Text>())
    Console.WriteLine("Rank plate: " + plate.text);
// Uses the table as the local player, with hold and alt both false.
bool opened = table.GetComponent<Interactable>().Interact(Player.m_localPlayer!, false, false);
Engine.Step();
Console.WriteLine($"Used the arcade table: opened = {opened}");
Show("Overlay from the table");
Tap(KeyCode.Escape);
Console.WriteLine($"Pressed Escape: overlay open = {BoozeVasyaPlugin.Manager.IsOpen}");

// Destroys the plugin's GameObject, steps one frame, then reports whether the static Manager was
// cleared.
UnityEngine.Object.Destroy(plugin.gameObject);
Engine.Step();
Console.WriteLine($"Plugin unloaded: manager = {(BoozeVasyaPlugin.Manager == null ? "none" : "still there")}");

// The key is held for one Engine.Step and released afterwards, so it counts as one press as a
// player would make it.
static void Tap(KeyCode key)
{
    Input.Hold(key);
    Engine.Step();
    Input.Release(key);
}

// Gives the text of the first Text under the overlay root whose object has this name, or an empty
// string when there is none.
static string Overlay(string label) =>
    GUIManager.CustomGUIFront.GetComponentsInChildren<Text>().FirstOrDefault(t => t.name == label)?.text ?? "";

static void Show(string when) => Console.WriteLine(
    $"{when}: score {Overlay("Score")} | {Overlay("Best")} | message \"{Overlay("Message")}\" | button \"{Overlay("StartText")}\"");
