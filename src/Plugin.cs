/*
 * Runs as a BepInEx plugin that binds a large set of configuration entries and uses Harmony to
 * patch the game and many optional mods, handing each patch's work to a separate guard or patch
 * class. Awake removes obsolete config keys, binds every setting and installs the patches that
 * must exist before play. Start installs further patches against other mods' types, each wrapped
 * so that one failure is logged and skipped. Optional mods are located by full type name across
 * all loaded assemblies, and a type or method that is not found skips that patch. Update and
 * LateUpdate forward every frame to static helper classes, and Update also retries a one-time edit
 * of another plugin's config until it reports success. Every patch shares one Harmony instance
 * keyed by the plugin GUID, and OnDestroy removes all of them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;

namespace EnemyCompatibilityFixes
{
    /// <summary>
    /// The soft dependencies make BepInEx load this plugin after each listed plugin when that
    /// plugin is installed, while still letting this one load when any of them is absent. For that
    /// reason every type lookup below must tolerate a null result rather than assume the mod is
    /// present.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("SkunkWerx.MinecraftSpiderMod", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("ProjectSCP.SCP999", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("Snowlance.SnowyLib", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("meow.ModelReplacementAPI", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("MaxWasUnavailable.LethalModDataLib", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("mrgrm7.LethalCasino", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("ScienceBird.UniversalRadar", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id, so every patch applied through _harmony is tagged
        /// with this string and OnDestroy's UnpatchSelf removes exactly those patches and no
        /// others.
        /// </summary>
        public const string PluginGuid = "enemycompatibilityfixes.plugin";
        public const string PluginName = "Enemy Compatibility Fixes";
        /// <summary>
        /// Written into the "Installed version" config entry at each load, so the file always shows
        /// the build that is actually running.
        /// </summary>
        public const string PluginVersion = "2.0.30";

        /// <summary>
        /// Created once in Awake and shared by every Patch call in this class, including the ones
        /// installed later from Start.
        /// </summary>
        private Harmony _harmony;
        /// <summary>
        /// Each ConfigEntry below stays null until BindFixSettings or BindGameplaySettings runs in
        /// Awake. Many are handed as objects to patch classes, so those classes can read the
        /// setting at the moment a patch runs instead of only at install time.
        /// </summary>
        private ConfigEntry<bool> _fixMinecraftSpider;
        private ConfigEntry<bool> _guardScp999Targeting;
        private ConfigEntry<bool> _fixModelReplacementSlots;
        private ConfigEntry<bool> _fixModDataRegistration;
        private ConfigEntry<bool> _fixLethalCasinoMenu;
        private ConfigEntry<bool> _fixLethalCasinoHover;
        private ConfigEntry<bool> _fixOccludedAudio;
        private ConfigEntry<bool> _guardReservedItemAnimations;
        private ConfigEntry<bool> _guardHerobrineSpeedState;
        private ConfigEntry<bool> _guardScaryTargeting;
        private ConfigEntry<float> _scaryAttackCooldown;
        private ConfigEntry<bool> _guardBetterSprayPaint;
        private ConfigEntry<bool> _guardInvalidInventorySlots;
        private ConfigEntry<bool> _guardTerminalObjects;
        private ConfigEntry<bool> _guardHoarderBugItems;
        private ConfigEntry<bool> _fixEmergencyDiceMappings;
        private ConfigEntry<bool> _guardSurfacedNemoNavMesh;
        private ConfigEntry<bool> _enableMimicsOnCustomInteriors;
        private ConfigEntry<bool> _addMimicDoorFrames;
        private ConfigEntry<bool> _boostMimicSpawnCount;
        private ConfigEntry<bool> _hostOnlyHoarderItemUse;
        private ConfigEntry<bool> _keepFeioparOutside;
        private ConfigEntry<bool> _disableSurfacedSeamines;
        private ConfigEntry<string> _seamineInteriorBlocklist;
        private ConfigEntry<bool> _limitReflectionProbes;
        private ConfigEntry<int> _maxRealtimeReflectionProbes;
        private ConfigEntry<bool> _protectHeavyRadarMoons;
        /// <summary>
        /// Parsed in ApplyUniversalRadarSafety, where it is split on commas, trimmed, and each name
        /// is matched exactly against keys in the radar plugin's config.
        /// </summary>
        private ConfigEntry<string> _heavyRadarMoonBlocklist;
        /// <summary>
        /// Becomes true once ApplyUniversalRadarSafety reports success. From then on Update stops
        /// calling it for the rest of the session.
        /// </summary>
        private bool _radarSafetyApplied;
        /// <summary>
        /// Realtime timestamp before which Update will not retry the radar adjustment. It starts at
        /// 0, so the first frame on which the other conditions hold makes an attempt immediately.
        /// </summary>
        private float _nextRadarSafetyCheck;
        private ConfigEntry<bool> _rebalanceHerobrine;
        private ConfigEntry<int> _herobrineDamage;
        private ConfigEntry<bool> _herobrineVanishAfterAttack;
        private ConfigEntry<float> _herobrineCooldown;
        private ConfigEntry<bool> _rebalanceFootball;
        private ConfigEntry<int> _footballFailureDamage;
        private ConfigEntry<float> _footballFailureCooldown;
        private ConfigEntry<bool> _rebalanceUrchins;
        private ConfigEntry<int> _urchinMaxCount;
        private ConfigEntry<int> _urchinSpawnPercent;
        private ConfigEntry<bool> _disableUrchinSplitting;
        private ConfigEntry<bool> _killableOpenJester;
        private ConfigEntry<bool> _boomboxCalmsJester;
        private ConfigEntry<float> _jesterBoomboxRadius;
        private ConfigEntry<float> _jesterBoomboxCalmTime;
        private ConfigEntry<bool> _enableRevives;
        private ConfigEntry<int> _revivesPerPlayer;
        private ConfigEntry<float> _reviveWindow;
        private ConfigEntry<float> _reviveHoldTime;
        private ConfigEntry<KeyboardShortcut> _reviveKey;
        private ConfigEntry<int> _reviveHealth;
        private ConfigEntry<bool> _requireBodyInShip;
        private ConfigEntry<bool> _confirmBodyTeleport;
        private ConfigEntry<bool> _resetPoltergeistAfterRevive;
        private ConfigEntry<bool> _showGhostEnemyHealth;
        private ConfigEntry<bool> _restoreMaskedBodies;
        private ConfigEntry<bool> _fixHerobrineDroppedItems;
        private ConfigEntry<bool> _enableScp999Purchase;
        private ConfigEntry<int> _scp999Price;
        private ConfigEntry<bool> _enablePermanentMoonUnlocks;
        private ConfigEntry<bool> _resetMoonUnlocksWithSave;
        private ConfigEntry<bool> _enableDaySpeed;
        private ConfigEntry<float> _daySpeedMultiplier;
        private ConfigEntry<bool> _scaleDayByInteriorSize;
        private ConfigEntry<float> _interiorDayBonusPercent;
        private ConfigEntry<float> _maximumInteriorDayMultiplier;
        private ConfigEntry<bool> _restoreSpectatorHud;
        private ConfigEntry<bool> _capProfitQuota;
        private ConfigEntry<int> _maximumProfitQuota;
        private ConfigEntry<bool> _enableDifficultyScrap;
        private ConfigEntry<int> _scrapD;
        private ConfigEntry<int> _scrapC;
        private ConfigEntry<int> _scrapB;
        private ConfigEntry<int> _scrapA;
        private ConfigEntry<int> _scrapS;
        private ConfigEntry<int> _scrapSS;
        private ConfigEntry<int> _scrapUnknown;
        private ConfigEntry<bool> _showMoonPrices;
        private ConfigEntry<string> _moonSortingMode;
        private ConfigEntry<bool> _showMoonDifficulty;
        private ConfigEntry<bool> _colorMoonDetails;
        private ConfigEntry<bool> _compensateEnemySchedule;
        private ConfigEntry<float> _enemyScheduleMultiplier;
        private ConfigEntry<int> _minimumInsideEnemies;
        private ConfigEntry<int> _minimumOutsideEnemies;
        private ConfigEntry<bool> _showShipScanNode;
        private ConfigEntry<bool> _showMainEntranceScanNode;
        private ConfigEntry<int> _navigationScanRange;
        private ConfigEntry<float> _navigationScanViewAngle;
        private ConfigEntry<float> _navigationScanDuration;
        private ConfigEntry<bool> _compressInteriorWeights;
        private ConfigEntry<int> _interiorWeightExponent;
        private ConfigEntry<int> _minecraftInteriorWeightPercent;
        private ConfigEntry<bool> _enableTextureClarity;
        private ConfigEntry<int> _textureMipmapLimit;
        private ConfigEntry<bool> _enableTextureStreaming;
        private ConfigEntry<bool> _forceAnisotropicFiltering;
        private ConfigEntry<bool> _disableMotionBlur;
        private ConfigEntry<string> _blockedRemnantsItems;
        private ConfigEntry<string> _blockedWorldScrapItems;
        private ConfigEntry<string> _beltBagAllowedItems;
        private ConfigEntry<bool> _repairStalledLateJoins;
        private ConfigEntry<KeyboardShortcut> _maskedPossessionKey;
        private ConfigEntry<KeyboardShortcut> _maskedEmoteKey;
        private ConfigEntry<float> _maskedWalkSpeed;
        private ConfigEntry<float> _maskedSprintSpeed;
        private ConfigEntry<bool> _rebalanceSmile;
        private ConfigEntry<float> _smileSpeedPercent;
        private ConfigEntry<float> _smileVisibleDistance;
        private ConfigEntry<bool> _hazardKillDiceEnemies;
        private ConfigEntry<string> _hazardKillDiceEnemyNames;
        private ConfigEntry<int> _hazardKillDiceEnemyHealth;
        /// <summary>
        /// Bound last in BindGameplaySettings and overwritten with PluginVersion whenever the
        /// stored text differs.
        /// </summary>
        private ConfigEntry<string> _installedVersion;

        /// <summary>
        /// Runs every frame and calls the static per-feature Update methods in a fixed order, then
        /// handles the throttled radar config edit. These helpers are called regardless of their
        /// own settings. Their Initialize calls happen in Awake, which Unity runs before any
        /// Update, so they are configured by the time they are first polled.
        /// </summary>
        private void Update()
        {
            TextureClarityPatch.Update();
            MotionBlurPatch.Update();
            ReflectionProbeGuard.Update();
            MoonUnlockPatch.Update();
            ReviveSystem.Update();
            MaskedBodyPatch.Update();
            HerobrineDropRepair.Update();
            Scp999PurchaseSystem.Update();
            UrchinBalancePatch.Update();
            MimicsInteriorPatch.Update();
            SpectatorHudPatch.Update();
            FeioparOutdoorPatch.Update();
            SurfacedHazardFilter.Update();
            MaskedPossessionSystem.Update();
            DiceEnemyHazardBalance.Update();
            LateJoinRepair.Update();
            // The three conditions short-circuit from left to right. The setting must be on, and a
            // still-null entry counts as off. The adjustment must not already have succeeded. At
            // least two real seconds must have passed since the last attempt. realtimeSinceStartup
            // ignores Time.timeScale, so a paused game does not stall the retries.
            if ((_protectHeavyRadarMoons?.Value ?? false) && !_radarSafetyApplied && Time.realtimeSinceStartup >= _nextRadarSafetyCheck)
            {
                // The next slot is reserved before the attempt, so a call that returns false still
                // waits. For example, an attempt at 10.0 s that finds none of the listed moons
                // schedules the next one for 12.0 s.
                _nextRadarSafetyCheck = Time.realtimeSinceStartup + 2f;
                // ApplyUniversalRadarSafety returns true when the radar plugin is absent or when
                // at least one listed moon entry was found, which ends the polling. It returns
                // false only when the plugin is loaded but none of the listed moon keys exist in
                // its config, so the retry continues.
                _radarSafetyApplied = ApplyUniversalRadarSafety();
            }
        }

        /// <summary>
        /// LateUpdate runs after every Update of the frame. Forwarding it lets the possession
        /// system act once all regular per-frame logic, including this plugin's own Update, has
        /// finished.
        /// </summary>
        private void LateUpdate() => MaskedPossessionSystem.LateUpdate();

        /// <summary>
        /// Start runs after this component's Awake. Deferring the late patches to it gives plugins
        /// that load after this one a chance to finish their own Awake before the lookups for their
        /// types and methods.
        /// </summary>
        private void Start() => PatchLateCompatibilityGuards();

        /// <summary>
        /// The order here matters. Legacy keys are removed before binding so obsolete entries are
        /// gone before the new ones are written. Settings are bound before any Value is read.
        /// _harmony must exist before the first Patch call. Only six guards are gated in this
        /// method; the rest are installed by PatchGameplaySettings or deferred to Start.
        /// </summary>
        private void Awake()
        {
            RemoveLegacyConfigEntries();
            BindFixSettings();
            BindGameplaySettings();
            _harmony = new Harmony(PluginGuid);

            // Each gated guard reads its setting once, here. Changing the setting afterwards
            // neither adds nor removes the patch until the next launch.
            if (_fixMinecraftSpider.Value)
            {
                PatchMinecraftSpider();
            }

            if (_guardScp999Targeting.Value)
            {
                PatchScp999Targeting();
            }

            if (_fixModelReplacementSlots.Value)
            {
                PatchModelReplacementSlots();
            }

            if (_fixModDataRegistration.Value)
            {
                PatchModDataRegistration();
            }

            if (_fixLethalCasinoMenu.Value)
            {
                PatchLethalCasinoMenu();
            }

            if (_fixOccludedAudio.Value)
            {
                PatchOccludedAudio();
            }

            // Runs regardless of the individual toggles above. It hands every remaining setting to
            // its feature class and installs that class's patches on vanilla methods.
            PatchGameplaySettings();
            Logger.LogInfo($"{PluginName} {PluginVersion} loaded.");
        }

        /// <summary>
        /// The four removals are joined with the non-short-circuit | operator, so every definition
        /// is attempted even after an earlier one reports a change. The file is saved, and the
        /// message logged, once if any of the four was removed.
        /// </summary>
        private void RemoveLegacyConfigEntries()
        {
            if (RemoveLegacyConfigEntry(new ConfigDefinition("ZZZ Version", "Installed version")) |
                RemoveLegacyConfigEntry(new ConfigDefinition("Fixes", "Fix Permanent Moons disconnect")) |
                RemoveLegacyConfigEntry(new ConfigDefinition("Fixes", "Fix Permanent Moons non-moon purchases")) |
                RemoveLegacyConfigEntry(new ConfigDefinition("Fixes", "Fix utility slot item destruction")))
            {
                Config.Save();
                Logger.LogInfo("Removed obsolete configuration entries.");
            }
        }

        private bool RemoveLegacyConfigEntry(ConfigDefinition definition)
        {
            // Config.Remove only covers entries bound during this session. It returns whether such
            // an entry was removed.
            var changed = Config.Remove(definition);
            // Keys that exist in the file but were never bound are kept in ConfigFile's
            // OrphanedEntries. That member is read by reflection, first as a property and then as
            // a field, so either shape is found. If neither exists, orphans is null and only the
            // Remove result counts.
            var orphans = Config.GetType()
                .GetProperty("OrphanedEntries", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.GetValue(Config)
                ?? Config.GetType()
                    .GetField("OrphanedEntries", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    ?.GetValue(Config);
            // Acts only when the member is a non-generic IDictionary holding this exact
            // definition. Removing it keeps the stale key from being written back on the next
            // save.
            if (orphans is System.Collections.IDictionary entries && entries.Contains(definition))
            {
                entries.Remove(definition);
                changed = true;
            }

            // True when the key was removed from either the bound set or the orphaned set.
            return changed;
        }

        /// <summary>
        /// Binds the per-mod guard switches and most enemy balance values. Bind returns the value
        /// already stored in the file when the key exists, and otherwise the default given here.
        /// AcceptableValueRange keeps numeric values within the stated bounds. The section name is
        /// independent of which method binds the entry, so the Scary cooldown lands in "Enemy
        /// balance" even though it is bound here.
        /// </summary>
        private void BindFixSettings()
        {
            _fixMinecraftSpider = Config.Bind("Fixes", "Fix Minecraft Spider state", true, "Prevents MinecraftSpiderMod from accessing invalid state after level transitions, unusual spawning, or enemy cleanup.");
            _guardScp999Targeting = Config.Bind("Fixes", "Guard SCP-999 enemy targeting", true, "Stops SCP-999 enemy targeting from flooding the log when another enemy has incomplete targeting data.");
            _fixModelReplacementSlots = Config.Bind("Fixes", "Fix ModelReplacement item slots", true, "Prevents ModelReplacementAPI from reading outside the inventory array when a tool or reserved slot is selected.");
            _fixModDataRegistration = Config.Bind("Fixes", "Fix LethalModDataLib registration", true, "Skips unloaded plugin instances while LethalModDataLib scans mod data attributes.");
            _fixLethalCasinoMenu = Config.Bind("Fixes", "Fix LethalCasino menu check", true, "Skips an obsolete LC_API warning check that calls a menu method removed from the current game.");
            _fixLethalCasinoHover = Config.Bind("Fixes", "Guard LethalCasino scrap hover", true, "Stops LethalCasino's scrap-value hover patch from breaking normal interaction when an inventory slot is outside its expected array.");
            _fixOccludedAudio = Config.Bind("Fixes", "Guard broken occluded audio", true, "Stops invalid OccludeAudio components from flooding the log every frame on broken custom scenes.");
            _guardReservedItemAnimations = Config.Bind("Fixes", "Guard reserved item grab animations", true, "Stops an invalid LethalThings grab animation call from flooding the log when ReservedItemSlotCore handles a reserved item.");
            _guardHerobrineSpeedState = Config.Bind("Fixes", "Guard Herobrine speed state", true, "Stops HerobrineAI from flooding the log when a custom behavior state has no matching speed entry.");
            _guardScaryTargeting = Config.Bind("Fixes", "Fix Scary missing target", true, "Makes Scary stop its movement interval safely when no valid player target exists instead of throwing every frame.");
            _scaryAttackCooldown = Config.Bind("Enemy balance", "Scary cooldown after attack", 45f, new ConfigDescription("Minimum seconds between Scary jumpscares.", new AcceptableValueRange<float>(5f, 300f)));
            _guardBetterSprayPaint = Config.Bind("Fixes", "Guard detached Better Spray Paint state", true, "Disables an orphaned Better Spray Paint network extension after its spray-can item disappears, preventing repeated errors after placing an item.");
            _guardInvalidInventorySlots = Config.Bind("Fixes", "Guard invalid inventory slot indices", true, "Prevents reserved or desynchronized hotbar indices from breaking item pickup, hover interaction, and remote-player slot changes.");
            _guardTerminalObjects = Config.Bind("Fixes", "Guard incomplete terminal objects", true, "Stops custom interior terminal objects with missing radar references from throwing an exception every frame.");
            _guardHoarderBugItems = Config.Bind("Fixes", "Guard invalid Hoarder Bug items", true, "Removes destroyed item references from the Hoarder Bug search list and pauses its search while round data is unavailable.");
            _fixEmergencyDiceMappings = Config.Bind("Fixes", "Fix Emergency Dice repeated setup", true, "Prevents Emergency Dice from adding the same roll numbers to one die more than once and guards the Big Bertha effect when Surfaced did not register its prefab.");
            _guardSurfacedNemoNavMesh = Config.Bind("Fixes", "Repair Surfaced Nemo NavMesh", true, "Moves Nemo onto the nearest valid NavMesh point before its AI requests paths, preventing repeated path calculation errors after a bad spawn.");
            _enableMimicsOnCustomInteriors = Config.Bind("Compatibility", "Enable Mimics on custom interiors", true, "Adds every loaded dungeon flow to x753 Mimics' interior whitelist so fake exits can appear in modded interiors too. Spawn-count weights remain controlled by Mimics' own config.");
            _addMimicDoorFrames = Config.Bind("Compatibility", "Add walls around Mimics exits", true, "Keeps the custom interior's original doorway wall active when x753 Mimics places a fake fire exit. No replacement wall geometry is created.");
            _boostMimicSpawnCount = Config.Bind("Compatibility", "Boost Mimics fake-exit count", true, "Uses a higher x753 Mimics spawn-count preset: zero 0%, one 20%, two 55%, three 20%, and four 5%. Disable this to use x753 Mimics' own spawn-rate config unchanged.");
            _hostOnlyHoarderItemUse = Config.Bind("Compatibility", "Host controls Hoarder Bug item use", true, "Prevents Symbiosis Hoarder Bugs (Yuupiki) from activating one held item once per connected player. The host activates it exactly once.");
            _keepFeioparOutside = Config.Bind("Enemy placement", "Keep Feiopar outside", true, "Removes Feiopar from indoor vent spawn lists while leaving its outside spawn entries unchanged.");
            _disableSurfacedSeamines = Config.Bind("Hazards", "Disable Surfaced seamines in selected interiors", true, "Removes Surfaced's small seamines on the listed interiors. Big Bertha is not affected.");
            _seamineInteriorBlocklist = Config.Bind("Hazards", "Surfaced seamine interior blocklist", "Greenhouse,GreenhouseFlow", "Comma-separated dungeon-flow names or name fragments where Surfaced seamines must not appear.");
            _limitReflectionProbes = Config.Bind("Graphics", "Limit realtime reflection probes", true, "Disables excess realtime reflection probes in custom interiors before they can overflow HDRP's reflection atlas and flood the log.");
            _maxRealtimeReflectionProbes = Config.Bind("Graphics", "Maximum realtime reflection probes", 24, new ConfigDescription("Maximum enabled non-baked reflection probes at once. Lower this if Reflection Probe Atlas errors remain.", new AcceptableValueRange<int>(0, 128)));
            _protectHeavyRadarMoons = Config.Bind("Graphics", "Protect heavy moons from Universal Radar crashes", true, "Sets Universal Radar to Ignore on selected high-memory moons instead of converting their terrain into a very large runtime mesh.");
            _heavyRadarMoonBlocklist = Config.Bind("Graphics", "Universal Radar ignored moons", "823 Bozoros", "Comma-separated Universal Radar moon keys to set to Ignore. The moon still works; only its generated contour map is disabled.");
            _rebalanceHerobrine = Config.Bind("Enemy balance", "Rebalance Herobrine attacks", true, "Replaces Herobrine's near-lethal and instant-kill attacks with configurable damage and a recovery window.");
            _herobrineDamage = Config.Bind("Enemy balance", "Herobrine attack damage", 35, new ConfigDescription("Damage dealt by Herobrine instead of leaving the player at 5 HP or killing instantly.", new AcceptableValueRange<int>(0, 100)));
            _herobrineVanishAfterAttack = Config.Bind("Enemy balance", "Herobrine vanishes after attack", true, "Makes Herobrine disappear immediately after a successful attack.");
            _herobrineCooldown = Config.Bind("Enemy balance", "Herobrine cooldown after attack", 90f, new ConfigDescription("Minimum seconds before Herobrine may begin another attack cycle.", new AcceptableValueRange<float>(0f, 300f)));
            // A stored cooldown of approximately 45 seconds is rewritten to 90 at every load, so
            // 45 cannot persist as a chosen value. Any other value in the 0 to 300 range is kept
            // as stored.
            if (Mathf.Approximately(_herobrineCooldown.Value, 45f))
            {
                _herobrineCooldown.Value = 90f;
            }
            _rebalanceFootball = Config.Bind("Enemy balance", "Rebalance Football failure", true, "Makes an incorrect Football move deal damage instead of killing the player instantly.");
            _footballFailureDamage = Config.Bind("Enemy balance", "Football wrong-move damage", 35, new ConfigDescription("Damage dealt for an incorrect move.", new AcceptableValueRange<int>(0, 100)));
            _footballFailureCooldown = Config.Bind("Enemy balance", "Football cooldown after failure", 45f, new ConfigDescription("Additional seconds before Football may start another attack after an incorrect move.", new AcceptableValueRange<float>(0f, 300f)));
            _rebalanceUrchins = Config.Bind("Enemy balance", "Rebalance Urchins", true, "Strongly limits Surfaced Urchins so one spawn cannot multiply into a map-wide swarm.");
            _urchinMaxCount = Config.Bind("Enemy balance", "Urchin maximum count", 3, new ConfigDescription("Maximum number of living Urchins allowed by their enemy type.", new AcceptableValueRange<int>(0, 50)));
            _urchinSpawnPercent = Config.Bind("Enemy balance", "Urchin spawn weight percent", 15, new ConfigDescription("Percentage of Surfaced's configured Urchin spawn weight. 15 makes them much rarer; 0 prevents normal spawning.", new AcceptableValueRange<int>(0, 100)));
            _disableUrchinSplitting = Config.Bind("Enemy balance", "Disable Urchin splitting", true, "Stops existing Urchins from growing and creating additional Urchins.");
            _killableOpenJester = Config.Bind("Enemy balance", "Jester killable while popped", true, "Allows normal weapon damage to kill a Jester only after it has opened and started chasing players.");
            _boomboxCalmsJester = Config.Bind("Enemy balance", "Boombox calms Jester", true, "Returns a cranking or popped Jester to its closed roaming state when an active boombox plays nearby.");
            _jesterBoomboxRadius = Config.Bind("Enemy balance", "Jester boombox radius", 15f, new ConfigDescription("Maximum distance between an active boombox and the Jester.", new AcceptableValueRange<float>(1f, 50f)));
            _jesterBoomboxCalmTime = Config.Bind("Enemy balance", "Jester boombox calm seconds", 3f, new ConfigDescription("How long music must continuously play near the Jester before it closes.", new AcceptableValueRange<float>(0f, 30f)));
            _rebalanceSmile = Config.Bind("Enemy balance", "Rebalance Smile", true, "Makes Wesley's Smile slower and lets players see it from farther away.");
            _smileSpeedPercent = Config.Bind("Enemy balance", "Smile speed percent", 65f, new ConfigDescription("Percentage of Smile's original chase speed.", new AcceptableValueRange<float>(10f, 100f)));
            _smileVisibleDistance = Config.Bind("Enemy balance", "Smile fully visible distance", 9f, new ConfigDescription("Distance at which Smile is fully visible. Its fade begins farther away.", new AcceptableValueRange<float>(4f, 30f)));
            _hazardKillDiceEnemies = Config.Bind("Enemy balance", "Dice enemies die to hazards", true, "Makes the listed Emergency Dice enemies mortal to FairAI map hazards, removes them completely on death, and ends the local dice flight effect.");
            _hazardKillDiceEnemyNames = Config.Bind("Enemy balance", "Hazard-killable dice enemy names", "Red pill", "Comma-separated EnemyType names. Add the second dice enemy here when its in-game name is known.");
            // This HP is used by DiceEnemyHazardBalance and is limited to 1 through 100, so a
            // listed enemy is never assigned zero health.
            _hazardKillDiceEnemyHealth = Config.Bind("Enemy balance", "Hazard-killable dice enemy HP", 3, new ConfigDescription("HP assigned when one of the listed dice enemies has no usable health value.", new AcceptableValueRange<int>(1, 100)));
        }

        /// <summary>
        /// Sets the radar plugin's per-moon terrain setting to Ignore for each moon on the
        /// blocklist by editing that plugin's ConfigFile directly. It also switches off the
        /// matching radar-objects toggle. The boolean result drives the polling in Update.
        /// </summary>
        private bool ApplyUniversalRadarSafety()
        {
            // Looks the plugin up by GUID in the chainloader's PluginInfos. When it is absent or
            // exposes no config, true is returned, because there is nothing left to wait for.
            if (!Chainloader.PluginInfos.TryGetValue("ScienceBird.UniversalRadar", out var radar) || radar?.Instance?.Config == null)
            {
                return true;
            }

            var config = radar.Instance.Config;
            var changed = false;
            // RemoveEmptyEntries drops empty pieces, and Trim plus the length check drops pieces
            // that are only whitespace, so "A, ,B" yields "A" and "B". A null blocklist entry is
            // treated as an empty string, which gives no iterations and a false result.
            foreach (var rawMoon in (_heavyRadarMoonBlocklist?.Value ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var moon = rawMoon.Trim();
                if (moon.Length == 0)
                {
                    continue;
                }

                // ConfigFile enumerates key-value pairs of definition and entry. When no key in
                // the "Moon Overrides - LLL" section equals the trimmed moon name exactly,
                // FirstOrDefault yields a default pair whose Value is null, and that moon is
                // skipped.
                var terrain = config.FirstOrDefault(pair => pair.Key.Section == "Moon Overrides - LLL" && pair.Key.Key == moon).Value;
                if (terrain == null)
                {
                    continue;
                }
                // Set as soon as the entry exists, even when it already holds Ignore. So finding
                // one listed moon is enough to stop further polling and to trigger a save.
                changed = true;
                // The setting may be stored as a plain string or as an enum. For an enum, the
                // member named Ignore is resolved case-insensitively, so the boxed result compares
                // equal to what the entry holds when it is already set.
                var ignored = terrain.SettingType == typeof(string) ? (object)"Ignore" : Enum.Parse(terrain.SettingType, "Ignore", ignoreCase: true);
                // A moon already set to Ignore is left unchanged and produces no warning. Only a
                // real change writes the value and logs.
                if (!Equals(terrain.BoxedValue, ignored))
                {
                    terrain.BoxedValue = ignored;
                    Logger.LogWarning($"Disabled Universal Radar terrain generation on {moon} to prevent a graphics-memory crash.");
                }

                // The companion key is "<moon> - Show Radar Objects" in the same section. It is
                // turned off only when it exists, is a bool and is currently true. It is reached
                // only for moons whose terrain entry was found.
                var objectsKey = $"{moon} - Show Radar Objects";
                var objects = config.FirstOrDefault(pair => pair.Key.Section == "Moon Overrides - LLL" && pair.Key.Key == objectsKey).Value;
                if (objects != null && objects.SettingType == typeof(bool) && (bool)objects.BoxedValue)
                {
                    objects.BoxedValue = false;
                }
            }

            // Saving persists the edits into the radar plugin's own config file. Without it, the
            // changed values would live only in memory for this session.
            if (changed)
            {
                config.Save();
            }
            return changed;
        }

        /// <summary>
        /// Binds the moon-unlock, revive, time, quota, scrap, terminal, scanner, interior,
        /// graphics, belt bag, multiplayer and possession settings. Like BindFixSettings, it runs
        /// before any Value is read. The results are handed to their feature classes in
        /// PatchGameplaySettings.
        /// </summary>
        private void BindGameplaySettings()
        {
            _enablePermanentMoonUnlocks = Config.Bind("Moon unlocks", "Enable permanent moon unlocks", true, "After a paid route succeeds, that moon can be routed to again for free during the same save run. The host owns and synchronizes the unlocked list.");
            _resetMoonUnlocksWithSave = Config.Bind("Moon unlocks", "Reset unlocks when the run resets", true, "Clears unlocked moon routes when the game resets the save after a failed quota or when starting a new run.");
            _enableRevives = Config.Bind("Revive", "Enable body revival", true, "Allows a dead player to be revived by bringing their body into the ship and holding the interaction key beside it.");
            _revivesPerPlayer = Config.Bind("Revive", "Revives per player per day", 1, new ConfigDescription("Maximum successful revives for each player during one moon visit.", new AcceptableValueRange<int>(0, 10)));
            // With the range 0 to 1800, a value of 0 is the documented "no limit" case rather than
            // an instantly expiring window.
            _reviveWindow = Config.Bind("Revive", "Revive time limit seconds", 300f, new ConfigDescription("How long after death the body remains revivable. 0 disables the time limit.", new AcceptableValueRange<float>(0f, 1800f)));
            _reviveHoldTime = Config.Bind("Revive", "Revive interaction seconds", 10f, new ConfigDescription("How long another living player must hold the revive key beside the body inside the ship.", new AcceptableValueRange<float>(0.5f, 60f)));
            // A KeyboardShortcut stores a main key plus optional modifier keys. Both defaults in
            // this file are single keys.
            _reviveKey = Config.Bind("Revive", "Revive key", new KeyboardShortcut(KeyCode.R), "Key or key combination held beside a placed body to revive its player. This is separate from the normal interaction key so the body is not picked up.");
            _reviveHealth = Config.Bind("Revive", "Revived player health", 50, new ConfigDescription("Health restored to the revived player.", new AcceptableValueRange<int>(1, 100)));
            _requireBodyInShip = Config.Bind("Revive", "Require body inside ship", true, "Requires the corpse to be physically brought into the ship before revival.");
            _confirmBodyTeleport = Config.Bind("Revive", "Confirm teleporter forfeits revive", true, "The first attempt to teleport a still-revivable body is cancelled and shows a warning. Press the teleporter again within five seconds to forfeit revival and continue.");
            _resetPoltergeistAfterRevive = Config.Bind("Revive", "Reset Poltergeist vision after revive", true, "Switches Poltergeist to its normal third-person spectator camera before restoring the revived player. This mirrors pressing Q before revival and prevents invisible interiors.");
            _restoreMaskedBodies = Config.Bind("Revive", "Restore masked player bodies", true, "Creates a carryable corpse for a player converted by a mask after the resulting Masked enemy is killed, allowing normal revival.");
            _showGhostEnemyHealth = Config.Bind("Poltergeist", "Show enemy health to ghosts", true, "Adds the enemy's remaining HP to Poltergeist's ghost interaction tooltip.");
            _enableScp999Purchase = Config.Bind("SCP-999", "Enable terminal purchase", true, "Adds the terminal command BUY SCP999. SCP-999 can be bought once during each moon visit and spawns inside after landing.");
            _scp999Price = Config.Bind("SCP-999", "Purchase price", 250, new ConfigDescription("Credits required by BUY SCP999.", new AcceptableValueRange<int>(0, 10000)));
            _fixHerobrineDroppedItems = Config.Bind("Fixes", "Fix Herobrine dropped items", true, "Restores pickup and physics state to items forced out of a player's hands by Herobrine.");
            _enableDaySpeed = Config.Bind("Time", "Enable day speed multiplier", true, "Enables the global day speed setting below. This stacks with each moon's DaySpeedMultiplier.");
            // A 0 to 10 range, so 0 is reachable and is described as pausing the day entirely.
            _daySpeedMultiplier = Config.Bind("Time", "Day speed multiplier", 1.0f, new ConfigDescription("How quickly time passes. 0 pauses the day, 0.5 makes it twice as long, 1 is normal, and 2 makes it twice as fast.", new AcceptableValueRange<float>(0f, 10f)));
            _scaleDayByInteriorSize = Config.Bind("Time", "Scale day length with interior size", true, "Makes the day last longer when the generated interior is larger than the normal size.");
            // Worked example from the description: size 2.0 is 1.0 above normal, so at 35 percent
            // the day becomes 1.35 times as long. The next entry sets the ceiling on that
            // multiplier.
            _interiorDayBonusPercent = Config.Bind("Time", "Interior day length bonus percent", 35f, new ConfigDescription("Extra day length for every 1.0 above the normal interior size multiplier. For example, size 2.0 gives a 35% longer day at the default value.", new AcceptableValueRange<float>(0f, 200f)));
            _maximumInteriorDayMultiplier = Config.Bind("Time", "Maximum interior day length multiplier", 2.5f, new ConfigDescription("Maximum day-length multiplier produced by interior size.", new AcceptableValueRange<float>(1f, 10f)));
            _restoreSpectatorHud = Config.Bind("Compatibility", "Restore HUD after death", true, "Keeps the normal spectator HUD visible when another spectator-camera mod hides the entire HUD after death.");
            _capProfitQuota = Config.Bind("Quota", "Enable maximum quota", true, "Prevents the required profit quota from increasing forever.");
            _maximumProfitQuota = Config.Bind("Quota", "Maximum quota", 2000, new ConfigDescription("Highest profit quota that can be generated.", new AcceptableValueRange<int>(100, 10000)));
            _enableDifficultyScrap = Config.Bind("Scrap by moon difficulty", "Enable scrap count multipliers", true, "Changes the number of spawned scrap items according to the moon's displayed risk level. The host controls the result.");
            // The seven tiers each get their own percentage through BindPercent, all in the same
            // section and all limited to 0 to 500. With the value 150, the D tier spawns one and a
            // half times the usual number of scrap items.
            _scrapD = BindPercent("D or easier percent", 150, "Scrap count on D, safe, and similarly easy moons.");
            _scrapC = BindPercent("C percent", 135, "Scrap count on C and C+ moons.");
            _scrapB = BindPercent("B percent", 120, "Scrap count on B and B+ moons.");
            _scrapA = BindPercent("A percent", 110, "Scrap count on A and A+ moons.");
            _scrapS = BindPercent("S percent", 100, "Scrap count on S and S+ moons.");
            _scrapSS = BindPercent("SS or harder percent", 100, "Scrap count on SS, SSS, and harder moons.");
            _scrapUnknown = BindPercent("Unknown difficulty percent", 100, "Scrap count when a custom moon uses an unrecognized risk label.");
            _showMoonPrices = Config.Bind("Terminal", "Show current moon prices", true, "Adds each moon's current route price after its weather in the moons catalogue.");
            // AcceptableValueList restricts this entry to exactly the three listed strings.
            _moonSortingMode = Config.Bind("Terminal", "Moon sorting mode", "off", new ConfigDescription("Default moons catalogue order: off keeps the original order, cost sorts cheapest first, and risk sorts easiest first. It can also be changed in the terminal with: sort off, sort cost, or sort risk.", new AcceptableValueList<string>("off", "cost", "risk")));
            _showMoonDifficulty = Config.Bind("Terminal", "Show moon difficulty", true, "Adds each moon's displayed risk level after its current route price in the moons catalogue.");
            _colorMoonDetails = Config.Bind("Terminal", "Color moon price and difficulty", true, "Uses readable colors for the added route prices and moon difficulty levels.");
            _compensateEnemySchedule = Config.Bind("Enemy spawning", "Compensate for slower days", true, "Moves scheduled indoor enemy spawns earlier when the day speed multiplier is below 1. The host controls spawning.");
            // A value of 0 is the sentinel described as "follow the day speed multiplier", not a
            // zero-speed schedule.
            _enemyScheduleMultiplier = Config.Bind("Enemy spawning", "Enemy schedule multiplier", 0.0f, new ConfigDescription("0 automatically follows the day speed multiplier. Values below 1 make scheduled enemies appear earlier; 1 leaves timing unchanged.", new AcceptableValueRange<float>(0f, 5f)));
            _minimumInsideEnemies = Config.Bind("Enemy spawning", "Minimum inside enemies per batch", 1, new ConfigDescription("Minimum number considered for each indoor spawn batch. 0 keeps the game's normal minimum.", new AcceptableValueRange<int>(0, 20)));
            _minimumOutsideEnemies = Config.Bind("Enemy spawning", "Minimum outside enemies per batch", 1, new ConfigDescription("Minimum number considered for each outside spawn batch. 0 keeps the game's normal minimum.", new AcceptableValueRange<int>(0, 20)));
            _showShipScanNode = Config.Bind("Outside scanner", "Show ship", true, "Shows a temporary ship navigation marker when scanning outside and looking towards it.");
            _showMainEntranceScanNode = Config.Bind("Outside scanner", "Show main entrance", true, "Shows a temporary main entrance navigation marker when scanning outside and looking towards it.");
            _navigationScanRange = Config.Bind("Outside scanner", "Navigation marker range", 10000, new ConfigDescription("Maximum range of the ship and main entrance scan markers.", new AcceptableValueRange<int>(50, 50000)));
            _navigationScanViewAngle = Config.Bind("Outside scanner", "Navigation marker view angle", 55f, new ConfigDescription("Maximum angle in degrees between the centre of the view and a navigation target.", new AcceptableValueRange<float>(10f, 90f)));
            _navigationScanDuration = Config.Bind("Outside scanner", "Navigation marker duration", 1.5f, new ConfigDescription("How many seconds a navigation marker remains visible after a scan detects it.", new AcceptableValueRange<float>(0.25f, 10f)));
            _compressInteriorWeights = Config.Bind("Interior variety", "Compress interior weight differences", true, "Reduces extreme rarity differences among interiors that are actually valid for the selected moon.");
            // The description's example: 50 means square root, so a weight of 100 compresses to 10
            // and a weight of 4 to 2, narrowing a 25 to 1 gap to 5 to 1.
            _interiorWeightExponent = Config.Bind("Interior variety", "Weight exponent percent", 50, new ConfigDescription("100 keeps original weights, 50 uses their square root, and 0 makes all valid interiors equally likely.", new AcceptableValueRange<int>(0, 100)));
            _minecraftInteriorWeightPercent = Config.Bind("Interior variety", "Minecraft interior weight percent", 35, new ConfigDescription("Additional multiplier for Minecraft/MCStronghold interiors after general weight compression. 35 makes them roughly one third as common; 100 keeps their adjusted weight.", new AcceptableValueRange<int>(0, 100)));
            _enableTextureClarity = Config.Bind("Graphics", "Enable texture clarity fix", true, "Enforces the texture quality settings below on this client. This does not alter the texture files supplied by other mods.");
            _textureMipmapLimit = Config.Bind("Graphics", "Texture mipmap limit", 0, new ConfigDescription("0 uses full-resolution textures, 1 uses half resolution, 2 quarter resolution, and 3 eighth resolution.", new AcceptableValueRange<int>(0, 3)));
            _enableTextureStreaming = Config.Bind("Graphics", "Enable texture streaming", true, "Lets Unity stream texture mip levels to control memory usage. Keep this enabled for large modpacks; disabling it can use many gigabytes of memory.");
            _forceAnisotropicFiltering = Config.Bind("Graphics", "Force anisotropic filtering", true, "Makes textures viewed at an angle clearer. Uses slightly more GPU resources.");
            _disableMotionBlur = Config.Bind("Graphics", "Disable motion blur", true, "Disables HDRP motion blur, which can cause strong ghosting, mosaic-like noise, and smeared held items in this profile.");
            _blockedRemnantsItems = Config.Bind("Fixes", "Blocked Remnants body items", "Axe, Pickaxe", "Comma-separated item names that Remnants must not spawn beside bodies. This is applied after Remnants builds its available-item list.");
            _blockedWorldScrapItems = Config.Bind("Scrap by moon difficulty", "Blocked world scrap item names", "Axe, Pickaxe", "Comma-separated item names removed from the moon's scrap pool while normal and modded world scrap is generated. Use this for broken items that must never spawn loose.");
            _beltBagAllowedItems = Config.Bind("Belt bag", "Allowed item names", "@vanilla", "Comma-separated list controlling what a belt bag accepts. @vanilla keeps every normally accepted non-scrap tool; @scrap permits all scrap; individual full or partial item names add those items. Example: @vanilla, Shotgun, Revolver. Remove @vanilla to use only the listed names.");
            _repairStalledLateJoins = Config.Bind("Multiplayer", "Repair stalled late joins", true, "Retries the three vanilla player-state synchronization requests when a reconnect stalls after approval. This targets LobbyControl's missing SyncAlreadyHeldObjects, SyncAllPlayerLevels, and SendNewPlayerValues checkpoints; it does not shorten the connection timeout.");
            _maskedPossessionKey = Config.Bind("Masked possession", "Possession key", new KeyboardShortcut(KeyCode.M), "While dead, press this key to take control of the Masked created from your player. Press it again to release control.");
            _maskedEmoteKey = Config.Bind("Masked possession", "Random emote key", new KeyboardShortcut(KeyCode.K), "While controlling Masked, press this key to perform a random TooManyEmotes emote.");
            _maskedWalkSpeed = Config.Bind("Masked possession", "Walk speed", 5.5f, new ConfigDescription("Movement speed while controlling Masked.", new AcceptableValueRange<float>(1f, 15f)));
            _maskedSprintSpeed = Config.Bind("Masked possession", "Sprint speed", 10f, new ConfigDescription("Sprint speed while controlling Masked.", new AcceptableValueRange<float>(2f, 25f)));
            // When the stored text differs from PluginVersion, it is overwritten, so after an
            // update the file shows the new build. The older "ZZZ Version" key was removed earlier
            // by RemoveLegacyConfigEntries, so only this "Version" entry remains.
            _installedVersion = Config.Bind("Version", "Installed version", PluginVersion, "Informational value written by the plugin so the loaded package version is visible at the bottom of the configuration.");
            if (_installedVersion.Value != PluginVersion)
            {
                _installedVersion.Value = PluginVersion;
            }
        }

        /// <summary>
        /// Shared binder for the seven scrap tiers. It appends " 100 means unchanged." to each
        /// description and applies the 0 to 500 range. The key is the only part that varies besides
        /// the default and the description.
        /// </summary>
        private ConfigEntry<int> BindPercent(string key, int defaultValue, string description)
        {
            return Config.Bind("Scrap by moon difficulty", key, defaultValue, new ConfigDescription(description + " 100 means unchanged.", new AcceptableValueRange<int>(0, 500)));
        }

        /// <summary>
        /// Installs a state-check prefix on the vanilla SandSpiderAI methods the spider mod also
        /// patches. The mod's own patch class is located only to confirm the mod is loaded and to
        /// pass its type to SpiderStateGuard.Initialize.
        /// </summary>
        private void PatchMinecraftSpider()
        {
            var type = FindType("MinecraftSpiderMod.Patches.SandSpiderAIPatch");
            if (type == null)
            {
                Logger.LogInfo("MinecraftSpiderMod was not found; its compatibility fix was skipped.");
                return;
            }

            SpiderStateGuard.Initialize(type, Logger);
            // Priority.First, together with a before list naming the mod's id, makes this prefix
            // run ahead of prefixes registered under that id on the same method. That way the
            // state is checked before the mod's code reads it.
            var prefix = new HarmonyMethod(typeof(SpiderStateGuard), nameof(SpiderStateGuard.EnsureStatePrefix))
            {
                priority = Priority.First,
                before = new[] { "SkunkWerx.MinecraftSpiderMod" }
            };
            // Each method is patched only if AccessTools finds it. A name that does not resolve is
            // skipped silently, without a log line.
            foreach (var methodName in new[] { "Update", "MoveLegsProcedurally" })
            {
                var method = AccessTools.Method(typeof(SandSpiderAI), methodName);
                if (method != null)
                {
                    _harmony.Patch(method, prefix: prefix);
                }
            }

            // KillEnemy receives the same prefix plus a finalizer. A finalizer runs after the
            // method whether it returned normally or threw, so it can observe or replace an
            // exception raised on the kill path.
            var killEnemy = AccessTools.Method(typeof(SandSpiderAI), "KillEnemy");
            if (killEnemy != null)
            {
                var finalizer = new HarmonyMethod(typeof(SpiderStateGuard), nameof(SpiderStateGuard.KillEnemyFinalizer));
                _harmony.Patch(killEnemy, prefix: prefix, finalizer: finalizer);
            }

            Logger.LogInfo("MinecraftSpiderMod state guard enabled.");
        }

        /// <summary>
        /// Wraps the targeting extension method, and SCP-999's SetFeedTrigger when that type is
        /// loaded, in Harmony finalizers. Exceptions from those calls therefore reach
        /// Scp999TargetingGuard before propagating.
        /// </summary>
        private void PatchScp999Targeting()
        {
            var extensionsType = FindType("SnowyLib.EnemyAIExtensions");
            if (extensionsType == null)
            {
                Logger.LogInfo("SnowyLib was not found; the SCP-999 targeting guard was skipped.");
                return;
            }

            // Any static method named TargetClosestEnemy that returns bool qualifies, whether
            // public or not. If several overloads match, the first one reflection lists is the one
            // patched.
            var method = extensionsType.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
                .FirstOrDefault(candidate => candidate.Name == "TargetClosestEnemy" && candidate.ReturnType == typeof(bool));
            if (method == null)
            {
                Logger.LogWarning("SnowyLib.TargetClosestEnemy was not found; the SCP-999 targeting guard could not be applied.");
                return;
            }

            // The logger is set before patching, so the finalizer has it from the first call.
            Scp999TargetingGuard.SetLogger(Logger);
            _harmony.Patch(method, finalizer: new HarmonyMethod(typeof(Scp999TargetingGuard), nameof(Scp999TargetingGuard.Finalizer)));
            // SCP999.SCP999AI is looked up separately. The targeting finalizer stays installed
            // even when this type is absent; only the feed-trigger finalizer is then skipped.
            var scp999AI = FindType("SCP999.SCP999AI");
            var setFeedTrigger = scp999AI == null ? null : AccessTools.Method(scp999AI, "SetFeedTrigger");
            if (setFeedTrigger != null)
            {
                // SetFeedTrigger gets a different finalizer method, VoidFinalizer, from the one
                // used on the bool-returning TargetClosestEnemy.
                _harmony.Patch(setFeedTrigger, finalizer: new HarmonyMethod(typeof(Scp999TargetingGuard), nameof(Scp999TargetingGuard.VoidFinalizer)));
            }
            Logger.LogInfo("SCP-999 targeting exception guard enabled.");
        }

        /// <summary>
        /// Both the base type and its UpdateItemTransform method must resolve; otherwise nothing is
        /// patched and an info line is logged. The type is passed to
        /// ModelReplacementSlotGuard.Initialize before the prefix is attached.
        /// </summary>
        private void PatchModelReplacementSlots()
        {
            var type = FindType("ModelReplacement.BodyReplacementBase");
            var method = type == null ? null : AccessTools.Method(type, "UpdateItemTransform");
            if (method == null)
            {
                Logger.LogInfo("ModelReplacementAPI was not found; its item-slot guard was skipped.");
                return;
            }

            ModelReplacementSlotGuard.Initialize(type, Logger);
            // Priority.First places this prefix ahead of any other prefixes on
            // UpdateItemTransform.
            _harmony.Patch(method, prefix: new HarmonyMethod(typeof(ModelReplacementSlotGuard), nameof(ModelReplacementSlotGuard.Prefix))
            {
                priority = Priority.First
            });
            Logger.LogInfo("ModelReplacementAPI item-slot guard enabled.");
        }

        /// <summary>
        /// Requires two overloads of RegisterModDataAttributes: the parameterless one, which is
        /// patched, and the four-parameter one, which is handed to ModDataRegistrationGuard. If
        /// either is absent, nothing is patched.
        /// </summary>
        private void PatchModDataRegistration()
        {
            var type = FindType("LethalModDataLib.Features.ModDataAttributeCollector");
            // GetMethod with Type.EmptyTypes selects exactly the overload that takes no
            // parameters.
            var original = type?.GetMethod(
                "RegisterModDataAttributes",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static,
                null,
                Type.EmptyTypes,
                null);
            // The four-parameter overload is matched only by name and parameter count, not by
            // parameter types.
            var process = type?.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
                .FirstOrDefault(method => method.Name == "RegisterModDataAttributes" && method.GetParameters().Length == 4);
            if (original == null || process == null)
            {
                Logger.LogInfo("LethalModDataLib was not found; its registration guard was skipped.");
                return;
            }

            ModDataRegistrationGuard.Initialize(process, Logger);
            _harmony.Patch(original, prefix: new HarmonyMethod(typeof(ModDataRegistrationGuard), nameof(ModDataRegistrationGuard.Prefix)));
            Logger.LogInfo("LethalModDataLib registration guard enabled.");
        }

        /// <summary>
        /// Adds a prefix to the casino mod's StartPatch. As with the other optional mods, a type or
        /// method that is not found only logs an info line.
        /// </summary>
        private void PatchLethalCasinoMenu()
        {
            var type = FindType("LethalCasino.Patches.MenuManagerPatch");
            var method = type == null ? null : AccessTools.Method(type, "StartPatch");
            if (method == null)
            {
                Logger.LogInfo("LethalCasino was not found; its obsolete menu check guard was skipped.");
                return;
            }

            _harmony.Patch(method, prefix: new HarmonyMethod(typeof(LethalCasinoMenuGuard), nameof(LethalCasinoMenuGuard.Prefix)));
            Logger.LogInfo("LethalCasino obsolete menu check disabled.");
        }


        /// <summary>
        /// Hands each feature class its ConfigEntry objects and the logger, then installs the
        /// vanilla-method patches those classes supply. Passing entries rather than their Values
        /// lets a receiver read the current setting each time its patch runs. Unlike the guards
        /// gated in Awake, most patches here are installed whatever their setting. Only the
        /// terminal-object, Hoarder Bug and inventory-slot guards check a setting before patching.
        /// </summary>
        private void PatchGameplaySettings()
        {
            TimeSpeedPatch.Initialize(_enableDaySpeed, _daySpeedMultiplier, _scaleDayByInteriorSize, _interiorDayBonusPercent, _maximumInteriorDayMultiplier, Logger);
            SpectatorHudPatch.Initialize(_restoreSpectatorHud);
            QuotaCapPatch.Initialize(_capProfitQuota, _maximumProfitQuota, Logger);
            ScrapAmountPatch.Initialize(_enableDifficultyScrap, _scrapD, _scrapC, _scrapB, _scrapA, _scrapS, _scrapSS, _scrapUnknown, _blockedWorldScrapItems, Logger);
            EnemySpawnTimingPatch.Initialize(_compensateEnemySchedule, _enemyScheduleMultiplier, _enableDaySpeed, _daySpeedMultiplier, _minimumInsideEnemies, _minimumOutsideEnemies, Logger);
            JesterBalancePatch.Initialize(_killableOpenJester, _boomboxCalmsJester, _jesterBoomboxRadius, _jesterBoomboxCalmTime, Logger);
            TerminalMoonPricePatch.Initialize(_showMoonPrices, _moonSortingMode, _showMoonDifficulty, _colorMoonDetails, Logger);
            NavigationScanPatch.Initialize(_showShipScanNode, _showMainEntranceScanNode, _navigationScanRange, _navigationScanViewAngle, _navigationScanDuration);
            InteriorWeightPatch.Initialize(_compressInteriorWeights, _interiorWeightExponent, _minecraftInteriorWeightPercent, Logger);
            TextureClarityPatch.Initialize(_enableTextureClarity, _textureMipmapLimit, _enableTextureStreaming, _forceAnisotropicFiltering, Logger);
            MotionBlurPatch.Initialize(_disableMotionBlur, Logger);
            ReflectionProbeGuard.Initialize(_limitReflectionProbes, _maxRealtimeReflectionProbes, Logger);
            MoonUnlockPatch.Initialize(_enablePermanentMoonUnlocks, _resetMoonUnlocksWithSave, Logger);
            ReviveSystem.Initialize(_enableRevives, _revivesPerPlayer, _reviveWindow, _reviveHoldTime, _reviveKey, _reviveHealth, _requireBodyInShip, _confirmBodyTeleport, _resetPoltergeistAfterRevive, Logger);
            MaskedPossessionSystem.Initialize(_maskedPossessionKey, _maskedEmoteKey, _maskedWalkSpeed, _maskedSprintSpeed, Logger);
            SmileBalancePatch.Initialize(_rebalanceSmile, _smileSpeedPercent, _smileVisibleDistance, Logger);
            DiceEnemyHazardBalance.Initialize(_hazardKillDiceEnemies, _hazardKillDiceEnemyNames, _hazardKillDiceEnemyHealth, Logger);
            BeltBagRules.Initialize(_beltBagAllowedItems, Logger);
            LateJoinRepair.Initialize(_repairStalledLateJoins, Logger);
            Scp999PurchaseSystem.Initialize(_enableScp999Purchase, _scp999Price, Logger);
            MimicsInteriorPatch.Initialize(_enableMimicsOnCustomInteriors, _addMimicDoorFrames, _boostMimicSpawnCount, Logger);
            FeioparOutdoorPatch.Initialize(_keepFeioparOutside, Logger);
            SurfacedHazardFilter.Initialize(_disableSurfacedSeamines, _seamineInteriorBlocklist, Logger);
            // Each Initialize above has already run, so every feature class is configured before
            // any patch installed below can be called by the game.
            if (_guardTerminalObjects.Value)
            {
                // The logger is set only when the method exists, right before the prefix is
                // attached.
                var terminalUpdate = AccessTools.Method(typeof(TerminalAccessibleObject), "Update");
                if (terminalUpdate != null)
                {
                    TerminalAccessibleObjectGuard.SetLogger(Logger);
                    _harmony.Patch(terminalUpdate, prefix: new HarmonyMethod(typeof(TerminalAccessibleObjectGuard), nameof(TerminalAccessibleObjectGuard.Prefix)));
                }
            }
            if (_guardHoarderBugItems.Value)
            {
                // CheckLineOfSightForItem is the Hoarder Bug's item search. The guard's prefix
                // runs before each search.
                var hoarderSearch = AccessTools.Method(typeof(HoarderBugAI), "CheckLineOfSightForItem");
                if (hoarderSearch != null)
                {
                    HoarderBugItemGuard.SetLogger(Logger);
                    _harmony.Patch(hoarderSearch, prefix: new HarmonyMethod(typeof(HoarderBugItemGuard), nameof(HoarderBugItemGuard.Prefix)));
                }
            }
            // TimeSpeedPatch brackets MoveGlobalTime. Prefix runs before it, Restore runs as a
            // postfix after a normal return, and Finalizer runs after either a normal return or an
            // exception. That makes the finalizer the only step that still runs when
            // MoveGlobalTime throws.
            var moveTime = AccessTools.Method(typeof(TimeOfDay), "MoveGlobalTime");
            if (moveTime != null)
            {
                _harmony.Patch(
                    moveTime,
                    prefix: new HarmonyMethod(typeof(TimeSpeedPatch), nameof(TimeSpeedPatch.Prefix)),
                    postfix: new HarmonyMethod(typeof(TimeSpeedPatch), nameof(TimeSpeedPatch.Restore)),
                    finalizer: new HarmonyMethod(typeof(TimeSpeedPatch), nameof(TimeSpeedPatch.Finalizer)));
            }

            // The postfix runs after the game has computed the new quota, so QuotaCapPatch works
            // on the value the game produced.
            var setQuota = AccessTools.Method(typeof(TimeOfDay), "SetNewProfitQuota");
            if (setQuota != null)
            {
                _harmony.Patch(setQuota, postfix: new HarmonyMethod(typeof(QuotaCapPatch), nameof(QuotaCapPatch.Postfix)));
            }

            // Priority.Last makes this the last prefix and the last postfix on SpawnScrapInLevel.
            // Other mods' prefixes run before ScrapAmountPatch.Prefix, and their postfixes run
            // before Restore. The finalizer covers an exception thrown in between.
            var spawnScrap = AccessTools.Method(typeof(RoundManager), "SpawnScrapInLevel");
            if (spawnScrap != null)
            {
                _harmony.Patch(
                    spawnScrap,
                    prefix: new HarmonyMethod(typeof(ScrapAmountPatch), nameof(ScrapAmountPatch.Prefix)) { priority = Priority.Last },
                    postfix: new HarmonyMethod(typeof(ScrapAmountPatch), nameof(ScrapAmountPatch.Restore)) { priority = Priority.Last },
                    finalizer: new HarmonyMethod(typeof(ScrapAmountPatch), nameof(ScrapAmountPatch.Finalizer)));
            }

            // EnemySpawnTimingPatch acts at two points: after the game plots the next hour's
            // enemies, and before BeginEnemySpawning starts the round's spawning.
            var plotEnemies = AccessTools.Method(typeof(RoundManager), "PlotOutEnemiesForNextHour");
            if (plotEnemies != null)
            {
                _harmony.Patch(plotEnemies, postfix: new HarmonyMethod(typeof(EnemySpawnTimingPatch), nameof(EnemySpawnTimingPatch.Postfix)));
            }

            var beginSpawning = AccessTools.Method(typeof(RoundManager), "BeginEnemySpawning");
            if (beginSpawning != null)
            {
                _harmony.Patch(beginSpawning, prefix: new HarmonyMethod(typeof(EnemySpawnTimingPatch), nameof(EnemySpawnTimingPatch.BeginPrefix)));
            }

            // The Jester's Update gets both a prefix and a postfix, while DoAIInterval gets a
            // separate prefix below. Both come from JesterBalancePatch.
            var jesterUpdate = AccessTools.Method(typeof(JesterAI), "Update");
            if (jesterUpdate != null)
            {
                _harmony.Patch(jesterUpdate, prefix: new HarmonyMethod(typeof(JesterBalancePatch), nameof(JesterBalancePatch.UpdatePrefix)), postfix: new HarmonyMethod(typeof(JesterBalancePatch), nameof(JesterBalancePatch.UpdatePostfix)));
            }

            var jesterInterval = AccessTools.Method(typeof(JesterAI), "DoAIInterval");
            if (jesterInterval != null)
            {
                _harmony.Patch(jesterInterval, prefix: new HarmonyMethod(typeof(JesterBalancePatch), nameof(JesterBalancePatch.DoAIIntervalPrefix)));
            }

            // HitEnemy is the base EnemyAI method. This postfix runs for every enemy whose hit
            // reaches the base method, so JesterBalancePatch.HitPostfix receives calls for all
            // enemy types, not only Jesters.
            var hitEnemy = AccessTools.Method(typeof(EnemyAI), "HitEnemy");
            if (hitEnemy != null)
            {
                _harmony.Patch(hitEnemy, postfix: new HarmonyMethod(typeof(JesterBalancePatch), nameof(JesterBalancePatch.HitPostfix)));
            }

            // BabyUpdate gets ManeaterObservationGuard's prefix whenever the method exists. No
            // setting controls this guard.
            var maneaterObservation = AccessTools.Method(typeof(CaveDwellerAI), "BabyUpdate");
            if (maneaterObservation != null)
            {
                ManeaterObservationGuard.SetLogger(Logger);
                _harmony.Patch(maneaterObservation, prefix: new HarmonyMethod(typeof(ManeaterObservationGuard), nameof(ManeaterObservationGuard.Prefix)));
            }

            // Priority.First puts this prefix before other prefixes on TextPostProcess, and
            // Priority.Last puts the postfix after other postfixes. TerminalMoonPricePatch
            // therefore sees the input before other prefixes change it and has the last word on
            // the output.
            var terminalProcess = AccessTools.Method(typeof(Terminal), "TextPostProcess");
            if (terminalProcess != null)
            {
                _harmony.Patch(
                    terminalProcess,
                    prefix: new HarmonyMethod(typeof(TerminalMoonPricePatch), nameof(TerminalMoonPricePatch.Prefix)) { priority = Priority.First },
                    postfix: new HarmonyMethod(typeof(TerminalMoonPricePatch), nameof(TerminalMoonPricePatch.Postfix)) { priority = Priority.Last });
            }

            // Command parsing is bracketed by CommandPrefix and CommandPostfix from the same class
            // that edits the moons catalogue text.
            var terminalCommand = AccessTools.Method(typeof(Terminal), "ParsePlayerSentence");
            if (terminalCommand != null)
            {
                _harmony.Patch(
                    terminalCommand,
                    prefix: new HarmonyMethod(typeof(TerminalMoonPricePatch), nameof(TerminalMoonPricePatch.CommandPrefix)),
                    postfix: new HarmonyMethod(typeof(TerminalMoonPricePatch), nameof(TerminalMoonPricePatch.CommandPostfix)));
            }
            // MoonUnlockPatch reaches the terminal through this postfix right after Terminal.Start
            // has run.
            var terminalStart = AccessTools.Method(typeof(Terminal), "Start");
            if (terminalStart != null)
            {
                _harmony.Patch(terminalStart, postfix: new HarmonyMethod(typeof(MoonUnlockPatch), nameof(MoonUnlockPatch.TerminalStartPostfix)));
            }
            // BeltBagRules.Prefix runs before the belt bag's left and right interaction.
            var beltBagInteract = AccessTools.Method(typeof(BeltBagItem), "ItemInteractLeftRight");
            if (beltBagInteract != null)
            {
                _harmony.Patch(beltBagInteract, prefix: new HarmonyMethod(typeof(BeltBagRules), nameof(BeltBagRules.Prefix)));
            }
            // LateJoinRepair sees each player-connected RPC before the game handles it.
            var playerConnected = AccessTools.Method(typeof(StartOfRound), "OnPlayerConnectedClientRpc");
            if (playerConnected != null)
            {
                _harmony.Patch(playerConnected, prefix: new HarmonyMethod(typeof(LateJoinRepair), nameof(LateJoinRepair.PlayerConnectedPrefix)));
            }

            // The route-purchase method gets the first prefix, the last postfix and a finalizer.
            // MoonUnlockPatch therefore observes the call before and after all other patches, and
            // also when the call throws.
            var changeLevel = AccessTools.Method(typeof(Terminal), "LoadNewNodeIfAffordable");
            if (changeLevel != null)
            {
                _harmony.Patch(
                    changeLevel,
                    prefix: new HarmonyMethod(typeof(MoonUnlockPatch), nameof(MoonUnlockPatch.PurchasePrefix)) { priority = Priority.First },
                    postfix: new HarmonyMethod(typeof(MoonUnlockPatch), nameof(MoonUnlockPatch.PurchasePostfix)) { priority = Priority.Last },
                    finalizer: new HarmonyMethod(typeof(MoonUnlockPatch), nameof(MoonUnlockPatch.PurchaseFinalizer)));
            }

            // The save reset is prefixed, so MoonUnlockPatch runs before the game clears its saved
            // values.
            var resetSave = AccessTools.Method(typeof(GameNetworkManager), "ResetSavedGameValues");
            if (resetSave != null)
            {
                _harmony.Patch(resetSave, prefix: new HarmonyMethod(typeof(MoonUnlockPatch), nameof(MoonUnlockPatch.ResetSavePrefix)));
            }

            // Disconnect carries patches from two feature classes: MoonUnlockPatch's prefix and
            // ReviveSystem's postfix.
            var disconnect = AccessTools.Method(typeof(GameNetworkManager), "Disconnect");
            if (disconnect != null)
            {
                _harmony.Patch(
                    disconnect,
                    prefix: new HarmonyMethod(typeof(MoonUnlockPatch), nameof(MoonUnlockPatch.DisconnectPrefix)),
                    postfix: new HarmonyMethod(typeof(ReviveSystem), nameof(ReviveSystem.DisconnectPostfix)));
            }

            // ReviveSystem follows the round through three postfixes: game start, the end-of-round
            // revive of dead players, and each client-side player death.
            var startGame = AccessTools.Method(typeof(StartOfRound), "StartGame");
            if (startGame != null)
            {
                _harmony.Patch(startGame, postfix: new HarmonyMethod(typeof(ReviveSystem), nameof(ReviveSystem.StartGamePostfix)));
            }

            var reviveDeadPlayers = AccessTools.Method(typeof(StartOfRound), "ReviveDeadPlayers");
            if (reviveDeadPlayers != null)
            {
                _harmony.Patch(reviveDeadPlayers, postfix: new HarmonyMethod(typeof(ReviveSystem), nameof(ReviveSystem.RoundRevivePostfix)));
            }

            var killPlayerRpc = AccessTools.Method(typeof(GameNetcodeStuff.PlayerControllerB), "KillPlayerClientRpc");
            if (killPlayerRpc != null)
            {
                _harmony.Patch(killPlayerRpc, postfix: new HarmonyMethod(typeof(ReviveSystem), nameof(ReviveSystem.KillPlayerClientRpcPostfix)));
            }

            // Both slot methods get a prefix, a postfix and a finalizer from InventorySlotGuard.
            // The logger is set after patching, which is still inside Awake.
            if (_guardInvalidInventorySlots.Value)
            {
                var firstEmpty = AccessTools.Method(typeof(GameNetcodeStuff.PlayerControllerB), "FirstEmptyItemSlot");
                if (firstEmpty != null)
                {
                    _harmony.Patch(
                        firstEmpty,
                        prefix: new HarmonyMethod(typeof(InventorySlotGuard), nameof(InventorySlotGuard.FirstEmptyPrefix)),
                        postfix: new HarmonyMethod(typeof(InventorySlotGuard), nameof(InventorySlotGuard.FirstEmptyPostfix)),
                        finalizer: new HarmonyMethod(typeof(InventorySlotGuard), nameof(InventorySlotGuard.FirstEmptyFinalizer)));
                }

                var switchSlot = AccessTools.Method(typeof(GameNetcodeStuff.PlayerControllerB), "SwitchToItemSlot");
                if (switchSlot != null)
                {
                    _harmony.Patch(
                        switchSlot,
                        prefix: new HarmonyMethod(typeof(InventorySlotGuard), nameof(InventorySlotGuard.SwitchPrefix)),
                        postfix: new HarmonyMethod(typeof(InventorySlotGuard), nameof(InventorySlotGuard.SwitchPostfix)),
                        finalizer: new HarmonyMethod(typeof(InventorySlotGuard), nameof(InventorySlotGuard.SwitchFinalizer)));
                }

                InventorySlotGuard.SetLogger(Logger);
            }

            // KillEnemy and KillEnemyOnOwnerClient share the same prefix and postfix, and HitEnemy
            // and HitEnemyOnLocalClient share PlayerDamagePrefix. HitEnemy therefore also carries
            // the Jester postfix installed above; Harmony keeps patches from separate calls on one
            // method.
            var kill = AccessTools.Method(typeof(EnemyAI), "KillEnemy");
            if (kill != null)
            {
                _harmony.Patch(kill, prefix: new HarmonyMethod(typeof(DiceEnemyHazardBalance), nameof(DiceEnemyHazardBalance.KillPrefix)), postfix: new HarmonyMethod(typeof(DiceEnemyHazardBalance), nameof(DiceEnemyHazardBalance.KillPostfix)));
            }
            var killClient = AccessTools.Method(typeof(EnemyAI), "KillEnemyOnOwnerClient");
            if (killClient != null)
            {
                _harmony.Patch(killClient, prefix: new HarmonyMethod(typeof(DiceEnemyHazardBalance), nameof(DiceEnemyHazardBalance.KillPrefix)), postfix: new HarmonyMethod(typeof(DiceEnemyHazardBalance), nameof(DiceEnemyHazardBalance.KillPostfix)));
            }
            var hit = AccessTools.Method(typeof(EnemyAI), "HitEnemy");
            if (hit != null)
            {
                _harmony.Patch(hit, prefix: new HarmonyMethod(typeof(DiceEnemyHazardBalance), nameof(DiceEnemyHazardBalance.PlayerDamagePrefix)));
            }
            var hitClient = AccessTools.Method(typeof(EnemyAI), "HitEnemyOnLocalClient");
            if (hitClient != null)
            {
                _harmony.Patch(hitClient, prefix: new HarmonyMethod(typeof(DiceEnemyHazardBalance), nameof(DiceEnemyHazardBalance.PlayerDamagePrefix)));
            }
            // ReviveSystem prefixes the teleporter button RPC and chat submission, so it can act
            // before either runs.
            var teleporter = AccessTools.Method(typeof(ShipTeleporter), "PressTeleportButtonServerRpc");
            if (teleporter != null)
            {
                _harmony.Patch(teleporter, prefix: new HarmonyMethod(typeof(ReviveSystem), nameof(ReviveSystem.TeleporterPrefix)));
            }
            var chatSubmit = AccessTools.Method(typeof(HUDManager), "SubmitChat_performed");
            if (chatSubmit != null)
            {
                _harmony.Patch(chatSubmit, prefix: new HarmonyMethod(typeof(ReviveSystem), nameof(ReviveSystem.ChatSubmitPrefix)));
            }
            // NavigationScanPatch acts after scan nodes are assigned and again after every
            // HUDManager.Update.
            var assignNodes = AccessTools.Method(typeof(HUDManager), "AssignNewNodes");
            if (assignNodes != null)
            {
                _harmony.Patch(assignNodes, postfix: new HarmonyMethod(typeof(NavigationScanPatch), nameof(NavigationScanPatch.Postfix)));
            }

            var hudUpdate = AccessTools.Method(typeof(HUDManager), "Update");
            if (hudUpdate != null)
            {
                _harmony.Patch(hudUpdate, postfix: new HarmonyMethod(typeof(NavigationScanPatch), nameof(NavigationScanPatch.UpdatePostfix)));
            }

            // Installed last, and only when the dungeon manager type is loaded.
            PatchInteriorWeights();
        }

        /// <summary>
        /// Installs a finalizer-only guard on OccludeAudio.Update. Unlike the other optional
        /// patches, a method that is not found returns here without logging anything.
        /// </summary>
        private void PatchOccludedAudio()
        {
            var update = AccessTools.Method(typeof(OccludeAudio), "Update");
            if (update == null)
            {
                return;
            }

            OccludedAudioGuard.SetLogger(Logger);
            _harmony.Patch(
                update,
                finalizer: new HarmonyMethod(typeof(OccludedAudioGuard), nameof(OccludedAudioGuard.Finalizer)));
            Logger.LogInfo("OccludeAudio exception guard enabled.");
        }

        /// <summary>
        /// Runs from Start and installs patches on other mods' types. Every block goes through
        /// TryLatePatch, so an exception in one block is logged under its label and the remaining
        /// blocks still run. Some blocks are gated by a setting outside the call, one checks its
        /// setting inside, and the rest install whenever their target type is found.
        /// </summary>
        private void PatchLateCompatibilityGuards()
        {
            // These two helpers throw MissingMethodException when their target type exists but a
            // required method does not. TryLatePatch turns that exception into a logged error.
            TryLatePatch("Herobrine rebalance", PatchHerobrineBalance);
            TryLatePatch("Football rebalance", PatchFootballBalance);
            TryLatePatch("Wesley Smile balance", () =>
            {
                // Both the type and its Start method must resolve. SmileBalancePatch receives the
                // type before Start is patched. This block is not gated; the Smile toggle was
                // already handed to SmileBalancePatch in PatchGameplaySettings.
                var type = FindType("WesleysInteriorTools.EnemyAiChanges.DiscmanVariant");
                var start = type == null ? null : AccessTools.Method(type, "Start");
                if (start == null) return;
                SmileBalancePatch.SetType(type);
                _harmony.Patch(start, postfix: new HarmonyMethod(typeof(SmileBalancePatch), nameof(SmileBalancePatch.StartPostfix)) { priority = Priority.Last });
                Logger.LogInfo("Wesley Smile speed and visibility balance enabled.");
            });
            TryLatePatch("Dawn invalid tile-set injection guard", () =>
            {
                var type = FindType("Dawn.DungeonRegistrationHandler");
                var tryInjectTileSets = type == null ? null : AccessTools.Method(type, "TryInjectTileSets");
                if (tryInjectTileSets == null) return;
                DawnTileSetInjectionGuard.SetLogger(Logger);
                // A finalizer alone is attached, so DawnTileSetInjectionGuard only acts after
                // TryInjectTileSets has returned or thrown.
                _harmony.Patch(tryInjectTileSets, finalizer: new HarmonyMethod(typeof(DawnTileSetInjectionGuard), nameof(DawnTileSetInjectionGuard.Finalizer)));
                Logger.LogInfo("Dawn invalid tile-set injection guard enabled.");
            });
            TryLatePatch("legacy MaskedInvisFix conflict", () =>
            {
                // Nothing is patched here. A static field on another plugin's type, public or not,
                // is set to false directly through reflection. If the field is not found, the
                // block returns silently.
                var plugin = FindType("MaskedInvisFix.Plugin");
                var field = plugin?.GetField("MaskedInvisibilityFix", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                if (field == null) return;
                field.SetValue(null, false);
                Logger.LogInfo("Disabled legacy MaskedInvisFix model toggling so the current Masked animation pipeline can run normally.");
            });
            TryLatePatch("Mirage null Masked animator-controller guard", () =>
            {
                // The hook is a nested type named with the + separator that Assembly.GetType
                // expects. Before its Invoke is patched, a last-priority postfix is placed on the
                // vanilla MaskedPlayerEnemy.Start. Invoke then gets a first prefix and a last
                // postfix.
                var hook = FindType("Mirage.Hook.MaskedPlayerEnemy+hookMaskedEnemy@19");
                var invoke = hook == null ? null : AccessTools.Method(hook, "Invoke");
                if (invoke == null) return;
                MirageMaskedAnimatorGuard.SetLogger(Logger);
                var vanillaStart = AccessTools.Method(typeof(MaskedPlayerEnemy), "Start");
                if (vanillaStart != null)
                {
                    _harmony.Patch(vanillaStart, postfix: new HarmonyMethod(typeof(MirageMaskedAnimatorGuard), nameof(MirageMaskedAnimatorGuard.CaptureAfterVanillaStart)) { priority = Priority.Last });
                }
                _harmony.Patch(invoke,
                    prefix: new HarmonyMethod(typeof(MirageMaskedAnimatorGuard), nameof(MirageMaskedAnimatorGuard.Prefix)) { priority = Priority.First },
                    postfix: new HarmonyMethod(typeof(MirageMaskedAnimatorGuard), nameof(MirageMaskedAnimatorGuard.Postfix)) { priority = Priority.Last });
                Logger.LogInfo("Mirage null Masked animator-controller guard enabled.");
            });
            TryLatePatch("Coroner non-player collider guard", () =>
            {
                // This guard targets Coroner's own Postfix method, not a game method. The type of
                // its first parameter is read and, when that parameter is by reference, unwrapped
                // with GetElementType. CoronerOutOfBoundsGuard therefore receives the plain type,
                // or null when Postfix has no parameters.
                var patchType = FindType("Coroner.Patch.OutOfBoundsTriggerOnTriggerEnterPatch");
                var original = patchType?.GetMethod("Postfix", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                if (original == null) return;
                var parameterType = original.GetParameters().FirstOrDefault()?.ParameterType;
                if (parameterType != null && parameterType.IsByRef) parameterType = parameterType.GetElementType();
                CoronerOutOfBoundsGuard.Initialize(parameterType, Logger);
                _harmony.Patch(original,
                    prefix: new HarmonyMethod(typeof(CoronerOutOfBoundsGuard), nameof(CoronerOutOfBoundsGuard.Prefix)));
                Logger.LogInfo("Coroner non-player out-of-bounds collider guard enabled.");
            });
            TryLatePatch("Coroner Mimics API compatibility", () =>
            {
                // Only nested types of MimicDoorAttackPatch that have a playerId field are
                // scanned. In them, every parameterless instance method whose name ends in b__1
                // gets DisplayActionPrefix.
                var type = FindType("CoronerMimics.Patch.MimicDoorAttackPatch");
                if (type == null) return;
                CoronerMimicsCompatibility.Initialize(type, Logger);

                foreach (var nested in type.GetNestedTypes(BindingFlags.NonPublic | BindingFlags.Public))
                {
                    if (AccessTools.Field(nested, "playerId") == null)
                    {
                        continue;
                    }

                    foreach (var method in nested.GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
                    {
                        if (method.Name.EndsWith("b__1", StringComparison.Ordinal) && method.GetParameters().Length == 0)
                        {
                            _harmony.Patch(method, prefix: new HarmonyMethod(typeof(CoronerMimicsCompatibility), nameof(CoronerMimicsCompatibility.DisplayActionPrefix)));
                        }
                    }
                }

                // Methods in the nested <>c type are matched by ordinal name suffix. b__0_0,
                // b__0_2 and b__0_3 get SkipConsoleAction, b__0_4 gets QuietItemAction, and any
                // other suffix, such as b__0_1, is left unpatched.
                var container = type.GetNestedType("<>c", BindingFlags.NonPublic);
                if (container != null)
                {
                    foreach (var method in container.GetMethods(BindingFlags.Instance | BindingFlags.NonPublic))
                    {
                        if (method.Name.EndsWith("b__0_0", StringComparison.Ordinal) ||
                            method.Name.EndsWith("b__0_2", StringComparison.Ordinal) ||
                            method.Name.EndsWith("b__0_3", StringComparison.Ordinal))
                        {
                            _harmony.Patch(method, prefix: new HarmonyMethod(typeof(CoronerMimicsCompatibility), nameof(CoronerMimicsCompatibility.SkipConsoleAction)));
                        }
                        else if (method.Name.EndsWith("b__0_4", StringComparison.Ordinal))
                        {
                            _harmony.Patch(method, prefix: new HarmonyMethod(typeof(CoronerMimicsCompatibility), nameof(CoronerMimicsCompatibility.QuietItemAction)));
                        }
                    }
                }
                Logger.LogInfo("Coroner Mimics updated-API compatibility and verbose coroutine logging guard enabled.");
            });
            TryLatePatch("HornMoan audio cache", () =>
            {
                // Requires both the AudioPatch method and the clips field. The FieldInfo itself,
                // not the field's current value, is handed to HornMoanCachePatch.
                var type = FindType("HornMoan.PipePatch");
                var method = type == null ? null : AccessTools.Method(type, "AudioPatch");
                var clips = type == null ? null : AccessTools.Field(type, "clips");
                if (method == null || clips == null) return;
                HornMoanCachePatch.Initialize(clips, Logger);
                _harmony.Patch(method, prefix: new HarmonyMethod(typeof(HornMoanCachePatch), nameof(HornMoanCachePatch.Prefix)));
                Logger.LogInfo("HornMoan repeated audio-file loading guard enabled.");
            });
            // Gated outside the lambda, so the whole Symbiosis and dice block is skipped when the
            // setting is off.
            if (_hostOnlyHoarderItemUse.Value)
            {
                TryLatePatch("Symbiosis Hoarder Bug item-use authority", () =>
                {
                    var behaviour = FindType("Symbiosis.ModBehaviours.Mod_HoarderBug");
                    var preStart = behaviour == null ? null : AccessTools.Method(behaviour, "PreStart");
                    var useItem = behaviour == null ? null : AccessTools.Method(behaviour, "HoarderBugUseItem");
                    var postKill = behaviour == null ? null : AccessTools.Method(behaviour, "PostKillEnemy");
                    // Returns only when all three methods are absent. Any that resolve are patched
                    // individually, with PreStart and HoarderBugUseItem sharing one prefix.
                    if (preStart == null && useItem == null && postKill == null) return;
                    var prefix = new HarmonyMethod(typeof(SymbiosisHoarderItemUsePatch), nameof(SymbiosisHoarderItemUsePatch.Prefix));
                    if (preStart != null) _harmony.Patch(preStart, prefix: prefix);
                    if (useItem != null) _harmony.Patch(useItem, prefix: prefix);
                    if (postKill != null) _harmony.Patch(postKill, prefix: new HarmonyMethod(typeof(SymbiosisHoarderItemUsePatch), nameof(SymbiosisHoarderItemUsePatch.SafeDeathDropPrefix)));

                    // The dice mod is optional within this block. When its base type is not found,
                    // the Hoarder Bug patches above stay installed and
                    // SymbiosisHoarderItemUsePatch.Initialize is never called.
                    var dieBase = FindType("MysteryDice.Dice.DieBehaviour");
                    if (dieBase != null)
                    {
                        var dropAndBlock = AccessTools.Method(dieBase, "DropAndBlock");
                        if (dropAndBlock != null)
                        {
                            _harmony.Patch(dropAndBlock, prefix: new HarmonyMethod(typeof(SymbiosisHoarderItemUsePatch), nameof(SymbiosisHoarderItemUsePatch.EnemyDiePrefix)));
                        }

                        // Every type in the dice assembly that is assignable to DieBehaviour, the
                        // base itself included, is checked for a Roll method it declares.
                        // DeclaredOnly keeps an inherited Roll from being patched a second time
                        // through each subclass.
                        foreach (var type in dieBase.Assembly.GetTypes().Where(type => dieBase.IsAssignableFrom(type)))
                        {
                            var roll = type.GetMethod("Roll", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                            if (roll != null)
                            {
                                _harmony.Patch(
                                    roll,
                                    prefix: new HarmonyMethod(typeof(SymbiosisHoarderItemUsePatch), nameof(SymbiosisHoarderItemUsePatch.RollPrefix)),
                                    postfix: new HarmonyMethod(typeof(SymbiosisHoarderItemUsePatch), nameof(SymbiosisHoarderItemUsePatch.RollPostfix)),
                                    finalizer: new HarmonyMethod(typeof(SymbiosisHoarderItemUsePatch), nameof(SymbiosisHoarderItemUsePatch.RollFinalizer)));
                            }
                        }

                        // Initialize runs after all Roll patches are installed, and only on the
                        // path where the dice base type was found.
                        SymbiosisHoarderItemUsePatch.Initialize(dieBase, Logger);
                    }
                    Logger.LogInfo("Symbiosis Hoarder Bug held-item use is now controlled by the host only.");
                });
            }
            if (_addMimicDoorFrames.Value)
            {
                TryLatePatch("Mimics custom-interior original walls", () =>
                {
                    // Adds a postfix to the Mimics API's OnMimicCreated, so MimicsInteriorPatch
                    // runs after each fake exit is created.
                    var mimics = FindType("Mimics.API.MainMimicsAPI");
                    var created = mimics == null ? null : AccessTools.Method(mimics, "OnMimicCreated");
                    if (created == null) return;
                    _harmony.Patch(created, postfix: new HarmonyMethod(typeof(MimicsInteriorPatch), nameof(MimicsInteriorPatch.OnMimicCreatedPostfix)));
                    Logger.LogInfo("Mimics custom-interior original-wall preservation enabled.");
                });
            }
            // Unlike most blocks, the urchin setting is checked inside the lambda, after the type
            // lookup. When it is off, nothing is initialized or patched. Initialize runs before
            // the Update prefix is attached.
            TryLatePatch("Urchin rebalance", () =>
            {
                var type = FindType("Surfaced.UrchinAI");
                if (type == null || !_rebalanceUrchins.Value) return;
                UrchinBalancePatch.Initialize(type, _rebalanceUrchins, _urchinMaxCount, _urchinSpawnPercent, _disableUrchinSplitting, Logger);
                var originalUpdate = AccessTools.Method(type, "Update");
                if (originalUpdate != null) _harmony.Patch(originalUpdate, prefix: new HarmonyMethod(typeof(UrchinBalancePatch), nameof(UrchinBalancePatch.UpdatePrefix)));
                Logger.LogInfo("Surfaced Urchin spawn and splitting rebalance enabled.");
            });
            if (_guardScaryTargeting.Value)
            {
                // MoveToClosestPlayer receives two patches from separate Patch calls:
                // ScaryTargetGuard's finalizer and ScaryCooldownPatch's prefix. The cooldown
                // patches live only inside this block, so turning the missing-target guard off
                // also drops the cooldown.
                TryLatePatch("Scary missing-target guard", () =>
                {
                    var scaryType = FindType("Scary.ScaryAI");
                    var method = scaryType == null ? null : AccessTools.Method(scaryType, "MoveToClosestPlayer");
                    if (method == null) return;
                    ScaryTargetGuard.SetLogger(Logger);
                    _harmony.Patch(method, finalizer: new HarmonyMethod(typeof(ScaryTargetGuard), nameof(ScaryTargetGuard.Finalizer)));
                    ScaryCooldownPatch.Initialize(scaryType, _scaryAttackCooldown, Logger);
                    _harmony.Patch(method, prefix: new HarmonyMethod(typeof(ScaryCooldownPatch), nameof(ScaryCooldownPatch.MovePrefix)));
                    var teleport = AccessTools.Method(scaryType, "PerformTeleportIfFacingPlayer");
                    if (teleport != null) _harmony.Patch(teleport, prefix: new HarmonyMethod(typeof(ScaryCooldownPatch), nameof(ScaryCooldownPatch.TeleportPrefix)));
                    var scare = AccessTools.Method(scaryType, "EmitPSClientRpc");
                    if (scare != null) _harmony.Patch(scare, postfix: new HarmonyMethod(typeof(ScaryCooldownPatch), nameof(ScaryCooldownPatch.ScarePostfix)));
                    Logger.LogInfo("Scary missing-target fix enabled.");
                });
            }
            if (_guardBetterSprayPaint.Value)
            {
                TryLatePatch("Better Spray Paint guard", () =>
                {
                    // Update gets a prefix and a finalizer, and the InActiveSlot getter gets a
                    // finalizer. A later block under the same setting adds a prefix to that same
                    // getter.
                    var type = FindType("BetterSprayPaint.Ngo.SprayPaintItemNetExt");
                    var update = type == null ? null : AccessTools.Method(type, "Update");
                    if (update == null) return;
                    BetterSprayPaintGuard.SetLogger(Logger);
                    _harmony.Patch(update,
                        prefix: new HarmonyMethod(typeof(BetterSprayPaintGuard), nameof(BetterSprayPaintGuard.Prefix)),
                        finalizer: new HarmonyMethod(typeof(BetterSprayPaintGuard), nameof(BetterSprayPaintGuard.Finalizer)));
                    var activeSlot = AccessTools.PropertyGetter(type, "InActiveSlot");
                    if (activeSlot != null)
                    {
                        _harmony.Patch(activeSlot, finalizer: new HarmonyMethod(typeof(BetterSprayPaintGuard), nameof(BetterSprayPaintGuard.ActiveSlotFinalizer)));
                    }
                    Logger.LogInfo("Better Spray Paint detached-item guard enabled.");
                });
            }
            if (_fixEmergencyDiceMappings.Value)
            {
                TryLatePatch("Emergency Dice repeated setup", () =>
                {
                    // Looked up again independently of the Symbiosis block, so this block works
                    // even when that one is disabled. Both blocks may patch types in the same dice
                    // assembly.
                    var dieBase = FindType("MysteryDice.Dice.DieBehaviour");
                    if (dieBase == null) return;
                    EmergencyDiceGuard.Initialize(dieBase, Logger);
                    // Counts only die types that declare their own SetupRollToEffectMapping. The
                    // total appears in the final log line, for example "for 0 die types" when none
                    // declare it.
                    var guarded = 0;
                    foreach (var type in dieBase.Assembly.GetTypes().Where(type => dieBase.IsAssignableFrom(type)))
                    {
                        var method = type.GetMethod("SetupRollToEffectMapping", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                        if (method == null)
                        {
                            continue;
                        }

                        _harmony.Patch(method, prefix: new HarmonyMethod(typeof(EmergencyDiceGuard), nameof(EmergencyDiceGuard.MappingPrefix)));
                        guarded++;
                    }

                    // The Bertha lever and networker RPC patches do not depend on the die loop.
                    // Each is skipped on its own when its type or method is not found.
                    var bertha = FindType("MysteryDice.Effects.BerthaLever");
                    var spawnBertha = bertha == null ? null : AccessTools.Method(bertha, "SpawnBerthaOnLever");
                    if (spawnBertha != null)
                    {
                        _harmony.Patch(spawnBertha, prefix: new HarmonyMethod(typeof(EmergencyDiceGuard), nameof(EmergencyDiceGuard.BerthaPrefix)));
                    }

                    var networker = FindType("MysteryDice.Networker");
                    var movingTraps = networker == null ? null : AccessTools.Method(networker, "MovingTrapsInitServerRPC");
                    if (movingTraps != null)
                    {
                        _harmony.Patch(movingTraps, prefix: new HarmonyMethod(typeof(EmergencyDiceGuard), nameof(EmergencyDiceGuard.MovingTrapsPrefix)));
                    }

                    // Both teleport-overflow RPCs reuse MovingTrapsPrefix, the same prefix
                    // attached to MovingTrapsInitServerRPC.
                    foreach (var rpcName in new[] { "TPOverflowServerRPC", "TPOverflowOutsideServerRPC" })
                    {
                        var teleportOverflow = networker == null ? null : AccessTools.Method(networker, rpcName);
                        if (teleportOverflow != null)
                        {
                            _harmony.Patch(teleportOverflow, prefix: new HarmonyMethod(typeof(EmergencyDiceGuard), nameof(EmergencyDiceGuard.MovingTrapsPrefix)));
                        }
                    }
                    Logger.LogInfo($"Emergency Dice repeated mapping guard enabled for {guarded} die types.");
                });
            }
            if (_guardSurfacedNemoNavMesh.Value)
            {
                TryLatePatch("Surfaced Nemo NavMesh repair", () =>
                {
                    // This guard prefixes NemoAI.DoAIInterval. A separate, ungated block later
                    // prefixes NemoAI.Start with NemoNavMeshPatch.
                    var type = FindType("Surfaced.NemoAI");
                    var method = type == null ? null : AccessTools.Method(type, "DoAIInterval");
                    if (method == null)
                    {
                        return;
                    }

                    SurfacedNemoNavMeshGuard.SetLogger(Logger);
                    _harmony.Patch(method, prefix: new HarmonyMethod(typeof(SurfacedNemoNavMeshGuard), nameof(SurfacedNemoNavMeshGuard.Prefix)));
                    Logger.LogInfo("Surfaced Nemo NavMesh repair enabled.");
                });
            }
            if (_fixLethalCasinoHover.Value)
            {
                TryLatePatch("LethalCasino scrap-hover guard", () =>
                {
                    var type = FindType("LethalCasino.Patches.PlayerControllerBPatch");
                    var method = type == null ? null : AccessTools.Method(type, "ShowScrapValueHoverTip");
                    if (method == null)
                    {
                        return;
                    }

                    // RuntimeExceptionGuards.SetLogger is called in each of the three blocks that
                    // use the class. The logger is therefore set even when only one of those
                    // settings is enabled.
                    RuntimeExceptionGuards.SetLogger(Logger);
                    _harmony.Patch(method, finalizer: new HarmonyMethod(typeof(RuntimeExceptionGuards), nameof(RuntimeExceptionGuards.LethalCasinoHoverFinalizer)));
                    Logger.LogInfo("LethalCasino scrap-hover exception guard enabled.");
                });
            }
            TryLatePatch("Remnants item exclusion", () =>
            {
                // Installed whenever the Remnants method exists; no on/off setting gates it.
                // RemnantsItemGuard gets the blocked-items entry before its postfix is attached,
                // and the postfix runs after the list has been built.
                var type = FindType("Remnants.Behaviours.SpawnRemnantItemsBehaviour");
                var method = type == null ? null : AccessTools.Method(type, "GetAvailableNetworkRemnantItems");
                if (method == null)
                {
                    return;
                }

                RemnantsItemGuard.Initialize(_blockedRemnantsItems, Logger);
                _harmony.Patch(method, postfix: new HarmonyMethod(typeof(RemnantsItemGuard), nameof(RemnantsItemGuard.Postfix)));
                Logger.LogInfo("Remnants body-item exclusion guard enabled.");
            });
            if (_guardReservedItemAnimations.Value)
            {
                TryLatePatch("Reserved item animation guard", () =>
                {
                    var type = FindType("ReservedItemSlotCore.Patches.PlayerPatcher");
                    var method = type == null ? null : AccessTools.Method(type, "GrabReservedItemClientRpcPostfix");
                    if (method == null)
                    {
                        return;
                    }

                    RuntimeExceptionGuards.SetLogger(Logger);
                    _harmony.Patch(method, finalizer: new HarmonyMethod(typeof(RuntimeExceptionGuards), nameof(RuntimeExceptionGuards.ReservedItemAnimationFinalizer)));
                    Logger.LogInfo("Reserved item grab-animation exception guard enabled.");
                });
            }
            if (_guardHerobrineSpeedState.Value)
            {
                TryLatePatch("Herobrine speed guard", () =>
                {
                    // The same HerobrineAI type is patched in three separate places: the rebalance
                    // in PatchHerobrineBalance, this speed guard and the dropped-item repair
                    // below. Each patches a different method.
                    var type = FindType("Kittenji.HerobrineMod.HerobrineAI");
                    var method = type == null ? null : AccessTools.Method(type, "UpdateAgentSpeed");
                    if (method == null)
                    {
                        return;
                    }

                    RuntimeExceptionGuards.SetLogger(Logger);
                    _harmony.Patch(method, finalizer: new HarmonyMethod(typeof(RuntimeExceptionGuards), nameof(RuntimeExceptionGuards.HerobrineSpeedFinalizer)));
                    Logger.LogInfo("Herobrine speed-state exception guard enabled.");
                });
            }
            if (_fixHerobrineDroppedItems.Value)
            {
                TryLatePatch("Herobrine dropped-item repair", () =>
                {
                    var type = FindType("Kittenji.HerobrineMod.HerobrineAI");
                    var drop = type == null ? null : AccessTools.Method(type, "weight_DropAllItems");
                    if (drop == null) return;
                    HerobrineDropRepair.SetLogger(Logger);
                    // The prefix and postfix bracket weight_DropAllItems, so HerobrineDropRepair
                    // can act both before and after items leave the player's hands.
                    _harmony.Patch(drop,
                        prefix: new HarmonyMethod(typeof(HerobrineDropRepair), nameof(HerobrineDropRepair.Prefix)),
                        postfix: new HarmonyMethod(typeof(HerobrineDropRepair), nameof(HerobrineDropRepair.Postfix)));
                    Logger.LogInfo("Herobrine dropped-item pickup repair enabled.");
                });
            }
            if (_showGhostEnemyHealth.Value)
            {
                TryLatePatch("Poltergeist enemy-health display", () =>
                {
                    // The postfix runs after GetTipText has produced the ghost tooltip for an
                    // enemy.
                    var type = FindType("Poltergeist.GhostInteractibles.Specific.EnemyInteractible");
                    var tip = type == null ? null : AccessTools.Method(type, "GetTipText");
                    if (tip == null) return;
                    _harmony.Patch(tip, postfix: new HarmonyMethod(typeof(PoltergeistEnemyHealthPatch), nameof(PoltergeistEnemyHealthPatch.Postfix)));
                    Logger.LogInfo("Poltergeist enemy-health display enabled.");
                });
            }
            if (_resetPoltergeistAfterRevive.Value)
            {
                TryLatePatch("Poltergeist revive camera guard", () =>
                {
                    var type = FindType("Poltergeist.SpectatorCamController");
                    // EnableCam is prefixed, so PoltergeistReviveGuard runs before the ghost
                    // camera switches on.
                    var enable = type == null ? null : AccessTools.Method(type, "EnableCam");
                    if (enable == null) return;
                    _harmony.Patch(enable, prefix: new HarmonyMethod(typeof(PoltergeistReviveGuard), nameof(PoltergeistReviveGuard.EnableCamPrefix)));
                    Logger.LogInfo("Poltergeist revive camera guard enabled.");
                });
            }
            if (_restoreMaskedBodies.Value)
            {
                TryLatePatch("Masked corpse restoration", () =>
                {
                    // GetMethod with DeclaredOnly returns KillEnemy only if MaskedPlayerEnemy
                    // declares it itself. The inherited EnemyAI.KillEnemy would not match, which
                    // keeps this patch scoped to the Masked class instead of every enemy.
                    var kill = typeof(MaskedPlayerEnemy).GetMethod("KillEnemy", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                    if (kill == null) return;
                    MaskedBodyPatch.SetLogger(Logger);
                    // The postfix uses Priority.Last, so it runs after other postfixes on the
                    // Masked kill.
                    _harmony.Patch(kill,
                        prefix: new HarmonyMethod(typeof(MaskedBodyPatch), nameof(MaskedBodyPatch.Prefix)),
                        postfix: new HarmonyMethod(typeof(MaskedBodyPatch), nameof(MaskedBodyPatch.Postfix)) { priority = Priority.Last });
                    Logger.LogInfo("Masked player corpse restoration enabled.");
                });
            }
            TryLatePatch("Masked animation culling repair", () =>
            {
                // Ungated; MaskedAnimatorPatch's postfix runs last after every Masked Update.
                var update = AccessTools.Method(typeof(MaskedPlayerEnemy), "Update");
                if (update == null) return;
                MaskedAnimatorPatch.SetLogger(Logger);
                _harmony.Patch(update, postfix: new HarmonyMethod(typeof(MaskedAnimatorPatch), nameof(MaskedAnimatorPatch.Postfix)) { priority = Priority.Last });
                Logger.LogInfo("Masked animation culling repair enabled.");
            });
            TryLatePatch("Masked possession authority", () =>
            {
                // Possession uses this DoAIInterval prefix and the TooManyEmotes prefix below,
                // plus the Update and LateUpdate calls this plugin forwards each frame.
                var doAi = AccessTools.Method(typeof(MaskedPlayerEnemy), "DoAIInterval");
                if (doAi == null) return;
                _harmony.Patch(doAi, prefix: new HarmonyMethod(typeof(MaskedPossessionSystem), nameof(MaskedPossessionSystem.DoAiPrefix)));
            });
            TryLatePatch("Controlled Masked emote authority", () =>
            {
                var type = FindType("TooManyEmotes.Patches.MaskedEnemyPatcher");
                var method = type == null ? null : AccessTools.Method(type, "CalculateShouldEmoteChance");
                if (method == null) return;
                _harmony.Patch(method, prefix: new HarmonyMethod(typeof(MaskedPossessionSystem), nameof(MaskedPossessionSystem.TooManyEmotesAutoPrefix)));
                Logger.LogInfo("Controlled Masked automatic emotes disabled; manual random-emote key enabled.");
            });
            if (_guardBetterSprayPaint.Value)
            {
                TryLatePatch("BetterSprayPaint network-state compatibility", () =>
                {
                    // The second block under the spray paint setting. It adds a prefix to
                    // InActiveSlot, alongside the finalizer from the earlier block. It also adds
                    // prefixes to both PaintSize accessors and to the player extension's size RPC,
                    // each only when found.
                    var type = FindType("BetterSprayPaint.Ngo.SprayPaintItemNetExt");
                    var getter = type == null ? null : AccessTools.PropertyGetter(type, "InActiveSlot");
                    if (getter == null) return;
                    _harmony.Patch(getter, prefix: new HarmonyMethod(typeof(BetterSprayPaintReservedPatch), nameof(BetterSprayPaintReservedPatch.Prefix)));
                    var sizeGetter = AccessTools.PropertyGetter(type, "PaintSize");
                    var sizeSetter = AccessTools.PropertySetter(type, "PaintSize");
                    if (sizeGetter != null) _harmony.Patch(sizeGetter, prefix: new HarmonyMethod(typeof(BetterSprayPaintReservedPatch), nameof(BetterSprayPaintReservedPatch.PaintSizeGetterPrefix)));
                    if (sizeSetter != null) _harmony.Patch(sizeSetter, prefix: new HarmonyMethod(typeof(BetterSprayPaintReservedPatch), nameof(BetterSprayPaintReservedPatch.PaintSizeSetterPrefix)));
                    var playerExtension = FindType("BetterSprayPaint.Ngo.PlayerNetExt");
                    var rpc = playerExtension == null ? null : AccessTools.Method(playerExtension, "SetPaintSizeServerRpc");
                    if (rpc != null) _harmony.Patch(rpc, prefix: new HarmonyMethod(typeof(BetterSprayPaintReservedPatch), nameof(BetterSprayPaintReservedPatch.PaintSizeRpcPrefix)));
                    Logger.LogInfo("BetterSprayPaint network-state compatibility enabled.");
                });
            }
            TryLatePatch("Masked replacement-model animation synchronization", () =>
            {
                // The postfix on the replacement model's LateUpdate is placed last, after other
                // postfixes on that method.
                var type = FindType("ModelReplacement.Monobehaviors.Enemies.MaskedReplacementBase");
                var lateUpdate = type == null ? null : AccessTools.Method(type, "LateUpdate");
                if (lateUpdate == null) return;
                MaskedReplacementAnimationPatch.Initialize(type, Logger);
                _harmony.Patch(lateUpdate, postfix: new HarmonyMethod(typeof(MaskedReplacementAnimationPatch), nameof(MaskedReplacementAnimationPatch.Postfix)) { priority = Priority.Last });
                Logger.LogInfo("Masked replacement-model animation synchronization enabled.");
            });
            TryLatePatch("Mirage invalid Masked animation layer guard", () =>
            {
                // Tries the nested-type name with a + separator first and, when that finds
                // nothing, a variant with a / separator.
                var type = FindType("Mirage.Unity.MaskedAnimator+MaskedAnimator") ?? FindType("Mirage.Unity.MaskedAnimator/MaskedAnimator");
                var update = type == null ? null : AccessTools.Method(type, "FixedUpdate");
                if (update == null) return;
                MirageMaskedLayerGuard.Initialize(type);
                _harmony.Patch(update,
                    prefix: new HarmonyMethod(typeof(MirageMaskedLayerGuard), nameof(MirageMaskedLayerGuard.Prefix)));
                Logger.LogInfo("Mirage invalid Masked animation layer guard enabled.");
            });
            TryLatePatch("Surfaced Nemo NavMesh recovery", () =>
            {
                // Ungated NemoAI.Start prefix, separate from the DoAIInterval guard installed
                // above under its own setting.
                var nemo = FindType("Surfaced.NemoAI");
                var start = nemo == null ? null : AccessTools.Method(nemo, "Start");
                if (start == null) return;
                _harmony.Patch(start, prefix: new HarmonyMethod(typeof(NemoNavMeshPatch), nameof(NemoNavMeshPatch.Prefix)));
                Logger.LogInfo("Surfaced Nemo NavMesh recovery enabled.");
            });
            TryLatePatch("SCP-966 missing-target guard", () =>
            {
                // The type is passed to Scp966TargetGuard.Initialize before DoAIInterval is
                // prefixed.
                var type = FindType("SCP966.Ai.Scp966");
                var method = type == null ? null : AccessTools.Method(type, "DoAIInterval");
                if (method == null) return;
                Scp966TargetGuard.Initialize(type, Logger);
                _harmony.Patch(method, prefix: new HarmonyMethod(typeof(Scp966TargetGuard), nameof(Scp966TargetGuard.Prefix)));
                Logger.LogInfo("SCP-966 missing-target spam guard enabled.");
            });
            TryLatePatch("ModelReplacement invalid-ragdoll guard", () =>
            {
                // The updater type is passed to ModelReplacementUpdaterGuard.Initialize before
                // UpdateModel is prefixed.
                var updater = FindType("ModelReplacement.AvatarBodyUpdater.AvatarUpdater");
                var update = updater == null ? null : AccessTools.Method(updater, "UpdateModel");
                if (update == null) return;
                ModelReplacementUpdaterGuard.Initialize(updater, Logger);
                _harmony.Patch(update, prefix: new HarmonyMethod(typeof(ModelReplacementUpdaterGuard), nameof(ModelReplacementUpdaterGuard.Prefix)));
                Logger.LogInfo("ModelReplacement invalid-ragdoll spam guard enabled.");
            });
            // CreateClassProcessor reads the Harmony attributes declared on
            // ManualCameraRadarTargetPatch and applies them with this instance. The target methods
            // are therefore defined in that class, not here.
            TryLatePatch("manual camera radar target guard", () => _harmony.CreateClassProcessor(typeof(ManualCameraRadarTargetPatch)).Patch());
        }

        /// <summary>
        /// Returns quietly when the setting is off or the type is not found. Initialize runs before
        /// the method check, so when weight_BreakPlayer or weight_KillPlayer is absent,
        /// HerobrineBalancePatch is configured but neither prefix is installed. The thrown
        /// exception becomes a logged error in TryLatePatch.
        /// </summary>
        private void PatchHerobrineBalance()
        {
            var type = FindType("Kittenji.HerobrineMod.HerobrineAI");
            if (!_rebalanceHerobrine.Value || type == null)
            {
                return;
            }

            HerobrineBalancePatch.Initialize(
                type,
                _herobrineDamage,
                _herobrineVanishAfterAttack,
                _herobrineCooldown,
                Logger);
            var breakMethod = AccessTools.Method(type, "weight_BreakPlayer");
            var killMethod = AccessTools.Method(type, "weight_KillPlayer");
            if (breakMethod == null || killMethod == null)
            {
                throw new MissingMethodException(type.FullName, "weight_BreakPlayer/weight_KillPlayer");
            }
            _harmony.Patch(breakMethod, prefix: new HarmonyMethod(typeof(HerobrineBalancePatch), nameof(HerobrineBalancePatch.BreakPrefix)));
            _harmony.Patch(killMethod, prefix: new HarmonyMethod(typeof(HerobrineBalancePatch), nameof(HerobrineBalancePatch.KillPrefix)));
            Logger.LogInfo("Herobrine attack rebalance enabled.");
        }

        /// <summary>
        /// The method is looked up before the setting check, but an absent method only matters when
        /// the setting is on and the type exists. In that case the throw happens before Initialize,
        /// so nothing is configured or patched.
        /// </summary>
        private void PatchFootballBalance()
        {
            var type = FindType("Kittenji.FootballEntity.FootballAI");
            var method = type == null ? null : AccessTools.Method(type, "ActionFailed");
            if (!_rebalanceFootball.Value || type == null)
            {
                return;
            }

            if (method == null)
            {
                throw new MissingMethodException(type.FullName, "ActionFailed");
            }

            FootballBalancePatch.Initialize(type, _footballFailureDamage, _footballFailureCooldown, Logger);
            _harmony.Patch(method, prefix: new HarmonyMethod(typeof(FootballBalancePatch), nameof(FootballBalancePatch.Prefix)));
            Logger.LogInfo("Football wrong-move rebalance enabled.");
        }

        /// <summary>
        /// Runs one patching step and contains any failure. GetBaseException follows InnerException
        /// to the innermost exception, so a wrapped reflection error is reported by its root
        /// message. Only that message is logged, not the stack trace.
        /// </summary>
        private void TryLatePatch(string name, Action patch)
        {
            try
            {
                patch();
            }
            catch (Exception exception)
            {
                Logger.LogError($"Could not install {name}: {exception.GetBaseException().Message}");
            }
        }


        /// <summary>
        /// Patches the dungeon manager's GetValidExtendedDungeonFlows. The method's declared return
        /// type is given to InteriorWeightPatch before the postfix is attached, so the class knows
        /// the result type by the time the postfix first runs. Priority.Last places the postfix
        /// after other postfixes on that method, so it sees their changes.
        /// </summary>
        private void PatchInteriorWeights()
        {
            var dungeonManager = FindType("LethalLevelLoader.DungeonManager");
            var method = dungeonManager == null ? null : AccessTools.Method(dungeonManager, "GetValidExtendedDungeonFlows");
            if (method == null)
            {
                Logger.LogInfo("LethalLevelLoader was not found; interior weight compression was skipped.");
                return;
            }

            InteriorWeightPatch.InitializeResultType(method.ReturnType);
            _harmony.Patch(method, postfix: new HarmonyMethod(typeof(InteriorWeightPatch), nameof(InteriorWeightPatch.Postfix)) { priority = Priority.Last });
            Logger.LogInfo("Interior weight compression support enabled.");
        }

        /// <summary>
        /// Searches every assembly currently loaded in the AppDomain and returns the first type
        /// with this full name, or null. throwOnError false makes a miss return null instead of
        /// throwing. When two assemblies define the same name, assembly order decides which one is
        /// returned. Nested types need the + separator.
        /// </summary>
        private static Type FindType(string fullName)
        {
            return AppDomain.CurrentDomain.GetAssemblies()
                .Select(assembly => assembly.GetType(fullName, throwOnError: false))
                .FirstOrDefault(type => type != null);
        }



        /// <summary>
        /// Removes every patch applied under this plugin's Harmony id, including the ones installed
        /// from Start. The null check covers an Awake that threw before the instance was created.
        /// </summary>
        private void OnDestroy()
        {
            _harmony?.UnpatchSelf();
        }
    }
}
