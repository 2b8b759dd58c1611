/*
 * Rewrites the terminal's Moons catalogue text. Postfix splits the text into lines and matches
 * lines to SelectableLevel objects by normalized name. It appends price and risk tags, optionally
 * reorders the matched lines by cost or risk, and prepends a sorting header. CommandPrefix reads
 * the typed command from the screen text and hands it to CommandPostfix. CommandPostfix lets
 * Scp999PurchaseSystem claim the command first, then answers SORT commands by updating the sorting
 * config entry and returning a new TerminalNode. Prices and weather colours are found by
 * reflection in LethalLevelLoader and WeatherRegistry when those assemblies are loaded, with
 * vanilla fallbacks. Initialize must run before any patch.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace EnemyCompatibilityFixes;

// Adds moon prices, difficulty labels, and interactive sorting to the terminal Moons catalogue.
internal static class TerminalMoonPricePatch
{
    /// <summary>
    /// Strips any angle-bracket tag so names can be matched on lines that contain rich text.
    /// </summary>
    private static readonly Regex RichTextRegex = new("<[^>]+>", RegexOptions.Compiled);
    private static ConfigEntry<bool> _enabled = null!;
    private static ConfigEntry<string> _sortingMode = null!;
    private static ConfigEntry<bool> _showDifficulty = null!;
    private static ConfigEntry<bool> _useColors = null!;
    private static ManualLogSource? _logger;
    /// <summary>
    /// Flags set through Interlocked.Exchange so each message is logged only once per session.
    /// </summary>
    private static int _logged;
    private static int _loggedWeatherFailure;

    internal static void Initialize(
        ConfigEntry<bool> enabled,
        ConfigEntry<string> sortingMode,
        ConfigEntry<bool> showDifficulty,
        ConfigEntry<bool> useColors,
        ManualLogSource logger)
    {
        _enabled = enabled;
        _sortingMode = sortingMode;
        _showDifficulty = showDifficulty;
        _useColors = useColors;
        _logger = logger;
    }

    // Add the extra store listing to the text before it is displayed.
    public static void Prefix(ref string modifiedDisplayText)
    {
        Scp999PurchaseSystem.AddStoreListing(ref modifiedDisplayText);
    }

    // Add prices and optional sorting without changing the catalogue layout.
    public static void Postfix(Terminal __instance, ref string __result)
    {
        // The colour option alone does not keep the postfix running. At least one of price,
        // difficulty or sorting must be active.
        if ((!_enabled.Value && !_showDifficulty.Value && GetSortingMode() == "off") ||
            string.IsNullOrEmpty(__result) ||
            __instance?.moonsCatalogueList == null)
        {
            return;
        }

        try
        {
            // The capturing group keeps each line ending as its own element, so string.Concat
            // rebuilds the original endings exactly. Example: "A\nB" becomes ["A", "\n", "B"].
            var lines = Regex.Split(__result, "(\r\n|\n)");
            var matchedLevels = new List<MoonLine>();
            var used = new HashSet<SelectableLevel>();
            // Catalogue levels come first, then every round level, with duplicates removed. Moons
            // missing from the catalogue list can still be matched.
            var levels = __instance.moonsCatalogueList
                .Concat(StartOfRound.Instance?.levels ?? Array.Empty<SelectableLevel>())
                .Where(level => level != null)
                .Distinct()
                .ToList();

            // Even parts hold the text lines; odd parts hold the captured line endings.
            for (var index = 0; index < lines.Length; index += 2)
            {
                // The used set stops one level from claiming two lines. The earliest line that
                // matches a level takes it.
                var level = FindLevelForLine(lines[index], levels, used);
                if (level == null)
                {
                    continue;
                }

                used.Add(level);
                matchedLevels.Add(new MoonLine(index, lines[index], level));
            }

            // With fewer than two matched moons, the text is treated as something other than the
            // catalogue and returned unchanged.
            if (matchedLevels.Count < 2)
            {
                return;
            }

            // Details are added before sorting so each tag moves with its own line.
            var enhanced = matchedLevels
                .Select(line => new MoonLine(line.PartIndex, AddDetails(line.Text, line.Level), line.Level))
                .ToList();

            var sortingMode = GetSortingMode();
            if (sortingMode == "cost")
            {
                // OrderBy is stable. Equal prices are ordered by planet name, ignoring case.
                enhanced = enhanced
                    .OrderBy(line => GetCurrentRoutePrice(line.Level))
                    .ThenBy(line => line.Level.PlanetName ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
            else if (sortingMode == "risk")
            {
                // Orders by risk rank, then price, then planet name, so lower tiers come first and
                // cheaper moons lead within a tier.
                enhanced = enhanced
                    .OrderBy(line => GetRiskRank(GetRiskLevel(line.Level)))
                    .ThenBy(line => GetCurrentRoutePrice(line.Level))
                    .ThenBy(line => line.Level.PlanetName ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }

            // The sorted texts go back into the slots the matched lines held, so lines that are
            // not moons stay in place. Example: matches at parts 4, 6 and 8 receive enhanced[0],
            // [1] and [2] in their new order. In off mode the order is unchanged.
            for (var index = 0; index < matchedLevels.Count; index++)
            {
                lines[matchedLevels[index].PartIndex] = enhanced[index].Text;
            }

            // Reuses the text's own line ending for the header, defaulting to "\n" when the text
            // is a single line.
            var ending = lines.Length > 1 && (lines[1] == "\n" || lines[1] == "\r\n") ? lines[1] : "\n";
            var modeColor = sortingMode == "off" ? "#D0D0D0" : "#70FF70";
            var modeText = _useColors.Value ? $"<color={modeColor}>{sortingMode.ToUpperInvariant()}</color>" : sortingMode.ToUpperInvariant();
            // Skips the header when it is already present, so the header is not repeated.
            if (__result.IndexOf("Moon sorting:", StringComparison.OrdinalIgnoreCase) < 0)
            {
                lines[matchedLevels[0].PartIndex] = $"Moon sorting: {modeText}  (sort off / sort cost / sort risk){ending}{lines[matchedLevels[0].PartIndex]}";
            }

            __result = string.Concat(lines);
            if (Interlocked.Exchange(ref _logged, 1) == 0)
            {
                _logger?.LogInfo($"Enhanced a moons catalogue containing {matchedLevels.Count} entries.");
            }
        }
        catch (Exception exception)
        {
            // __result is assigned only after every step succeeds, so any failure leaves the
            // catalogue as the game built it.
            _logger?.LogWarning("Could not enhance the moons catalogue: " + exception.Message);
        }
    }

    // Remember the command submitted by the player before vanilla terminal keywords replace it.
    public static void CommandPrefix(Terminal __instance, out string __state)
    {
        // Harmony passes __state from this prefix to CommandPostfix for the same call.
        __state = ReadTerminalInput(__instance);
    }

    // Let the player sort the existing MOONS catalogue with CRT-style commands.
    public static void CommandPostfix(Terminal __instance, string __state, ref TerminalNode? __result)
    {
        // Lowercases the input, trims it and collapses runs of whitespace. Example: "  MOONS  Sort
        // Cost" becomes "sort cost" once the "moons " prefix is removed below.
        var input = Regex.Replace((__state ?? string.Empty).Trim().ToLowerInvariant(), @"\s+", " ");
        if (input.StartsWith("moons ", StringComparison.Ordinal))
        {
            input = input.Substring(6).TrimStart();
        }

        // The purchase system gets first claim on every command. When it handles one, its node
        // replaces the game's result.
        if (Scp999PurchaseSystem.TryHandleCommand(__instance, input, out var commandResult))
        {
            __result = commandResult;
            return;
        }

        // Only these four exact forms are handled. Any other input keeps the game's result.
        if (input is not ("sort" or "sort off" or "sort cost" or "sort risk"))
        {
            return;
        }

        // Substring(5) drops "sort ", leaving "off", "cost" or "risk". A bare "sort" only reports
        // the current mode.
        var selectedMode = input == "sort" ? null : input.Substring(5);
        if (selectedMode != null)
        {
            _sortingMode.Value = selectedMode;
        }

        // A fresh node with clearPreviousText set makes the reply replace the screen instead of
        // appending to it.
        var response = ScriptableObject.CreateInstance<TerminalNode>();
        response.clearPreviousText = true;
        response.displayText = selectedMode == null
            ? "\nCurrent moon sorting: " + GetSortingMode().ToUpperInvariant() + "\n\nCommands:\n> SORT OFF\n> SORT COST\n> SORT RISK\n\n"
            : "\nMoon sorting changed to: " + selectedMode.ToUpperInvariant() + "\n\nType MOONS to view the catalogue.\n\n";
        __result = response;
    }

    private static string ReadTerminalInput(Terminal terminal)
    {
        try
        {
            // Reads screenText.text and the textAdded count by reflection, then returns the last
            // textAdded characters as the typed command. Example: a 100-character screen with
            // textAdded 9 yields its final 9 characters. If the count is out of range, the whole
            // screen is returned. A null terminal throws on the next lookup and yields an empty
            // string.
            var displayField = terminal == null ? null : AccessTools.Field(terminal.GetType(), "screenText");
            var display = displayField?.GetValue(terminal);
            var textProperty = display?.GetType().GetProperty("text", BindingFlags.Instance | BindingFlags.Public);
            var screenText = textProperty?.GetValue(display, null) as string ?? string.Empty;
            var addedField = AccessTools.Field(terminal.GetType(), "textAdded");
            var added = addedField?.GetValue(terminal) is int value ? value : 0;
            return added > 0 && added <= screenText.Length ? screenText.Substring(screenText.Length - added) : screenText;
        }
        catch
        {
            return string.Empty;
        }
    }

    private static string GetSortingMode()
    {
        // Any value other than cost or risk, including a missing config entry, counts as off.
        var value = (_sortingMode?.Value ?? "off").Trim().ToLowerInvariant();
        return value is "cost" or "risk" ? value : "off";
    }

    private static string AddDetails(string line, SelectableLevel level)
    {
        // Colours the weather first, so the later "Risk:" check still sees a line that was already
        // enhanced and skips adding a second tag.
        line = ApplyWeatherRegistryColor(line, level);

        if (line.IndexOf("Risk:", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return line;
        }

        var parts = new List<string>();
        if (_enabled.Value)
        {
            // Negative prices are shown as $0.
            var price = "$" + Math.Max(0, GetCurrentRoutePrice(level));
            parts.Add(Color(price, "#70FF70"));
        }

        if (_showDifficulty.Value)
        {
            var risk = GetRiskLevel(level);
            parts.Add(Color("Risk: " + risk, GetRiskColor(risk)));
        }

        // Example: "* Foo (Rainy)" with both options on becomes "* Foo (Rainy)  <size=80%>[$0 |
        // Risk: B]</size>". With neither option on, the line keeps only its weather colour.
        return parts.Count > 0 ? line.TrimEnd() + "  <size=80%>[" + string.Join(" | ", parts) + "]</size>" : line;
    }

    private static string ApplyWeatherRegistryColor(string line, SelectableLevel level)
    {
        if (!_useColors.Value || level == null || string.IsNullOrEmpty(line))
        {
            return line;
        }

        try
        {
            // Searches every loaded assembly on each call. When WeatherRegistry is absent, the
            // method is null and the line is returned unchanged.
            var weatherManager = AppDomain.CurrentDomain.GetAssemblies()
                .Select(assembly => assembly.GetType("WeatherRegistry.WeatherManager", false))
                .FirstOrDefault(type => type != null);
            var method = weatherManager == null
                ? null
                : AccessTools.Method(weatherManager, "GetCurrentWeather", new[] { typeof(SelectableLevel) });
            var weather = method?.Invoke(null, new object[] { level });
            if (weather == null)
            {
                return line;
            }

            // Accepts Color as either a property or a field, and only when it holds a UnityEngine
            // Color.
            var colorObject = AccessTools.Property(weather.GetType(), "Color")?.GetValue(weather, null)
                ?? AccessTools.Field(weather.GetType(), "Color")?.GetValue(weather);
            if (colorObject is not Color weatherColor)
            {
                return line;
            }

            var names = new List<string>();
            var registryName = AccessTools.Method(
                    weatherManager,
                    "GetCurrentWeatherName",
                    new[] { typeof(SelectableLevel), typeof(bool) })
                ?.Invoke(null, new object[] { level, false }) as string;
            if (!string.IsNullOrWhiteSpace(registryName))
            {
                names.Add(registryName.Trim());
            }

            // WeatherRegistry also keeps the vanilla enum value in SelectableLevel.currentWeather.
            var vanillaName = level.currentWeather.ToString();
            if (!string.IsNullOrWhiteSpace(vanillaName))
            {
                names.Add(vanillaName.Trim());
            }

            var htmlColor = "#" + ColorUtility.ToHtmlStringRGB(weatherColor);
            // Longer names are tried first. Only the first occurrence of the first name found
            // outside a colour tag is wrapped.
            foreach (var name in names.Distinct(StringComparer.OrdinalIgnoreCase).OrderByDescending(value => value.Length))
            {
                var start = line.IndexOf(name, StringComparison.OrdinalIgnoreCase);
                if (start >= 0 && !IsInsideColorTag(line, start))
                {
                    return line.Substring(0, start) +
                        "<color=" + htmlColor + ">" + line.Substring(start, name.Length) + "</color>" +
                        line.Substring(start + name.Length);
                }
            }
        }
        catch (Exception exception)
        {
            // GetBaseException unwraps the TargetInvocationException that reflection Invoke adds.
            if (Interlocked.Exchange(ref _loggedWeatherFailure, 1) == 0)
            {
                _logger?.LogWarning("Could not read WeatherRegistry terminal color: " + exception.GetBaseException().Message);
            }
        }

        return line;
    }

    private static bool IsInsideColorTag(string line, int index)
    {
        // Both searches run backward from index. Example: in "<color=x>Rain</color>", index 9
        // finds an opening tag at 0 and no closing tag (-1), so 0 > -1 means inside.
        var tagStart = line.LastIndexOf("<color=", index, StringComparison.OrdinalIgnoreCase);
        if (tagStart < 0)
        {
            return false;
        }

        var tagEnd = line.LastIndexOf("</color>", index, StringComparison.OrdinalIgnoreCase);
        return tagStart > tagEnd;
    }

    private static SelectableLevel? FindLevelForLine(
        string line,
        IEnumerable<SelectableLevel> levels,
        HashSet<SelectableLevel> used)
    {
        // Tags are removed before normalizing. An empty result cannot name a moon.
        var plainLine = Normalize(RichTextRegex.Replace(line ?? string.Empty, string.Empty));
        if (plainLine.Length == 0)
        {
            return null;
        }

        // Among unused levels, picks the one whose longest name found in the line is longest
        // overall. Names shorter than two characters are ignored.
        return levels
            .Where(level => level != null && !used.Contains(level))
            .Select(level => new
            {
                Level = level,
                Names = GetNormalizedLevelNames(level)
            })
            .Select(item => new
            {
                item.Level,
                // Moon names can be substrings of one another; longest match wins.
                Name = item.Names
                    .Where(name => name.Length >= 2 && plainLine.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0)
                    .OrderByDescending(name => name.Length)
                    .FirstOrDefault()
            })
            .Where(item => !string.IsNullOrEmpty(item.Name))
            .OrderByDescending(item => item.Name!.Length)
            .Select(item => item.Level)
            .FirstOrDefault();
    }

    private static IEnumerable<string> GetNormalizedLevelNames(SelectableLevel level)
    {
        // Both the display name and the Unity object name are candidates, so either form in the
        // line can match.
        var names = new[]
        {
            level?.PlanetName ?? string.Empty,
            level?.name ?? string.Empty
        };

        foreach (var rawName in names)
        {
            var normalized = Normalize(rawName);
            // Drops a trailing "level", so "FooLevel" becomes "foo".
            if (normalized.EndsWith("level", StringComparison.Ordinal))
            {
                normalized = normalized.Substring(0, normalized.Length - 5);
            }

            if (normalized.Contains("asteroidonethree"))
            {
                normalized = normalized.Replace("asteroidonethree", "asteroid13");
            }

            if (!string.IsNullOrEmpty(normalized))
            {
                yield return normalized;
            }
        }
    }

    private static string Normalize(string value)
    {
        value = (value ?? string.Empty).Trim().ToLowerInvariant();
        // Removes a leading route number. Example: "#7 - Foo" becomes "foo" after this pattern and
        // the next one strip the prefix and all non-alphanumerics.
        value = Regex.Replace(value, @"^\s*[^a-z0-9]*\d+\s*[-:]?\s*", string.Empty);
        return Regex.Replace(value, @"[^a-z0-9]+", string.Empty);
    }

    private static string GetRiskLevel(SelectableLevel level)
    {
        try
        {
            // Reads riskLevel as a field or as a property through reflection. A missing member, an
            // empty value or any exception gives "Unknown".
            var field = AccessTools.Field(level.GetType(), "riskLevel");
            var value = field?.GetValue(level) ?? AccessTools.Property(level.GetType(), "riskLevel")?.GetValue(level, null);
            var risk = value?.ToString()?.Trim();
            return string.IsNullOrEmpty(risk) ? "Unknown" : risk!;
        }
        catch
        {
            return "Unknown";
        }
    }

    private static string GetRiskColor(string risk)
    {
        var normalized = (risk ?? string.Empty).Trim().ToUpperInvariant();
        // Order matters here. SS and S+ are checked before plain S, and "SAFE" is excluded from
        // the S branch even though it starts with S.
        if (normalized.StartsWith("SS") || normalized.StartsWith("S+")) return "#FF62E6";
        if (normalized.StartsWith("S") && !normalized.Contains("SAFE")) return "#FF6262";
        if (normalized.StartsWith("A")) return "#FF9D4D";
        if (normalized.StartsWith("B")) return "#FFE45E";
        if (normalized.StartsWith("C")) return "#65E8FF";
        if (normalized.StartsWith("D") || normalized.Contains("SAFE")) return "#70FF70";
        return "#D0D0D0";
    }

    private static int GetRiskRank(string risk)
    {
        var normalized = (risk ?? string.Empty).Trim().ToUpperInvariant();
        // Example ranks: "A+" is 52, "S-" is 58 and "SAFE" is 0. Unrecognised labels such as
        // "Unknown" get 99 and sort last.
        if (normalized.Contains("SAFE")) return 0;
        if (normalized.StartsWith("SSS")) return 80 + Modifier(normalized.Substring(3));
        if (normalized.StartsWith("SS")) return 70 + Modifier(normalized.Substring(2));
        if (normalized.StartsWith("S")) return 60 + Modifier(normalized.Substring(1));
        if (normalized.StartsWith("A")) return 50 + Modifier(normalized.Substring(1));
        if (normalized.StartsWith("B")) return 40 + Modifier(normalized.Substring(1));
        if (normalized.StartsWith("C")) return 30 + Modifier(normalized.Substring(1));
        if (normalized.StartsWith("D")) return 20 + Modifier(normalized.Substring(1));
        return 99;
    }

    private static int Modifier(string suffix)
    {
        // A plus anywhere in the suffix adds 2, otherwise a minus subtracts 2. With neither, the
        // modifier is 0.
        return (suffix ?? string.Empty).Contains("+") ? 2 : ((suffix ?? string.Empty).Contains("-") ? -2 : 0);
    }

    private static string Color(string text, string color)
    {
        return _useColors.Value ? $"<color={color}>{text}</color>" : text;
    }

    internal static int GetCurrentRoutePrice(SelectableLevel level)
    {
        if (level == null)
        {
            return 0;
        }

        // Levels that MoonUnlockPatch.IsUnlocked reports are priced 0, which also places them
        // first when sorting by cost.
        if (MoonUnlockPatch.IsUnlocked(level))
        {
            return 0;
        }

        // Prefer LethalLevelLoader's resolved PatchedContent route price.
        try
        {
            // The loader is found by reflection, so this runs only when LethalLevelLoader is
            // loaded. Any reflection failure falls through to the vanilla lookup.
            var patchedContentType = AppDomain.CurrentDomain.GetAssemblies()
                .Select(assembly => assembly.GetType("LethalLevelLoader.PatchedContent", false))
                .FirstOrDefault(type => type != null);
            var extendedLevelsProperty = patchedContentType == null
                ? null
                : AccessTools.Property(patchedContentType, "ExtendedLevels");
            if (extendedLevelsProperty?.GetValue(null, null) is IEnumerable extendedLevels)
            {
                foreach (var extendedLevel in extendedLevels)
                {
                    var extendedLevelType = extendedLevel.GetType();
                    // An extended level matches only when its SelectableLevel is the same object.
                    var linkedLevel = AccessTools.Property(extendedLevelType, "SelectableLevel")
                        ?.GetValue(extendedLevel, null) as SelectableLevel;
                    if (linkedLevel != level)
                    {
                        continue;
                    }

                    // Tries a RoutePrice property, then a routePrice field. A value that is not an
                    // int moves on to the next entry.
                    var priceValue = AccessTools.Property(extendedLevelType, "RoutePrice")?.GetValue(extendedLevel, null)
                        ?? AccessTools.Field(extendedLevelType, "routePrice")?.GetValue(extendedLevel);
                    if (priceValue is int price)
                    {
                        return price;
                    }
                }
            }
        }
        catch
        {
            // Fall back to vanilla lookup in odd or unsupported loader versions.
        }

        // The vanilla fallback searches the scene for a Terminal and scans every keyword's
        // compatible nouns. The first result node whose displayPlanetInfo equals the level ID and
        // whose cost is not negative supplies the price.
        var terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
        if (terminal?.terminalNodes?.allKeywords != null)
        {
            foreach (var keyword in terminal.terminalNodes.allKeywords)
            {
                if (keyword?.compatibleNouns == null)
                {
                    continue;
                }

                foreach (var noun in keyword.compatibleNouns)
                {
                    var result = noun?.result;
                    if (result != null && result.displayPlanetInfo == level.levelID && result.itemCost >= 0)
                    {
                        return result.itemCost;
                    }
                }
            }
        }

        // A level with no price found costs 0, so it is shown as $0 and sorts with free moons.
        return 0;
    }

    /// <summary>
    /// Pairs a line with its matched level. PartIndex is the line's position in the split array,
    /// which includes the line-ending elements.
    /// </summary>
    private sealed class MoonLine
    {
        internal readonly int PartIndex;
        internal readonly string Text;
        internal readonly SelectableLevel Level;

        internal MoonLine(int partIndex, string text, SelectableLevel level)
        {
            PartIndex = partIndex;
            Text = text;
            Level = level;
        }
    }
}
