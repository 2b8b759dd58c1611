// Jobs A1-A3: loading, legacy config cleanup and fix toggles, through the plugin as the host loads it.
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace EnemyCompatibilityFixes.Tests;

/// <summary>
/// Each test here loads the plugin itself and ends with Host.Unload, so a later Host.Scene call
/// finds nothing loaded and reloads the plugin with default settings instead of reusing a
/// configuration made here.
/// </summary>
public class LoadingTests
{
    /// <summary>
    /// With the plugin loaded, the processed text gains an "SCP-999  //  Price: $250" line; once
    /// unloaded, the same input comes back unchanged. The loading test uses this to show that the
    /// patch is both applied and removed.
    /// </summary>
    private static string StoreText(Terminal terminal) => terminal.TextPostProcess("Store\n[buyableItemsList]\n", null);

    [Fact]
    public void LoadWritesEveryBoundSectionLogsPatchesAndUnloadsClean()
    {
        // Null config text deletes the file, so the plugin must write every bound entry out with
        // its default value.
        Host.Load(null);
        var file = File.ReadAllText(Host.ConfigFile);
        // Each bound entry must appear in the file under its section header as "Key = default".
        // For example, a bool default of true is expected as "true" and a float of 0.5 as "0.5".
        foreach (var entry in Host.Plugin.Config)
        {
            Assert.Contains("[" + entry.Key.Section + "]", file);
            Assert.Contains(entry.Key.Key + " = " + TomlValue(entry.Value.DefaultValue), file);
        }
        Assert.Contains("[Fixes]", file);
        Assert.Contains("[Version]", file);
        Assert.Contains("[Info   : Enemy Compatibility Fixes] Enemy Compatibility Fixes 2.0.30 loaded.", Host.Log);
        Assert.Contains(Host.Log, line => line.EndsWith("OccludeAudio exception guard enabled."));
        Assert.Contains(Host.Log, line => line.EndsWith("Masked player corpse restoration enabled."));

        FrameDriver.ResetScene();
        var terminal = new GameObject("Terminal").AddComponent<Terminal>();
        Assert.Contains("SCP-999  //  Price: $250", StoreText(terminal));

        // After unloading, no Harmony-patched method may still list this plugin's GUID as an
        // owner, and the terminal text must be back to its input.
        Host.Unload();
        Assert.Equal("Store\n[buyableItemsList]\n", StoreText(terminal));
        Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), method => Harmony.GetPatchInfo(method).Owners.Contains(Plugin.PluginGuid));
    }

    [Fact]
    public void LegacyEntriesAreRemovedAndEditedValuesKept()
    {
        // The text combines an old version section, Fixes keys the plugin no longer binds, a
        // Herobrine cooldown of 45 and a day speed of 0.5.
        Host.Load("[ZZZ Version]\nInstalled version = 2.0.10\n\n[Fixes]\nFix Permanent Moons disconnect = true\n" +
                  "Fix Permanent Moons non-moon purchases = true\nFix utility slot item destruction = false\n\n" +
                  "[Enemy balance]\nHerobrine cooldown after attack = 45\n\n[Time]\nDay speed multiplier = 0.5\n");

        var file = File.ReadAllText(Host.ConfigFile);
        Assert.DoesNotContain("ZZZ Version", file);
        Assert.DoesNotContain("Fix Permanent Moons", file);
        Assert.DoesNotContain("Fix utility slot item destruction", file);
        // The cooldown written as 45 is read back as 90, while the day speed keeps its edited 0.5
        // below. Cleanup therefore rewrites this one entry but not every edit.
        Assert.Contains("Herobrine cooldown after attack = 90", file);
        Assert.Contains("[Version]", file);
        Assert.Contains("Installed version = 2.0.30", file);
        Assert.Contains(Host.Log, line => line.EndsWith("Removed obsolete configuration entries."));
        // This reads the live config entry rather than the file, so it shows the plugin itself
        // uses the kept 0.5. BoxedValue holds a boxed float, hence the cast.
        Assert.Equal(0.5f, (float)Host.Plugin.Config[new ConfigDefinition("Time", "Day speed multiplier")].BoxedValue);
        Host.Unload();
    }

    [Fact]
    public void DisabledFixIsNotPatchedWhileOthersAre()
    {
        // Only the terminal-object guard is off. An unset TerminalAccessibleObject then throws
        // NullReferenceException on the next frame, while the MoveGlobalTime patch still exists,
        // showing the other fixes were applied.
        Host.Load("[Fixes]\nGuard incomplete terminal objects = false\n");
        FrameDriver.ResetScene();
        var broken = new GameObject("Door").AddComponent<TerminalAccessibleObject>();
        // Errors is cleared after the object is created, so only exceptions thrown during the
        // following Step are counted.
        FrameDriver.Errors.Clear();
        FrameDriver.Step();
        Assert.Contains(FrameDriver.Errors, error => error is NullReferenceException);
        Assert.NotNull(Harmony.GetPatchInfo(AccessTools.Method(typeof(TimeOfDay), "MoveGlobalTime")));

        // Reloading with no file restores the defaults, which turn the guard back on, and the same
        // object now steps without error.
        Host.Load(null);
        FrameDriver.Errors.Clear();
        FrameDriver.Step();
        Assert.Empty(FrameDriver.Errors);
        // Unity's overloaded != also treats destroyed objects as null, so this confirms the clean
        // frame did not come from the object being destroyed.
        Assert.True(broken != null);
        Host.Unload();
    }

    /// <summary>
    /// Bools are lowercased as TOML expects. Floats use the invariant culture, so 0.5 stays "0.5"
    /// in any locale, and anything else uses ToString, so an int 90 gives "90".
    /// </summary>
    private static string TomlValue(object value) => value switch
    {
        bool flag => flag ? "true" : "false",
        float number => number.ToString(System.Globalization.CultureInfo.InvariantCulture),
        _ => value.ToString()
    };
}
