// Loads the plugin through the host stand-in as BepInEx does, once for the whole run (Harmony patches and the
// plugin's statics are process-wide, so tests do not run in parallel). Loading tests reload it with their own file.
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EnemyCompatibilityFixes.Tests;

internal static class Host
{
    /// <summary>
    /// The process id keeps the config folders of separate test runs apart.
    /// </summary>
    public static readonly string ConfigFolder = Path.Combine(Path.GetTempPath(), "ecf-tests-" + Environment.ProcessId);
    public static readonly string ConfigFile = Path.Combine(ConfigFolder, Plugin.PluginGuid + ".cfg");
    public static readonly List<string> Log = new();
    private static GameObject _manager;

    static Host()
    {
        // Hooked in the static constructor so lines logged by the very first load are captured.
        ManualLogSource.LineWritten += line => Log.Add(line);
        // The plugin's config file is written under the temp folder instead of the game's config
        // path.
        Paths.ConfigPath = ConfigFolder;
    }

    public static Plugin Plugin => _manager == null ? null : _manager.GetComponent<Plugin>();

    // Loads the plugin with default settings unless it is loaded already; starts a fresh scene.
    public static void Scene()
    {
        if (_manager == null) Load(null);
        FrameDriver.ResetScene();
    }

    // Loads the plugin from the given config file text (null: no file, so the defaults are written), runs its first frame.
    public static void Load(string configText)
    {
        Unload();
        Directory.CreateDirectory(ConfigFolder);
        // Deleting the file makes the plugin write every entry with its default.
        if (configText == null) File.Delete(ConfigFile);
        else File.WriteAllText(ConfigFile, configText);
        // Only lines from this load remain, so tests can assert on the startup messages.
        Log.Clear();
        _manager = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(_manager);
        Chainloader.LoadPlugin(typeof(Plugin), _manager);
        FrameDriver.Step();
    }

    public static void Unload()
    {
        if (_manager != null) UnityEngine.Object.Destroy(_manager);
        _manager = null;
        // Dropping the entry lets the next Load add the plugin again.
        Chainloader.PluginInfos.Remove(Plugin.PluginGuid);
    }
}
