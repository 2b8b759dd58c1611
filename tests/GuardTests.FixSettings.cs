// Jobs F1-F12: the compatibility guards that the [Fixes] settings switch. Each other mod's (or the game's) fault
// happens in its stand-in; the guard the plugin installed handles it, and good input still runs the original.
using BepInEx;
using BepInEx.Bootstrap;
using BetterSprayPaint.Ngo;
using GameNetcodeStuff;
using HarmonyLib;
using LethalCasino.Patches;
using LethalModDataLib.Features;
using MinecraftSpiderMod.Patches;
using ModelReplacement;
using ReservedItemSlotCore.Patches;
using SCP999;
using SnowyLib;
using TMPro;
using UnityEngine;
using Xunit;

namespace EnemyCompatibilityFixes.Tests;

public partial class GuardTests
{
    /// <summary>
    /// Passes only when exactly one log line ends with the text. Several tests trigger the same
    /// fault twice, so a guard that logged on every occurrence would fail here; a guard that never
    /// logged would fail too.
    /// </summary>
    private static bool Logged(string text) => Host.Log.Count(line => line.EndsWith(text)) == 1;

    /// <summary>
    /// Creates a fresh GameObject with the given name, adds T to it and places it. The default
    /// position is the origin.
    /// </summary>
    private static T Make<T>(string name, Vector3 position = default) where T : Component
    {
        var component = new GameObject(name).AddComponent<T>();
        component.transform.position = position;
        return component;
    }

    /// <summary>
    /// Gives the enemy its own eye transform at the given position and returns the same enemy, so
    /// it can wrap a call to Make.
    /// </summary>
    private static T WithEye<T>(T enemy, Vector3 position) where T : EnemyAI
    {
        enemy.eye = new GameObject(enemy.name + "Eye").transform;
        enemy.eye.position = position;
        return enemy;
    }

    // F1: MinecraftSpiderMod's patches applied as the mod applies them.
    [Fact]
    public void SpiderGetsMissingLegTimerAndMinecraftSpiderCleanupFaultIsSwallowed()
    {
        Host.Scene();
        // This Harmony id is the one that UnpatchAll uses below. That call removes only these
        // patches, so the mod's patches do not leak into later tests.
        var mod = new Harmony("SkunkWerx.MinecraftSpiderMod");
        mod.CreateClassProcessor(typeof(SandSpiderAIPatch)).Patch();
        try
        {
            // The mod keeps each spider's timer in a private static dictionary, read here by
            // reflection so the test can seed and inspect it.
            var timers = (Dictionary<SandSpiderAI, float>)AccessTools.Field(typeof(SandSpiderAIPatch), "_timeSinceMovingLegs").GetValue(null);
            var known = Make<SandSpiderAI>("Known");
            var unknown = Make<SandSpiderAI>("Unknown");
            // Only the known spider gets a seeded timer. The unknown one has no entry, which is
            // the case the guard must fill in.
            timers[known] = 2f;
            // Errors from earlier tests are cleared so the empty check below covers only this
            // frame.
            FrameDriver.Errors.Clear();
            FrameDriver.Step(0.5f);
            Assert.Empty(FrameDriver.Errors);
            // The seeded timer just advances by the step: 2 + 0.5 = 2.5.
            Assert.Equal(2.5f, timers[known]);
            // The missing entry was created during the frame; its value lands in this range rather
            // than equalling the 0.5 s step.
            Assert.InRange(timers[unknown], 0.6f, 1.4f);

            // Killing a spider that has a timer removes its entry without any fault.
            known.KillEnemy();
            Assert.False(timers.ContainsKey(known));
            // These spiders never ran a frame, so they have no timer entry and their cleanup hits
            // the mod's fault. Both must still die, and the message is logged once for the pair.
            var neverUpdated = new[] { Make<SandSpiderAI>("New1"), Make<SandSpiderAI>("New2") };
            foreach (var spider in neverUpdated) spider.KillEnemy();
            Assert.All(neverUpdated, spider => Assert.True(spider.isEnemyDead));
            Assert.True(Logged("Ignored invalid MinecraftSpiderMod cleanup data while a spider was being removed."));
        }
        finally
        {
            mod.UnpatchAll(mod.Id);
        }
    }

    // F2.
    [Fact]
    public void Scp999TargetingFaultAnswersFalseAndMissingFeedTriggerIsIgnored()
    {
        Host.Scene();
        // Builds a round so that RoundManager.Instance and its spawned-enemy list exist.
        Scene.Round(1);
        var scp = WithEye(Make<SCP999AI>("SCP-999"), Vector3.zero);
        var bug = WithEye(Make<HoarderBugAI>("Bug"), new Vector3(5f, 0f, 0f));
        var enemies = RoundManager.Instance.SpawnedEnemies;
        enemies.AddRange(new EnemyAI[] { scp, bug });
        // With only the SCP and a bug 5 units away, targeting succeeds normally.
        Assert.True(scp.TargetClosestEnemy());
        // The blob is made without WithEye and inserted between the two, so the enemy loop meets
        // it before the bug.
        enemies.Insert(1, Make<BlobAI>("Incomplete"));
        // Both calls answer false instead of throwing; the second one checks that the message is
        // not logged again.
        Assert.False(scp.TargetClosestEnemy());
        Assert.False(scp.TargetClosestEnemy());
        Assert.True(Logged("Ignored invalid enemy data while SCP-999 was selecting a target."));

        // The collider is a child of the SCP and starts disabled, so a true result shows the
        // original code found and enabled it.
        var trigger = Make<BoxCollider>("FeedTrigger");
        trigger.transform.SetParent(scp.transform, false);
        trigger.enabled = false;
        scp.SetFeedTrigger(true);
        Assert.True(trigger.enabled);
        // This SCP has no child collider. Both the enable and the disable call must return
        // quietly, with one log line between them.
        var noTrigger = Make<SCP999AI>("SCP-999 without trigger");
        noTrigger.SetFeedTrigger(true);
        noTrigger.SetFeedTrigger(false);
        Assert.True(Logged("Ignored SCP-999's missing feed trigger instead of repeating the exception every frame."));
    }

    // F3.
    [Fact]
    public void ModelReplacementSlotOverflowClearsHeldItemButLeavesBeltBag()
    {
        Host.Scene();
        // The player is placed off the origin so the first assertion proves the item was actually
        // moved to the player.
        var player = Make<PlayerControllerB>("Player", new Vector3(1f, 2f, 3f));
        var body = player.gameObject.AddComponent<BodyReplacementBase>();
        body.controller = player;
        var flashlight = Make<GrabbableObject>("Flashlight");
        player.ItemSlots[0] = body.heldItem = flashlight;
        body.UpdateItemTransform();
        Assert.Equal(player.transform.position, flashlight.transform.position);

        // The slot index is far past the four-slot inventory. The guard clears the held item and
        // reports both numbers.
        player.currentItemSlot = 50;
        body.UpdateItemTransform();
        Assert.Null(body.heldItem);
        Assert.True(Logged("Prevented ModelReplacementAPI item-slot overflow (slot 50, inventory size 4)."));

        // A belt bag at the same bad slot is left to the original code, which still throws, and
        // the guard does not clear it.
        var bag = Make<BeltBagItem>("BeltBag");
        body.heldItem = bag;
        Assert.Throws<IndexOutOfRangeException>(body.UpdateItemTransform);
        Assert.Same(bag, body.heldItem);
    }

    // F4.
    [Fact]
    public void ModDataRegistrationSkipsPluginsWithoutInstanceAndRegistersEachTypeOfTheOthers()
    {
        Host.Scene();
        // This plugin entry has metadata but no Instance, which is the case the registration must
        // skip.
        Chainloader.PluginInfos["test.unloaded"] = new PluginInfo { Metadata = new BepInPlugin("test.unloaded", "Unloaded", "1.0.0") };
        // The collector's list is static; it is cleared so only this call's entries are compared.
        ModDataAttributeCollector.Registered.Clear();
        try
        {
            ModDataAttributeCollector.RegisterModDataAttributes();
            // One entry per type in the plugin's assembly, in GetTypes order, each written as
            // GUID, slash and full type name. Assert.Equal compares the sequences in order.
            var expected = typeof(Plugin).Assembly.GetTypes().Select(type => Plugin.PluginGuid + "/" + type.FullName);
            Assert.Equal(expected, ModDataAttributeCollector.Registered.Where(entry => entry.StartsWith(Plugin.PluginGuid + "/")));
            Assert.DoesNotContain(ModDataAttributeCollector.Registered, entry => entry.StartsWith("test.unloaded/"));
            Assert.Contains(Host.Log, line => line.Contains("unloaded plugin instance(s) during LethalModDataLib registration."));
        }
        finally
        {
            // The fake plugin entry is removed so later tests see the normal plugin table.
            Chainloader.PluginInfos.Remove("test.unloaded");
        }
    }

    // F5.
    [Fact]
    public void LethalCasinoObsoleteMenuCheckIsSkipped()
    {
        Host.Scene();
        // There are no asserts; the test passes as long as StartPatch returns without throwing.
        MenuManagerPatch.StartPatch();
    }

    // F6.
    [Fact]
    public void LethalCasinoHoverSlotFaultsAreSwallowed()
    {
        Host.Scene();
        var player = Make<PlayerControllerB>("Player");
        player.cursorTip = Make<TextMeshProUGUI>("CursorTip");
        var scrap = Make<GrabbableObject>("Scrap");
        // A valid item in the current slot gets the bet tip with its value, so 40 shows as "Bet:
        // $40".
        scrap.scrapValue = 40;
        player.ItemSlots[0] = scrap;
        PlayerControllerBPatch.ShowScrapValueHoverTip(player);
        Assert.Equal("Bet: $40", player.cursorTip.text);

        // The tip is reset to a known text so the later check shows both faulty calls left it
        // alone.
        player.cursorTip.text = "Grab";
        player.currentItemSlot = 50;
        PlayerControllerBPatch.ShowScrapValueHoverTip(player);
        // Slot 1 is in range but holds nothing; this is the second fault the guard swallows, and
        // it is still logged only once.
        player.currentItemSlot = 1;
        PlayerControllerBPatch.ShowScrapValueHoverTip(player);
        Assert.Equal("Grab", player.cursorTip.text);
        Assert.True(Logged("Suppressed LethalCasino's invalid scrap-hover slot exception; normal interaction remains available."));
    }

    // F7.
    [Fact]
    public void OccludeAudioThatThrowsIsDisabled()
    {
        Host.Scene();
        var working = Make<OccludeAudio>("Working");
        // Only this component gets an AudioSource; the two others lack one and fault on each
        // frame.
        working.thisAudio = working.gameObject.AddComponent<AudioSource>();
        working.thisAudio.volume = 0.2f;
        var broken = new[] { Make<OccludeAudio>("Broken1"), Make<OccludeAudio>("Broken2") };
        FrameDriver.Errors.Clear();
        // Two frames are run so a component that was not disabled after the first fault would
        // fault again.
        FrameDriver.Run(2);
        Assert.Empty(FrameDriver.Errors);
        Assert.True(working.enabled);
        // The working component's volume moves from 0.2 to 1 after the frames, so the original
        // code still ran for it.
        Assert.Equal(1f, working.thisAudio.volume);
        Assert.All(broken, audio => Assert.False(audio.enabled));
        Assert.True(Logged("Disabled a broken OccludeAudio component that was throwing every frame."));
    }

    // F8.
    [Fact]
    public void ReservedItemGrabAnimationFaultIsSwallowed()
    {
        Host.Scene();
        var holder = Make<PlayerControllerB>("Holder");
        var emptyHanded = Make<PlayerControllerB>("EmptyHanded");
        holder.playerBodyAnimator = holder.gameObject.AddComponent<Animator>();
        emptyHanded.playerBodyAnimator = emptyHanded.gameObject.AddComponent<Animator>();
        holder.currentlyHeldObjectServer = Make<GrabbableObject>("Key");
        holder.currentlyHeldObjectServer.itemProperties = ScriptableObject.CreateInstance<Item>();
        holder.currentlyHeldObjectServer.itemProperties.grabAnim = "HoldKey";
        // The holder's item names an animator bool, and the postfix sets it to true.
        PlayerPatcher.GrabReservedItemClientRpcPostfix(holder);
        Assert.True(holder.playerBodyAnimator.GetBool("HoldKey"));
        // The empty-handed player has no held object. The call is repeated to check for a single
        // log line.
        PlayerPatcher.GrabReservedItemClientRpcPostfix(emptyHanded);
        PlayerPatcher.GrabReservedItemClientRpcPostfix(emptyHanded);
        Assert.True(Logged("Suppressed an invalid reserved-item grab animation call from LethalThings."));
    }

    // F9.
    [Fact]
    public void BetterSprayPaintOrphanDisabledActiveSlotAnsweredAndPaintSizeKeptLocally()
    {
        Host.Scene();
        var player = Make<PlayerControllerB>("Player");
        var playerExtension = player.gameObject.AddComponent<PlayerNetExt>();
        // These extensions have no SprayPaintItem beside them, so their item is missing from the
        // start.
        var orphans = new[] { Make<SprayPaintItemNetExt>("Orphan1"), Make<SprayPaintItemNetExt>("Orphan2") };
        var held = Make<SprayPaintItem>("Held").gameObject.AddComponent<SprayPaintItemNetExt>();
        var loose = Make<SprayPaintItem>("Loose").gameObject.AddComponent<SprayPaintItemNetExt>();
        held.GetComponent<SprayPaintItem>().playerHeldBy = player;
        player.currentlyHeldObjectServer = held.GetComponent<SprayPaintItem>();
        // The holder's current slot is out of range, which is the active-slot case the guard
        // answers.
        player.currentItemSlot = 50;
        // Equals is held for all the frames below, which keeps growing the held can's paint size.
        Input.SetKey(KeyCode.Equals, true);
        FrameDriver.Errors.Clear();
        // Two frames of 0.25 s take the held can from 1 to 1.5, while the loose can stays at 1.
        FrameDriver.Run(2, 0.25f);
        Assert.Empty(FrameDriver.Errors);
        Assert.All(orphans, orphan => Assert.False(orphan.enabled));
        Assert.True(held.enabled && loose.enabled);
        Assert.True(Logged("Disabled an orphaned Better Spray Paint network extension after its item disappeared."));
        Assert.Equal(1.5f, held.PaintSize);
        Assert.Equal(1f, loose.PaintSize);
        // Five more one-second frames would go past 5, so the size stops at 5.
        FrameDriver.Run(5, 1f);
        Assert.Equal(5f, held.PaintSize);
        // A value below the floor reads back as 0.1.
        loose.PaintSize = 0.01f;
        Assert.Equal(0.1f, loose.PaintSize);

        // The loose can now fills the valid active slot 1 and the held can leaves the player's
        // hand, so InActiveSlot flips between the two.
        player.currentlyHeldObjectServer = null;
        player.currentItemSlot = 1;
        player.ItemSlots[1] = loose.GetComponent<SprayPaintItem>();
        loose.GetComponent<SprayPaintItem>().playerHeldBy = player;
        Assert.True(loose.InActiveSlot);
        Assert.False(held.InActiveSlot);
        // A server request for size 3 does not overwrite the size that was kept locally, so the
        // loose can stays at 0.1.
        playerExtension.SetPaintSizeServerRpc(3f);
        Assert.Equal(0.1f, loose.PaintSize);
    }

    // F10.
    [Fact]
    public void InvalidInventorySlotIndicesAreCorrectedIgnoredOrGivenHudRoom()
    {
        Host.Scene();
        Scene.Round(1);
        var player = StartOfRound.Instance.allPlayerScripts[0];
        var hud = HUDManager.Instance;
        var (icons, frames) = (hud.itemSlotIcons, hud.itemSlotIconFrames);
        player.ItemSlots = new GrabbableObject[6];
        player.ItemSlots[0] = Make<GrabbableObject>("Shovel");
        Assert.Equal(1, player.FirstEmptyItemSlot());
        player.currentItemSlot = 9;
        Assert.Equal(1, player.FirstEmptyItemSlot());
        Assert.Equal(9, player.currentItemSlot);

        player.currentItemSlot = 0;
        player.SwitchToItemSlot(1);
        Assert.True(frames[1].enabled && !frames[0].enabled);
        player.SwitchToItemSlot(7);
        player.SwitchToItemSlot(-1);
        Assert.Equal(1, player.currentItemSlot);
        player.SwitchToItemSlot(5);
        Assert.Equal(5, player.currentItemSlot);
        Assert.True(frames[3].enabled && !frames[1].enabled);
        Assert.Same(icons, hud.itemSlotIcons);
        Assert.Same(frames, hud.itemSlotIconFrames);
    }

    // F11.
    [Fact]
    public void TerminalObjectWithoutRadarObjectOrMapCameraIsSkipped()
    {
        Host.Scene();
        var round = Scene.Round(1);
        round.mapScreen = Make<ManualCameraRenderer>("MapScreen");
        round.mapScreen.mapCamera = Make<Camera>("MapCamera", new Vector3(0f, 100f, 0f));
        var door = Make<TerminalAccessibleObject>("Door");
        door.mapRadarObject = new GameObject("DoorRadar");
        Make<TerminalAccessibleObject>("DoorWithoutRadar");
        FrameDriver.Errors.Clear();
        FrameDriver.Step();
        Assert.Equal(new Vector3(0f, 100f, 0f), door.mapRadarObject.transform.position);

        round.mapScreen.mapCamera = null;
        door.mapRadarObject.transform.position = Vector3.zero;
        FrameDriver.Step();
        Assert.Equal(Vector3.zero, door.mapRadarObject.transform.position);
        Assert.Empty(FrameDriver.Errors);
    }

    // F12.
    [Fact]
    public void HoarderBugDropsDestroyedItemsAndWaitsWhileTheRoundIsNotReady()
    {
        Host.Scene();
        Scene.Round(1);
        var items = HoarderBugAI.HoarderBugItems;
        items.Clear();
        var bug = WithEye(Make<HoarderBugAI>("HoarderBug"), Vector3.zero);
        var gone = new HoarderBugItem { itemGrabbableObject = Make<GrabbableObject>("Gone", Vector3.right) };
        var kept = new HoarderBugItem { itemGrabbableObject = Make<GrabbableObject>("Kept", 2f * Vector3.right) };
        items.AddRange(new[] { gone, kept });
        Assert.Same(gone, bug.CheckLineOfSightForItem());
        UnityEngine.Object.Destroy(gone.itemGrabbableObject.gameObject);
        Assert.Same(kept, bug.CheckLineOfSightForItem());
        Assert.Equal(new[] { kept }, items);

        Assert.Null(Make<HoarderBugAI>("HoarderBugWithoutEye").CheckLineOfSightForItem());
        items.Clear();
    }
}
