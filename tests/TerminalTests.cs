// Jobs B1-B4: moons catalogue prices, risk and sorting, sort commands, the SCP-999 purchase and permanent moon
// unlocks, through the plugin as the host loads it.
using BepInEx.Configuration;
using LethalLevelLoader;
using SCP999;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using WeatherRegistry;
using Xunit;

namespace EnemyCompatibilityFixes.Tests;

/// <summary>
/// Host.Plugin and its Config are static and shared by every test, so each setting a test changes
/// is set back in a finally block.
/// </summary>
public class TerminalTests
{
    /// <summary>
    /// Only lines starting with "* " count as moon lines for MoonLines; the intro and the blank
    /// lines are the surrounding catalogue text.
    /// </summary>
    private const string MoonsText = "Welcome to the exomoons catalogue.\n\n* Experimentation (Rainy)\n* Assurance\n* Titan\n* Rend\n\n";
    /// <summary>
    /// The ES3 key under which the plugin stores the level ids of unlocked routes; Saved reads it
    /// from SaveName.
    /// </summary>
    private const string SaveKey = "EnemyCompatibilityFixes.UnlockedMoonRoutes";
    /// <summary>
    /// The number in front of each name is dropped when Build makes the noun word; the array
    /// position becomes levelID and route id, and Price becomes the route node's itemCost.
    /// </summary>
    private static readonly (string Name, string Risk, int Price)[] Moons = { ("41 Experimentation", "B", 60), ("220 Assurance", "D", 0), ("8 Titan", "B+", 700), ("85 Rend", "S", 550) };
    private static readonly ConfigDefinition Sorting = new("Terminal", "Moon sorting mode");
    private static readonly ConfigDefinition Colors = new("Terminal", "Color moon price and difficulty");
    private static readonly ConfigDefinition ResetWithSave = new("Moon unlocks", "Reset unlocks when the run resets");
    /// <summary>
    /// A fresh file name for each test run, so ES3 data left by an earlier run cannot show up in
    /// Saved; the route tests delete the file afterwards.
    /// </summary>
    private static readonly string SaveName = "ecf-test-" + Guid.NewGuid().ToString("N");

    /// <summary>
    /// Writing BoxedValue on the returned entry changes the plugin's behaviour at once, as the
    /// catalogue assertions after each change show.
    /// </summary>
    private static ConfigEntryBase Setting(ConfigDefinition definition) => Host.Plugin.Config[definition];

    // A landed round whose terminal routes to each moon through the "route" keyword (node: price, planet and route
    // id = the level's index); the terminal starts on the first frame, as the ship scene's does.
    private static Terminal Build(params (string Name, string Risk, int Price)[] moons)
    {
        Host.Scene();
        var round = Scene.Round();
        GameNetworkManager.Instance.currentSaveFileName = SaveName;
        round.levels = moons.Select((moon, id) =>
        {
            var level = ScriptableObject.CreateInstance<SelectableLevel>();
            level.PlanetName = moon.Name;
            level.levelID = id;
            level.riskLevel = moon.Risk;
            return level;
        }).ToArray();
        // Noun words are the second token lower-cased, so "85 Rend" becomes "rend" and "route
        // rend" resolves to node 3.
        var route = Keyword("route");
        route.compatibleNouns = moons.Select((moon, id) =>
        {
            var node = ScriptableObject.CreateInstance<TerminalNode>();
            // Both the displayed planet and the reroute target are the level index, which is the
            // id the unlock tests save and send.
            node.displayPlanetInfo = node.buyRerouteToMoon = id;
            node.itemCost = moon.Price;
            return new CompatibleNoun { noun = Keyword(moon.Name.Split(' ')[1].ToLowerInvariant()), result = node };
        }).ToArray();
        var terminal = new GameObject("Terminal").AddComponent<Terminal>();
        terminal.screenText = terminal.gameObject.AddComponent<TMP_InputField>();
        terminal.terminalNodes = ScriptableObject.CreateInstance<TerminalNodesList>();
        terminal.terminalNodes.allKeywords = new[] { route };
        terminal.moonsCatalogueList = round.levels;
        // Tests measure spending from this: the 550 Rend route leaves 450, and one SCP-999
        // purchase leaves 750.
        terminal.groupCredits = 1000;
        FrameDriver.Step();
        return terminal;
    }

    private static TerminalKeyword Keyword(string word)
    {
        var keyword = ScriptableObject.CreateInstance<TerminalKeyword>();
        keyword.word = word;
        return keyword;
    }

    /// <summary>
    /// The index into compatibleNouns equals the level id because Build created the nouns in the
    /// same order as the levels.
    /// </summary>
    private static TerminalNode Route(Terminal terminal, int id) => terminal.terminalNodes.allKeywords[0].compatibleNouns[id].result;

    // What the player typed is the last textAdded characters of the screen text.
    private static TerminalNode Type(Terminal terminal, string typed)
    {
        // The "SORT RISK" prefix is older screen content; because textAdded covers only the typed
        // part, the parser must ignore it, which the first "sort" check proves by still reporting
        // OFF.
        terminal.screenText.text = "Commands:\n> SORT RISK\n\n" + typed;
        terminal.textAdded = typed.Length;
        return terminal.ParsePlayerSentence();
    }

    /// <summary>
    /// Runs the plugin's post-processing over the catalogue text with no node and keeps just the
    /// moon lines.
    /// </summary>
    private static string[] MoonLines(Terminal terminal, string text = MoonsText)
        => terminal.TextPostProcess(text, null).Split('\n').Where(line => line.StartsWith("* ")).ToArray();

    /// <summary>
    /// The second space-separated token of a moon line is the bare moon name, e.g. "* Rend
    /// &lt;size..." gives "Rend".
    /// </summary>
    private static string[] Order(Terminal terminal) => MoonLines(terminal).Select(line => line.Split(' ')[1]).ToArray();

    /// <summary>
    /// Returns null when the key is absent, so a cleared save (null) is told apart from a saved
    /// list.
    /// </summary>
    private static List<int> Saved() => ES3.KeyExists(SaveKey, SaveName) ? ES3.Load<List<int>>(SaveKey, SaveName) : null;

    /// <summary>
    /// Enumerable.Last throws when no message with that name was sent, so a missing send fails the
    /// test here.
    /// </summary>
    private static SentMessage Sent(string name) => NetworkManager.Singleton.CustomMessagingManager.Outbox.Last(message => message.Name == name);

    /// <summary>
    /// Splits the payload into 4-byte integers in BitConverter's byte order, dropping any trailing
    /// partial int; the sync payload is a count and then the ids, e.g. {1, 3} for the single
    /// unlocked id 3.
    /// </summary>
    private static int[] Ints(SentMessage message)
        => Enumerable.Range(0, message.Data.Length / 4).Select(i => BitConverter.ToInt32(message.Data, i * 4)).ToArray();

    [Fact]
    public void MoonsCatalogueGainsPricesRiskWeatherColourAndSorts()
    {
        var terminal = Build(Moons);
        var levels = StartOfRound.Instance.levels;
        // The LethalLevelLoader route price of 900 for Titan takes precedence over the node's 700
        // in both the shown price and the cost sort.
        PatchedContent.ExtendedLevels.Add(new ExtendedLevel { SelectableLevel = levels[2], RoutePrice = 900 });
        // The weather colour becomes hex: 0.2, 0.4 and 1 times 255 give 33, 66 and FF, hence the
        // tag #3366FF around "Rainy".
        WeatherManager.CurrentWeathers[levels[0]] = new Weather { Name = "Rainy", Color = new Color(0.2f, 0.4f, 1f) };
        try
        {
            // The sorting header is inserted between the catalogue intro's blank line and the
            // first moon line.
            Assert.Contains("catalogue.\n\nMoon sorting: <color=#D0D0D0>OFF</color>  (sort off / sort cost / sort risk)\n* Experimentation",
                terminal.TextPostProcess(MoonsText, null));
            Assert.Equal(new[]
            {
                "* Experimentation (<color=#3366FF>Rainy</color>)  <size=80%>[<color=#70FF70>$60</color> | <color=#FFE45E>Risk: B</color>]</size>",
                "* Assurance  <size=80%>[<color=#70FF70>$0</color> | <color=#70FF70>Risk: D</color>]</size>",
                "* Titan  <size=80%>[<color=#70FF70>$900</color> | <color=#FFE45E>Risk: B+</color>]</size>",
                "* Rend  <size=80%>[<color=#70FF70>$550</color> | <color=#FF6262>Risk: S</color>]</size>"
            }, MoonLines(terminal));

            Setting(Sorting).BoxedValue = "cost";
            Assert.Contains("Moon sorting: <color=#70FF70>COST</color>", terminal.TextPostProcess(MoonsText, null));
            // Cost order traced: Assurance 0, Experimentation 60, Rend 550, Titan 900.
            Assert.Equal(new[] { "Assurance", "Experimentation", "Rend", "Titan" }, Order(terminal));
            Setting(Sorting).BoxedValue = "risk";
            // Risk order is D, then B before B+, then S, so Titan (B+) now comes ahead of Rend
            // (S).
            Assert.Equal(new[] { "Assurance", "Experimentation", "Titan", "Rend" }, Order(terminal));
        }
        finally
        {
            Setting(Sorting).BoxedValue = "off";
            PatchedContent.ExtendedLevels.Clear();
            WeatherManager.CurrentWeathers.Clear();
        }
    }

    [Fact]
    public void RiskRanksAndColoursPlainTextAndSingleLines()
    {
        // Seven moons covering Safe, the C grades with plus and minus, SS and the unknown label X.
        var terminal = Build(("5 Embrion", "Safe", 150), ("7 Dine", "SS", 600), ("68 Artifice", "X", 1500), ("61 March", "C", 0),
            ("56 Vow", "C+", 0), ("20 Adamance", "C", 80), ("21 Offense", "C-", 0));
        const string text = "* Embrion\n* Dine\n* Artifice\n* March\n* Vow (Foggy)\n* Adamance\n* Offense\n";
        WeatherManager.CurrentWeathers[StartOfRound.Instance.levels[4]] = new Weather { Name = "Foggy", Color = new Color(1f, 0f, 0f) };
        try
        {
            Setting(Sorting).BoxedValue = "risk";
            var lines = MoonLines(terminal, text);
            // Safe sorts first and the unknown X last; the two C moons keep March ahead of
            // Adamance, and C- and C+ sit on either side of them.
            Assert.Equal(new[] { "Embrion", "Offense", "March", "Adamance", "Vow", "Dine", "Artifice" }, lines.Select(line => line.Split(' ')[1]));
            Assert.Contains("<color=#70FF70>Risk: Safe</color>", lines[0]);
            Assert.Contains("<color=#65E8FF>Risk: C-</color>", lines[1]);
            Assert.Contains("<color=#FF62E6>Risk: SS</color>", lines[5]);
            Assert.Contains("<color=#D0D0D0>Risk: X</color>", lines[6]);
            // Vow, level 4, gets its "(Foggy)" coloured from the weather entry even though the
            // input had it plain.
            Assert.StartsWith("* Vow (<color=#FF0000>Foggy</color>)", lines[4]);

            // With colours off, every colour tag goes while the size tag, prices, risk and sorting
            // header stay.
            Setting(Colors).BoxedValue = false;
            var plain = terminal.TextPostProcess(text, null);
            Assert.DoesNotContain("<color", plain);
            Assert.StartsWith("Moon sorting: RISK  (sort off / sort cost / sort risk)\n* Embrion  <size=80%>[$150 | Risk: Safe]</size>\n", plain);
            Assert.Contains("* Vow (Foggy)  <size=80%>[$0 | Risk: C+]</size>", plain);

            // A text with only a single moon line is returned exactly as given, with no header and
            // no prices.
            Assert.Equal("Moons:\n* Vow\n\n", terminal.TextPostProcess("Moons:\n* Vow\n\n", null));
        }
        finally
        {
            Setting(Sorting).BoxedValue = "off";
            Setting(Colors).BoxedValue = true;
            WeatherManager.CurrentWeathers.Clear();
        }
    }

    [Fact]
    public void SortCommandsAnswerAndSaveTheMode()
    {
        var terminal = Build(Moons);
        try
        {
            // A bare "sort" only reports the mode; this first check also shows that the earlier
            // "SORT RISK" on screen was not executed.
            Assert.Contains("Current moon sorting: OFF", Type(terminal, "sort").displayText);
            // Changing the mode returns a node that clears the screen, updates the setting, and
            // writes it to the config file on disk.
            var node = Type(terminal, "sort cost");
            Assert.True(node.clearPreviousText);
            Assert.StartsWith("\nMoon sorting changed to: COST\n", node.displayText);
            Assert.Equal("cost", Setting(Sorting).BoxedValue);
            Assert.Contains("Moon sorting mode = cost", File.ReadAllText(Host.ConfigFile));
            // Case, leading spaces and a preceding word are tolerated: " MOONS  Sort risk" still
            // switches to RISK.
            Assert.StartsWith("\nMoon sorting changed to: RISK\n", Type(terminal, " MOONS  Sort risk").displayText);
            Assert.Contains("Moon sorting mode = risk", File.ReadAllText(Host.ConfigFile));
            Assert.Contains("Current moon sorting: RISK", Type(terminal, "sort").displayText);
            // An unknown mode is not handled and no node is found, so the result is null.
            Assert.Null(Type(terminal, "sort price"));
            // Other commands are untouched: "route rend" still resolves to Rend's own node.
            Assert.Same(Route(terminal, 3), Type(terminal, "route rend"));
        }
        finally
        {
            Setting(Sorting).BoxedValue = "off";
        }
    }

    // SCP-999's EnemyType (named so that only its prefab's SCP999AI component identifies it), another enemy, two
    // inside AI nodes; a new day (StartGame) so no purchase was made this route.
    private static EnemyType Scp999()
    {
        var prefab = new GameObject("SCP999");
        FrameDriver.MarkAsPrefab(prefab);
        prefab.AddComponent<NetworkObject>();
        prefab.AddComponent<SCP999AI>();
        var other = ScriptableObject.CreateInstance<EnemyType>();
        other.enemyName = "Blob";
        other.enemyPrefab = new GameObject("Blob");
        var type = ScriptableObject.CreateInstance<EnemyType>();
        type.enemyName = "Friendly slime";
        type.enemyPrefab = prefab;
        // Two inside AI nodes; the purchase test expects the spawn at the first one, (5, 0, 5).
        RoundManager.Instance.insideAINodes = new[] { new Vector3(5f, 0f, 5f), new Vector3(9f, 0f, 9f) }
            .Select(position => new GameObject("AINode") { transform = { position = position } }).ToArray();
        // StartGame begins a new day, which is what clears the once-per-route purchase in the
        // tests that follow.
        StartOfRound.Instance.StartGame();
        return type;
    }

    [Fact]
    public void BuyScp999SpawnsItInsideOncePerRoute()
    {
        var terminal = Build(Moons);
        Scp999();
        // The store's [buyableItemsList] placeholder gains an SCP-999 line at $250.
        Assert.Contains("* SCP-999  //  Price: $250\n", terminal.TextPostProcess("Store\n[buyableItemsList]\n", null));

        // Purchases are refused while the ship is in orbit, and no credits are taken.
        StartOfRound.Instance.inShipPhase = true;
        Assert.Contains("only be purchased after landing", Type(terminal, "buy scp999").displayText);
        StartOfRound.Instance.inShipPhase = false;
        Assert.Equal(1000, terminal.groupCredits);

        Assert.Contains("SCP-999 purchased and spawned inside.", Type(terminal, "buy scp999").displayText);
        Assert.Equal(750, terminal.groupCredits);
        // One credit sync is sent, carrying the new balance of 750.
        Assert.Equal(new[] { 750 }, terminal.SyncedCredits);
        var spawned = Assert.Single(RoundManager.Instance.SpawnedEnemies);
        Assert.IsType<SCP999AI>(spawned);
        Assert.Equal(new Vector3(5f, 0f, 5f), spawned.transform.position);

        // The second purchase on the same route fails, even spelled "scp 999", and neither the
        // credits nor the enemy count change.
        Assert.Contains("purchase failed", Type(terminal, "buy scp 999").displayText);
        Assert.Equal(750, terminal.groupCredits);
        Assert.Single(RoundManager.Instance.SpawnedEnemies);
    }

    [Fact]
    public void Scp999RouteResetCreditsClientRequestAndMissingType()
    {
        var terminal = Build(Moons);
        var type = Scp999();
        // A bare "scp999" without "buy" also purchases, taking credits from 1000 to 750.
        Assert.Contains("purchased", Type(terminal, "scp999").displayText);
        StartOfRound.Instance.StartGame();
        terminal.groupCredits = 249;
        // 249 credits is one short of 250 and fails; with 500 the purchase leaves 250.
        Assert.Contains("purchase failed", Type(terminal, "buy scp999").displayText);
        terminal.groupCredits = 500;
        Assert.Contains("purchased", Type(terminal, "buy scp999").displayText);
        Assert.Equal(250, terminal.groupCredits);

        StartOfRound.Instance.StartGame();
        // As client 1, the command sends a request addressed to the host (id 0) and leaves the
        // local credits alone.
        NetworkManager.Singleton.IsServer = false;
        NetworkManager.Singleton.LocalClientId = 1;
        Assert.Contains("request sent to the host", Type(terminal, "buy scp999").displayText);
        Assert.Equal(250, terminal.groupCredits);
        var request = Sent("ECF_SCP999_Buy");
        Assert.Equal(0UL, request.TargetClientId);
        NetworkManager.Singleton.IsServer = true;
        NetworkManager.Singleton.LocalClientId = 0;
        // The host then handles the request as coming from client 1: it charges 250 down to 0 and
        // spawns a third enemy.
        Assert.True(NetworkManager.Singleton.CustomMessagingManager.Deliver(request, 1));
        Assert.Equal(0, terminal.groupCredits);
        Assert.Equal(3, RoundManager.Instance.SpawnedEnemies.Count);

        StartOfRound.Instance.StartGame();
        terminal.groupCredits = 1000;
        // With the EnemyType destroyed, nothing can spawn, so the purchase fails, keeps all 1000
        // credits and logs the reason.
        UnityEngine.Object.DestroyImmediate(type);
        Assert.Contains("purchase failed", Type(terminal, "buy scp999").displayText);
        Assert.Equal(1000, terminal.groupCredits);
        Assert.Contains(Host.Log, line => line.EndsWith("BUY SCP999 failed because SCP-999's EnemyType was not loaded."));
    }

    [Fact]
    public void PaidRouteUnlocksSavesAndIsFreeUntilTheRunResets()
    {
        var terminal = Build(Moons);
        try
        {
            // A paid route charges 550 (1000 to 450), saves id 3, and broadcasts the list (null
            // target) as count 1 then id 3.
            terminal.LoadNewNodeIfAffordable(Route(terminal, 3));
            Assert.Equal(450, terminal.groupCredits);
            Assert.Equal(new List<int> { 3 }, Saved());
            var sync = Sent("ECF_MoonRoutes_Sync");
            Assert.Null(sync.TargetClientId);
            Assert.Equal(new[] { 1, 3 }, Ints(sync));

            // Routing again to an unlocked moon is free, but the node's own itemCost stays 550;
            // only the catalogue shows $0.
            terminal.LoadNewNodeIfAffordable(Route(terminal, 3));
            Assert.Equal(450, terminal.groupCredits);
            Assert.Equal(550, Route(terminal, 3).itemCost);
            Assert.Contains("* Rend  <size=80%>[<color=#70FF70>$0</color>", MoonLines(terminal)[3]);

            // Disconnect drops the in-memory unlocks, so the price shows $550 again; a new Build
            // reloads the save, and Rend is free again with credits kept at 1000.
            GameNetworkManager.Instance.Disconnect();
            Assert.Contains("$550", MoonLines(terminal)[3]);
            terminal = Build(Moons);
            Assert.Contains("$0", MoonLines(terminal)[3]);
            terminal.LoadNewNodeIfAffordable(Route(terminal, 3));
            Assert.Equal(1000, terminal.groupCredits);

            // A run reset with the default setting deletes the key, broadcasts an empty list
            // (count 0), and makes the route cost 550 once more.
            GameNetworkManager.Instance.ResetSavedGameValues();
            Assert.Null(Saved());
            Assert.Equal(new[] { 0 }, Ints(Sent("ECF_MoonRoutes_Sync")));
            terminal.LoadNewNodeIfAffordable(Route(terminal, 3));
            Assert.Equal(450, terminal.groupCredits);
        }
        finally
        {
            GameNetworkManager.Instance.Disconnect();
            File.Delete(SaveName);
        }
    }

    [Fact]
    public void UnlockRulesAndClientHostMessages()
    {
        var terminal = Build(Moons);
        var manager = NetworkManager.Singleton;
        try
        {
            // With 500 credits, Rend (550) is unaffordable and Assurance costs 0; neither is
            // saved, and only the paid Experimentation route (id 0) is.
            terminal.groupCredits = 500;
            terminal.LoadNewNodeIfAffordable(Route(terminal, 3));
            terminal.LoadNewNodeIfAffordable(Route(terminal, 1));
            Assert.Equal(500, terminal.groupCredits);
            terminal.LoadNewNodeIfAffordable(Route(terminal, 0));
            Assert.Equal(new List<int> { 0 }, Saved());
            var sync = Sent("ECF_MoonRoutes_Sync");

            // With reset-on-run-reset off, the saved list survives ResetSavedGameValues.
            Setting(ResetWithSave).BoxedValue = false;
            GameNetworkManager.Instance.ResetSavedGameValues();
            Assert.Equal(new List<int> { 0 }, Saved());

            // A client: the host's sync message replaces its list; only the host may send it.
            GameNetworkManager.Instance.Disconnect();
            manager.IsServer = false;
            manager.LocalClientId = 1;
            // Once the machine is a client, one frame is enough for it to send a request to the
            // host for the unlocked list.
            FrameDriver.Step();
            var request = Sent("ECF_MoonRoutes_Request");
            Assert.Equal(0UL, request.TargetClientId);
            // A sync from client 2 is ignored (Experimentation still $60); the same message from
            // client 0, the host, is applied ($0).
            Assert.True(manager.CustomMessagingManager.Deliver(sync, 2));
            Assert.Contains("$60", MoonLines(terminal)[0]);
            Assert.True(manager.CustomMessagingManager.Deliver(sync, 0));
            Assert.Contains("$0", MoonLines(terminal)[0]);

            // The client pays for routes; its unlock messages go to the host, which takes only valid routes.
            terminal.groupCredits = 1000;
            // The client still pays for routes itself, then tells the host the new id (2).
            terminal.LoadNewNodeIfAffordable(Route(terminal, 2));
            var unlock = Sent("ECF_MoonRoutes_Unlock");
            Assert.Equal(new[] { 2 }, Ints(unlock));
            // A node tampered with an out-of-range id 99 at cost 10 still produces an unlock
            // message, which the host below must reject.
            Route(terminal, 1).buyRerouteToMoon = 99;
            Route(terminal, 1).itemCost = 10;
            terminal.LoadNewNodeIfAffordable(Route(terminal, 1));
            var invalid = Sent("ECF_MoonRoutes_Unlock");
            Assert.Equal(new List<int> { 0 }, Saved());

            // A fresh host scene; the saved list [0] comes back from the save file.
            terminal = Build(Moons);
            manager = NetworkManager.Singleton;
            // The invalid id 99 is dropped, while the valid id 2 is added and broadcast as count 2
            // followed by 0 and 2.
            manager.CustomMessagingManager.Deliver(invalid, 1);
            Assert.Equal(new List<int> { 0 }, Saved());
            manager.CustomMessagingManager.Deliver(unlock, 1);
            Assert.Equal(new List<int> { 0, 2 }, Saved());
            Assert.Equal(new[] { 2, 0, 2 }, Ints(Sent("ECF_MoonRoutes_Sync")));
            // A client's request is answered with a sync addressed only to that client (1).
            manager.CustomMessagingManager.Deliver(request, 1);
            Assert.Equal(1UL, Sent("ECF_MoonRoutes_Sync").TargetClientId);
        }
        finally
        {
            Setting(ResetWithSave).BoxedValue = true;
            GameNetworkManager.Instance.Disconnect();
            File.Delete(SaveName);
        }
    }
}
