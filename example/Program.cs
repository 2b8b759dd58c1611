// The host's part, as BepInEx does it inside the game: a config folder in the working folder, the plugin on the
// manager GameObject with its PluginInfo in Chainloader.PluginInfos, a few frames, then unloading (OnDestroy).
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

Paths.ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
var manager = new GameObject("BepInEx_Manager");
UnityEngine.Object.DontDestroyOnLoad(manager);
Chainloader.LoadPlugin(typeof(EnemyCompatibilityFixes.Plugin), manager);
FrameDriver.Run(5);
Console.WriteLine($"Config written to {Path.Combine(Paths.ConfigPath, "enemycompatibilityfixes.plugin.cfg")}");
Console.WriteLine($"Game methods patched while loaded: {Harmony.GetAllPatchedMethods().Count(method => Harmony.GetPatchInfo(method).Owners.Count > 0)}");
UnityEngine.Object.Destroy(manager);
FrameDriver.Step();
Console.WriteLine($"Game methods patched after unloading: {Harmony.GetAllPatchedMethods().Count(method => Harmony.GetPatchInfo(method).Owners.Count > 0)}");
