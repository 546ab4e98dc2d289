/*
 * Binds global and per-content settings, then, once a level exists, sorts each fire-exit pair by
 * whether its inside door has a NavMesh path to the main entrance, and can remove or reroute those
 * pairs. Awake binds the global config, applies every Harmony patch in the assembly and starts a
 * delayed scan that registers per-interior and per-moon entries. GetCurrentContentMode resolves
 * those entries for the current level and gates IsForceOneActive and IsForceAcrossActive.
 * ConfigureFireExitsForCurrentLevel rebuilds the static level state (DeadEndDoorIds,
 * PooledInsideFireExitId). IsProtectedDeadEnd, AreAllSurvivingIndoorFireExitsDeadEnds and
 * ShouldBypassRouteSafetyForDoor later read that state, so it must run first for each level.
 * ResolveRouteSafety walks a NavMesh route from an entry door to the main entrance, bridging small
 * mesh seams and checking locked DoorLock colliders, and returns a Clear, Blocked or Unresolved
 * verdict.
 */
using BepInEx;
using BepInEx.Configuration;
using DunGen.Graph;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace OneWayFacility
{
    /// <summary>
    /// The GUID here is repeated as the Harmony ID in Awake as a separate literal, so changing one
    /// string does not change the other.
    /// </summary>
    [BepInPlugin("com.yourname.onewayfacility", "One Way Facility", "1.5.0")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Assigned in Awake. The static helpers below log through it, so a call made before Awake
        /// has set it would throw on the first Log call.
        /// </summary>
        public static Plugin Instance;

        // --- INSTANCE STATE ---
        public static bool HasEscapedThisRun = false;
        /// <summary>
        /// Within this file it is assigned by ConfigureFireExitsForCurrentLevel when that method
        /// returns early. It is false when the mod is disabled for the content, and otherwise
        /// reflects whether any EntranceTeleport with an ID above 0 exists.
        /// </summary>
        public static bool MapHasFireExits = false;
        public static int BlockedDoorId = -1;
        public static bool IsSealActive = false;
        public static bool IsDoorTeleport = false;
        public static Coroutine ActiveSealCoroutine = null;
        public static int LastUsedOutsideDoor = -1;

        /// <summary>
        /// Global settings, bound once in Awake. IsForceOneActive and IsForceAcrossActive
        /// null-check these, and both toggles are ignored unless the current content mode resolves
        /// to Enabled.
        /// </summary>
        public static ConfigEntry<bool> ForceFireExitsAcrossFacility;
        /// <summary>
        /// Clamped again to 1-10 wherever it is read, so a hand-edited value outside the
        /// AcceptableValueRange still lands on the segment scale.
        /// </summary>
        public static ConfigEntry<int> FireExitDistanceRange;
        /// <summary>
        /// Applied after distance filtering, so the single kept exit is chosen only from the pairs
        /// that phase left standing.
        /// </summary>
        public static ConfigEntry<bool> ForceOneFireExit;
        public static ConfigEntry<bool> KeysCanUnlockEntryDoor;
        public static ConfigEntry<float> DoorSealTimer;

        // --- LEVEL STATE ---
        public static int PooledInsideFireExitId = -1;
        /// <summary>
        /// Fire-exit IDs whose inside door had no complete NavMesh path to the main entrance in the
        /// last ConfigureFireExitsForCurrentLevel run. That run clears it first, so it describes
        /// only the current level. PooledInsideFireExitId, reset in the same place, holds the Force
        /// One pick and stays -1 when nothing was picked.
        /// </summary>
        public static readonly HashSet<int> DeadEndDoorIds = new HashSet<int>();
        public static int LevelGenerationToken = 0;
        public static Coroutine ActiveLevelSetupCoroutine = null;

        /// <summary>
        /// These exact strings are the allowed values written into the config file and the values
        /// compared against after normalisation, so editing the text changes what existing config
        /// files must contain.
        /// </summary>
        public const string ContentModeEnabled = "Enabled";
        public const string ContentModeDontAffectFireExits = "Don't Affect Fire Exits";
        public const string ContentModeDisabled = "Disabled Mod";

        /// <summary>
        /// Allowed values for every per-interior and per-moon mode entry, handed to
        /// AcceptableValueList when each entry is bound.
        /// </summary>
        private static readonly string[] ContentModeOptions = new string[]
        {
            ContentModeEnabled,
            ContentModeDontAffectFireExits,
            ContentModeDisabled
        };

        /// <summary>
        /// Keyed by DungeonFlow asset name with case-insensitive comparison, so names differing
        /// only in case share one entry. Filled by AddInteriorConfiguration; nothing in this file
        /// removes entries.
        /// </summary>
        private static readonly Dictionary<string, ConfigEntry<string>> InteriorModeConfigs
            = new Dictionary<string, ConfigEntry<string>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Keyed by the moon's PlanetName, or its asset name when PlanetName is blank, using the
        /// same case-insensitive rule.
        /// </summary>
        private static readonly Dictionary<string, ConfigEntry<string>> MoonModeConfigs
            = new Dictionary<string, ConfigEntry<string>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Per-interior toggle read by ShouldIgnoreDeadendsForCurrentInterior, registered alongside
        /// the interior mode entry.
        /// </summary>
        private static readonly Dictionary<string, ConfigEntry<bool>> InteriorIgnoreDeadendConfigs
            = new Dictionary<string, ConfigEntry<bool>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Holds type:name:mode keys already logged, so each override message appears once per
        /// combination for the life of the process; nothing here clears it.
        /// </summary>
        internal static readonly HashSet<string> LoggedContentOverrides
            = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Every DoorLock that has a child collider, whatever its lock state. Lock state is read
        /// fresh on each query, so only the set of doors can be up to five seconds stale. A null
        /// list, or the -1 expiry, forces a rebuild on next use.
        /// </summary>
        private static List<LockedDoorCacheEntry> CachedLockedDoors = null;
        private const float LockedDoorCacheInterval = 5f;
        private static float LockedDoorCacheExpiresAt = -1f;

        /// <summary>
        /// Tuning for ResolveRouteSafety. At most three seam-recovery hops are made. Bridge
        /// candidates are sampled 2 units from a break point at 12 evenly spaced angles, 30 degrees
        /// apart, and must stay within 1.5 units vertically. A seam is probed every 0.1 units with
        /// a 0.25-unit NavMesh sample and fails once the unsupported length exceeds 0.4.
        /// </summary>
        private const int RouteMaxSeamHops = 3;
        private const float RouteHopRadius = 2f;
        private const float RouteHopYTolerance = 1.5f;
        private const int RouteHopSampleAngles = 12;
        private const float RouteSeamSampleStep = 0.1f;
        private const float RouteSeamSampleRadius = 0.25f;
        private const float RouteMaximumSeamGap = 0.4f;
        /// <summary>
        /// A partial route ending within 1.5 units of the target counts as reaching it. A partial
        /// end may be at most 3 units farther from the target than its start. A NavMesh snap that
        /// moves a point more than 4 units vertically is rejected.
        /// </summary>
        private const float RoutePartialTargetTolerance = 1.5f;
        private const float RouteMaximumBackwardDrift = 3f;
        private const float RouteMaximumSampleYDifference = 4f;

        /// <summary>
        /// Tried smallest first, so the tightest radius that finds NavMesh within the vertical
        /// limit supplies the snapped point. A wider radius is used only when the smaller ones
        /// fail.
        /// </summary>
        private static readonly float[] RouteSampleRadii = new float[]
        {
            2f,
            5f,
            15f
        };

        /// <summary>
        /// Clear means a route to the main entrance was shown free of locked doors. Blocked means a
        /// locked DoorLock lies on it, or the all-dead-end rule applies to the main entrance.
        /// Unresolved means the geometry could prove neither.
        /// </summary>
        public enum RouteSafetyVerdict
        {
            Clear,
            Blocked,
            Unresolved
        }

        /// <summary>
        /// Outcome of ResolveRouteSafety. BlockingDoor and BlockingPoint are filled only when a
        /// DoorLock crossing caused the Blocked verdict; the dead-end Blocked case leaves them null
        /// and zero. Reason is free text used in logs.
        /// </summary>
        public sealed class RouteSafetyResult
        {
            public RouteSafetyVerdict Verdict;
            public string Reason;
            public DoorLock BlockingDoor;
            public Vector3 BlockingPoint;
        }

        /// <summary>
        /// Pairs a DoorLock with the first collider found on it or its children. The collider's
        /// world bounds stand in for the door when route segments are tested.
        /// </summary>
        private sealed class LockedDoorCacheEntry
        {
            public DoorLock Door;
            public Collider Collider;
        }

        /// <summary>
        /// Per-level record for one fire-exit ID that has both an inside and an outside
        /// EntranceTeleport. BuildFireExitList creates these fresh on each call, and
        /// ConfigureFireExitsForCurrentLevel then fills in the remaining fields.
        /// </summary>
        public sealed class FireExitInfo
        {
            public int Id;
            public EntranceTeleport InsideDoor;
            public EntranceTeleport OutsideDoor;
            /// <summary>
            /// Straight-line distance between the main entrance's and this exit's inside entrance
            /// points, not NavMesh path length. It stays 0 for dead ends.
            /// </summary>
            public float DistanceFromMainEntrance;
            /// <summary>
            /// A 1-10 bucket of that distance relative to the furthest pathable exit. It stays 0
            /// for dead ends, which are skipped when segments are assigned.
            /// </summary>
            public int Segment;
            public bool IsDeadEnd;
            /// <summary>
            /// Set by DestroyFireExit when the whole pair is destroyed; later phases skip records
            /// with it set.
            /// </summary>
            public bool Removed;

            public FireExitInfo(int id, EntranceTeleport insideDoor, EntranceTeleport outsideDoor)
            {
                Id = id; InsideDoor = insideDoor; OutsideDoor = outsideDoor;
            }
        }

        /// <summary>
        /// Binds the five global entries, applies the Harmony patches, logs the loaded values, then
        /// starts the delayed content scan. Per-content entries are bound later, by that scan and
        /// lazily by GetCurrentContentMode, not here.
        /// </summary>
        void Awake()
        {
            // Set first, because AddInteriorConfiguration, AddMoonConfiguration and every Log call
            // dereference it.
            Instance = this;

            ForceFireExitsAcrossFacility = Config.Bind(
                "Fire Exit Generation",
                "Force Fire Exits to Generate Across Facility",
                false,
                new ConfigDescription(
                    "When enabled, DunGen's normally generated fire exits are distance-filtered after generation. " +
                    "Exits outside the configured distance range are completely removed from the scene. " +
                    "Dead-end fire exits are always preserved."));

            // Segment threshold used by Force Across: pathable pairs in segments below this value
            // are destroyed.
            FireExitDistanceRange = Config.Bind(
                "Fire Exit Generation",
                "Fire Exit Distance Range",
                10,
                new ConfigDescription(
                    "Minimum facility distance segment for normal/pathable fire exits. " +
                    "The range runs from the selected segment through segment 10. " +
                    "1 = segments 1-10, 5 = segments 5-10, 10 = segment 10 only.",
                    new AcceptableValueRange<int>(1, 10)));

            ForceOneFireExit = Config.Bind(
                "Fire Exit Generation",
                "Force One Fire Exit",
                false,
                new ConfigDescription(
                    "When enabled, all normal/pathable outdoor fire exits route into one randomly selected " +
                    "surviving indoor fire exit. All other normal/pathable indoor fire exits are completely removed. " +
                    "Dead-end fire exits are never removed or pooled."));

            KeysCanUnlockEntryDoor = Config.Bind(
                "Door Behavior",
                "Keys Can Unlock Entry Door",
                true,
                new ConfigDescription(
                    "Allows a held Key to override and unlock the specific currently sealed entry door. " +
                    "The Key is consumed when used."));

            DoorSealTimer = Config.Bind(
                "Door Behavior",
                "Door Seal Timer",
                10f,
                new ConfigDescription(
                    "How many seconds the entered door remains in its grace period before the seal activates.",
                    new AcceptableValueRange<float>(1f, 60f)));

            // Same ID string as the plugin GUID. PatchAll without arguments applies every
            // HarmonyPatch-attributed class in this assembly.
            var harmony = new Harmony("com.yourname.onewayfacility");
            harmony.PatchAll();

            Logger.LogInfo("[OneWayFacility] Mod loaded successfully!");
            Logger.LogInfo(
                "[OneWayFacility] Config loaded. " +
                "ForceAcross=" + ForceFireExitsAcrossFacility.Value +
                ", Range=" + FireExitDistanceRange.Value +
                ", ForceOne=" + ForceOneFireExit.Value +
                ", Keys=" + KeysCanUnlockEntryDoor.Value +
                ", SealTimer=" + DoorSealTimer.Value.ToString("0.##") + "s");

            // The coroutine runs on this MonoBehaviour, so it stops if the plugin object is
            // destroyed before it finishes.
            StartCoroutine(ScanContentConfigurationsDelayed());
        }

        /// <summary>
        /// Instance wrapper used by the static members; it adds the mod prefix and writes at Info
        /// level.
        /// </summary>
        public void Log(string message)
        {
            Logger.LogInfo("[OneWayFacility] " + message);
        }

        /// <summary>
        /// Repeats the scan on the next two frames and then about 1, 3 and 5 seconds after start,
        /// so assets that appear after Awake still get config entries. Repeating is harmless
        /// because the Add methods skip names already registered.
        /// </summary>
        private IEnumerator ScanContentConfigurationsDelayed()
        {
            yield return null;
            ScanDynamicContentConfigurations();

            yield return null;
            ScanDynamicContentConfigurations();

            yield return new WaitForSeconds(1f);
            ScanDynamicContentConfigurations();

            yield return new WaitForSeconds(2f);
            ScanDynamicContentConfigurations();

            yield return new WaitForSeconds(2f);
            ScanDynamicContentConfigurations();
        }

        /// <summary>
        /// Registers config entries for every loaded DungeonFlow and SelectableLevel. Each half has
        /// its own try/catch, so a failure while scanning interiors still lets moons be scanned,
        /// and either failure only logs a warning.
        /// </summary>
        private static void ScanDynamicContentConfigurations()
        {
            // Interiors / DungeonFlow assets
            try
            {
                // FindObjectsOfTypeAll returns loaded assets and inactive objects as well as
                // active scene objects, so flows are found without a generated dungeon.
                DungeonFlow[] flows = Resources.FindObjectsOfTypeAll<DungeonFlow>();

                for (int i = 0; i < flows.Length; i++)
                {
                    if (flows[i] == null)
                    {
                        continue;
                    }

                    // A blank name gives no usable config key, so it is skipped here and again
                    // inside AddInteriorConfiguration.
                    if (string.IsNullOrWhiteSpace(flows[i].name))
                    {
                        continue;
                    }

                    AddInteriorConfiguration(flows[i].name);
                }
            }
            catch (Exception e)
            {
                Instance.Log("WARNING: Failed to scan interior configurations. " + e.GetType().Name + ": " + e.Message);
            }

            // Moons. This includes vanilla and modded SelectableLevel objects, not just the current level.
            try
            {
                SelectableLevel[] levels = Resources.FindObjectsOfTypeAll<SelectableLevel>();

                for (int i = 0; i < levels.Length; i++)
                {
                    if (levels[i] == null)
                    {
                        continue;
                    }

                    // Uses the same naming rule as GetCurrentMoonName at runtime, so the entry
                    // bound here is the one later looked up.
                    string moonName = GetMoonDisplayName(levels[i]);

                    if (string.IsNullOrWhiteSpace(moonName))
                    {
                        continue;
                    }

                    AddMoonConfiguration(moonName);
                }

                // Also scan StartOfRound.levels directly if available.
                // This catches SelectableLevel objects that may be present in the active round but not returned by FindObjectsOfTypeAll.
                if (StartOfRound.Instance != null && StartOfRound.Instance.levels != null)
                {
                    // Names already found by the first pass are harmless here, because
                    // AddMoonConfiguration returns early for a name already in MoonModeConfigs.
                    for (int i = 0; i < StartOfRound.Instance.levels.Length; i++)
                    {
                        SelectableLevel level = StartOfRound.Instance.levels[i];

                        if (level == null)
                        {
                            continue;
                        }

                        string moonName = GetMoonDisplayName(level);

                        if (string.IsNullOrWhiteSpace(moonName))
                        {
                            continue;
                        }

                        AddMoonConfiguration(moonName);
                    }
                }
            }
            catch (Exception e)
            {
                Instance.Log("WARNING: Failed to scan moon configurations. " + e.GetType().Name + ": " + e.Message);
            }
        }

        /// <summary>
        /// Returns PlanetName when it has text, otherwise the asset name, and an empty string for
        /// null. It only produces a naming key and does not change the level object.
        /// </summary>
        private static string GetMoonDisplayName(SelectableLevel level)
        {
            if (level == null) return string.Empty;

            // Use PlanetName only for display/config naming, because LevelManager indexing is based on
            // StartOfRound.levels. Do not assign or modify native level indices.
            if (!string.IsNullOrWhiteSpace(level.PlanetName))
            {
                return level.PlanetName;
            }

            // Fallback in case a modded SelectableLevel has no PlanetName.
            return level.name;
        }

        /// <summary>
        /// Binds up to two entries for an interior, each only if absent: the mode (default Enabled)
        /// under Interior Configuration, and the dead-end toggle (default false) under Interior
        /// Ignore Deadends. The two dictionaries are checked separately, so a name present in one
        /// still gets its missing entry in the other.
        /// </summary>
        private static void AddInteriorConfiguration(string interiorName)
        {
            if (string.IsNullOrWhiteSpace(interiorName))
            {
                return;
            }

            if (!InteriorModeConfigs.ContainsKey(interiorName))
            {
                // Bind picks up a value already saved under this section and key in the config
                // file, so a user's choice survives restarts and the default applies only to new
                // names.
                ConfigEntry<string> newEntry = Instance.Config.Bind(
                    "Interior Configuration",
                    interiorName,
                    ContentModeEnabled,
                    new ConfigDescription(
                        "Controls One Way Facility for this interior. " +
                        "'Enabled' uses the global settings. " +
                        "'Don't Affect Fire Exits' keeps the door seal/key system but ignores Force One Fire Exit and Force Fire Exits to Generate Across Facility. " +
                        "'Disabled Mod' leaves this interior completely vanilla.",
                        new AcceptableValueList<string>(ContentModeOptions)));

                InteriorModeConfigs[interiorName] = newEntry;
            }

            if (!InteriorIgnoreDeadendConfigs.ContainsKey(interiorName))
            {
                ConfigEntry<bool> newEntry = Instance.Config.Bind(
                    "Interior Ignore Deadends",
                    interiorName + " - Ignore Deadends",
                    false,
                    new ConfigDescription(
                        "When enabled, dead-end fire exits in this interior are still allowed to seal after the normal grace period. " +
                        "Dead-end exits remain protected from deletion and pooling."));

                InteriorIgnoreDeadendConfigs[interiorName] = newEntry;
            }
        }

        /// <summary>
        /// Same pattern for moons, but with a single mode entry; it returns early when the name is
        /// already registered.
        /// </summary>
        private static void AddMoonConfiguration(string moonName)
        {
            if (string.IsNullOrWhiteSpace(moonName))
            {
                return;
            }

            if (MoonModeConfigs.ContainsKey(moonName))
            {
                return;
            }

            ConfigEntry<string> newEntry = Instance.Config.Bind(
                "Moon Configuration",
                moonName,
                ContentModeEnabled,
                new ConfigDescription(
                    "Controls One Way Facility for this moon. " +
                    "'Enabled' uses the global settings. " +
                    "'Don't Affect Fire Exits' keeps the door seal/key system but ignores Force One Fire Exit and Force Fire Exits to Generate Across Facility. " +
                    "'Disabled Mod' leaves this moon completely vanilla.",
                    new AcceptableValueList<string>(ContentModeOptions)));

            MoonModeConfigs[moonName] = newEntry;
        }

        /// <summary>
        /// Maps a stored value onto one of the three constants without regard to case. Anything
        /// unrecognised, including null or empty, falls back to Enabled. Example: "disabled mod"
        /// returns Disabled Mod, while "off" returns Enabled.
        /// </summary>
        private static string NormalizeContentMode(string value)
        {
            if (string.Equals(value, ContentModeDontAffectFireExits, StringComparison.OrdinalIgnoreCase))
            {
                return ContentModeDontAffectFireExits;
            }

            if (string.Equals(value, ContentModeDisabled, StringComparison.OrdinalIgnoreCase))
            {
                return ContentModeDisabled;
            }

            return ContentModeEnabled;
        }

        /// <summary>
        /// Enabled is the default and is not logged. Example key: "Moon:X:Disabled Mod". The same
        /// content logged later with a different mode produces a new key and a new message.
        /// </summary>
        private static void LogContentOverrideOnce(string type, string contentName, string mode)
        {
            if (mode == ContentModeEnabled)
            {
                return;
            }

            string key = type + ":" + contentName + ":" + mode;

            if (LoggedContentOverrides.Contains(key))
            {
                return;
            }

            LoggedContentOverrides.Add(key);
            Instance.Log(type + " override active: " + contentName + " -> " + mode);
        }

        /// <summary>
        /// Reads the flow name from the round's dungeon generator. Any missing link or thrown
        /// exception yields an empty string, which GetCurrentContentMode treats as having no
        /// interior override.
        /// </summary>
        private static string GetCurrentInteriorName()
        {
            try
            {
                if (RoundManager.Instance != null &&
                    RoundManager.Instance.dungeonGenerator != null &&
                    RoundManager.Instance.dungeonGenerator.Generator != null &&
                    RoundManager.Instance.dungeonGenerator.Generator.DungeonFlow != null)
                {
    return RoundManager.Instance.dungeonGenerator.Generator.DungeonFlow.name;
                }
            }
            catch
            {
            }

            return string.Empty;
        }

        /// <summary>
        /// Prefers RoundManager's current level, then StartOfRound's. Each lookup is wrapped
        /// separately, so a failure in the first still tries the second. It returns empty when
        /// neither is available.
        /// </summary>
        private static string GetCurrentMoonName()
        {
            try
            {
                if (RoundManager.Instance != null && RoundManager.Instance.currentLevel != null)
                {
                    return GetMoonDisplayName(RoundManager.Instance.currentLevel);
                }
            }
            catch
            {
            }

            try
            {
                if (StartOfRound.Instance != null && StartOfRound.Instance.currentLevel != null)
                {
                    return GetMoonDisplayName(StartOfRound.Instance.currentLevel);
                }
            }
            catch
            {
            }

            return string.Empty;
        }

        /// <summary>
        /// Resolves the effective mode for the current interior and moon, registering entries for
        /// names not seen yet. Example: an interior set to Don't Affect Fire Exits with a moon set
        /// to Disabled Mod returns Disabled Mod. An interior set to Enabled with a moon set to
        /// Don't Affect returns Don't Affect.
        /// </summary>
        public static string GetCurrentContentMode()
        {
            string interiorName = GetCurrentInteriorName();
            string moonName = GetCurrentMoonName();

            // Disabled mod always wins.
            if (!string.IsNullOrWhiteSpace(interiorName))
            {
                // Lazy registration covers content first seen after the timed scans have ended.
                if (!InteriorModeConfigs.ContainsKey(interiorName))
                {
                    AddInteriorConfiguration(interiorName);
                }
            }

            if (!string.IsNullOrWhiteSpace(moonName))
            {
                if (!MoonModeConfigs.ContainsKey(moonName))
                {
                    AddMoonConfiguration(moonName);
                }
            }

            // Disabled is checked for both interior and moon before Don't Affect is checked for
            // either. That ordering is what lets a Disabled setting on either side win over a
            // Don't Affect setting on the other.
            if (!string.IsNullOrWhiteSpace(interiorName))
            {
                ConfigEntry<string> entry;
                if (InteriorModeConfigs.TryGetValue(interiorName, out entry))
                {
                    string mode = NormalizeContentMode(entry.Value);

                    if (mode == ContentModeDisabled)
                    {
                        LogContentOverrideOnce("Interior", interiorName, mode);
                        return ContentModeDisabled;
                    }
                }
            }

            if (!string.IsNullOrWhiteSpace(moonName))
            {
                ConfigEntry<string> entry;
                if (MoonModeConfigs.TryGetValue(moonName, out entry))
                {
                    string mode = NormalizeContentMode(entry.Value);

                    if (mode == ContentModeDisabled)
                    {
                        LogContentOverrideOnce("Moon", moonName, mode);
                        return ContentModeDisabled;
                    }
                }
            }

            // Dont Affect overrides disable only the Force One / Force Across routing effects, not the whole mod.
            if (!string.IsNullOrWhiteSpace(interiorName))
            {
                ConfigEntry<string> entry;
                if (InteriorModeConfigs.TryGetValue(interiorName, out entry))
                {
                    string mode = NormalizeContentMode(entry.Value);

                    if (mode == ContentModeDontAffectFireExits)
                    {
                        LogContentOverrideOnce("Interior", interiorName, mode);
                        return ContentModeDontAffectFireExits;
                    }
                }
            }

            if (!string.IsNullOrWhiteSpace(moonName))
            {
                ConfigEntry<string> entry;
                if (MoonModeConfigs.TryGetValue(moonName, out entry))
                {
                    string mode = NormalizeContentMode(entry.Value);

                    if (mode == ContentModeDontAffectFireExits)
                    {
                        LogContentOverrideOnce("Moon", moonName, mode);
                        return ContentModeDontAffectFireExits;
                    }
                }
            }

            return ContentModeEnabled;
        }

        /// <summary>
        /// Each of these predicates re-resolves the mode on every call, so it may register entries
        /// or write a one-time override log as a side effect.
        /// </summary>
        public static bool IsModDisabledForCurrentContent()
        {
            return GetCurrentContentMode() == ContentModeDisabled;
        }

        public static bool ShouldModifyFireExitGeneration()
        {
            return GetCurrentContentMode() == ContentModeEnabled;
        }

        /// <summary>
        /// True only when the mode is Enabled and the global toggle is on. Don't Affect Fire Exits
        /// and Disabled Mod both turn it off.
        /// </summary>
        public static bool IsForceOneActive()
        {
            return ShouldModifyFireExitGeneration() &&
                   ForceOneFireExit != null &&
                   ForceOneFireExit.Value;
        }

        public static bool IsForceAcrossActive()
        {
            return ShouldModifyFireExitGeneration() &&
                   ForceFireExitsAcrossFacility != null &&
                   ForceFireExitsAcrossFacility.Value;
        }

        /// <summary>
        /// True only when an interior name is known and its Ignore Deadends entry is on. It
        /// registers the entry first if missing, and returns false if the entry still cannot be
        /// found.
        /// </summary>
        public static bool ShouldIgnoreDeadendsForCurrentInterior()
        {
            string interiorName = GetCurrentInteriorName();

            if (string.IsNullOrWhiteSpace(interiorName))
            {
                return false;
            }

            ConfigEntry<bool> entry;

            if (!InteriorIgnoreDeadendConfigs.TryGetValue(interiorName, out entry))
            {
                AddInteriorConfiguration(interiorName);

                if (!InteriorIgnoreDeadendConfigs.TryGetValue(interiorName, out entry))
                {
                    return false;
                }
            }

            return entry.Value;
        }

        /// <summary>
        /// Log text for the clamped setting through segment 10. Example: 5 gives "5-10" and 10
        /// gives "10"; a null config falls back to 10.
        /// </summary>
        public static string GetActiveFireExitRangeText()
        {
            int selectedRange = Mathf.Clamp(
                FireExitDistanceRange != null ? FireExitDistanceRange.Value : 10,
                1,
                10);

            if (selectedRange == 10)
            {
                return "10";
            }

            return selectedRange.ToString() + "-10";
        }

        /// <summary>
        /// Finds the main entrance's inside door: the first EntranceTeleport with ID 0 whose
        /// isEntranceToBuilding is false. If several match, the one returned depends on
        /// FindObjectsOfType order.
        /// </summary>
        public static EntranceTeleport FindMainInsideDoor()
        {
            EntranceTeleport[] allTeleports = UnityEngine.Object.FindObjectsOfType<EntranceTeleport>();

            for (int i = 0; i < allTeleports.Length; i++)
            {
                if (allTeleports[i] == null)
                {
                    continue;
                }

                if (!allTeleports[i].isEntranceToBuilding && allTeleports[i].entranceId == 0)
                {
                    return allTeleports[i];
                }
            }

            return null;
        }

        /// <summary>
        /// Same scene scan for a given ID on the inside side; FindOutsideDoor below matches
        /// isEntranceToBuilding true instead. Both return null when nothing matches and rescan the
        /// scene on every call.
        /// </summary>
        public static EntranceTeleport FindInsideDoor(int entranceId)
        {
            EntranceTeleport[] allTeleports = UnityEngine.Object.FindObjectsOfType<EntranceTeleport>();

            for (int i = 0; i < allTeleports.Length; i++)
            {
                if (allTeleports[i] == null)
                {
                    continue;
                }

                if (!allTeleports[i].isEntranceToBuilding && allTeleports[i].entranceId == entranceId)
                {
                    return allTeleports[i];
                }
            }

            return null;
        }

        public static EntranceTeleport FindOutsideDoor(int entranceId)
        {
            EntranceTeleport[] allTeleports = UnityEngine.Object.FindObjectsOfType<EntranceTeleport>();

            for (int i = 0; i < allTeleports.Length; i++)
            {
                if (allTeleports[i] == null)
                {
                    continue;
                }

                if (allTeleports[i].isEntranceToBuilding && allTeleports[i].entranceId == entranceId)
                {
                    return allTeleports[i];
                }
            }

            return null;
        }

        /// <summary>
        /// Pairs inside and outside EntranceTeleports by ID above 0. An ID seen twice on the same
        /// side is logged and dropped entirely, even though its first object was stored. An inside
        /// door without an outside partner is logged and skipped, and outside doors with no inside
        /// partner are ignored silently. Example: inside 1, 2, 2 and outside 1, 2, 3 yields only ID
        /// 1.
        /// </summary>
        public static List<FireExitInfo> BuildFireExitList()
        {
            EntranceTeleport[] allTeleports = UnityEngine.Object.FindObjectsOfType<EntranceTeleport>();

            Dictionary<int, EntranceTeleport> insideById = new Dictionary<int, EntranceTeleport>();
            Dictionary<int, EntranceTeleport> outsideById = new Dictionary<int, EntranceTeleport>();
            HashSet<int> duplicateIds = new HashSet<int>();

            for (int i = 0; i < allTeleports.Length; i++)
            {
                EntranceTeleport teleport = allTeleports[i];

                // ID 0 is the main entrance and negative IDs are not treated as fire exits, so
                // neither enters the maps.
                if (teleport == null || teleport.entranceId <= 0)
                {
                    continue;
                }

                // In this code, isEntranceToBuilding true marks the outside half of a pair.
                Dictionary<int, EntranceTeleport> lookup =
                    teleport.isEntranceToBuilding ? outsideById : insideById;

                if (lookup.ContainsKey(teleport.entranceId))
                {
                    duplicateIds.Add(teleport.entranceId);
                }
                else
                {
                    lookup.Add(teleport.entranceId, teleport);
                }
            }

            foreach (int duplicateId in duplicateIds)
            {
                Instance.Log(
                    "WARNING: Fire Exit ID " + duplicateId +
                    " has duplicate EntranceTeleport objects. Destructive filtering for that ID is skipped.");
            }

            List<FireExitInfo> exits = new List<FireExitInfo>();

            foreach (KeyValuePair<int, EntranceTeleport> insidePair in insideById)
            {
                int fireExitId = insidePair.Key;

                if (duplicateIds.Contains(fireExitId))
                {
                    continue;
                }

                EntranceTeleport outsideDoor;

                if (!outsideById.TryGetValue(fireExitId, out outsideDoor))
                {
                    Instance.Log(
                        "WARNING: Fire Exit ID " + fireExitId +
                        " has no matching outdoor EntranceTeleport. No rerouting will be attempted when Force One is OFF.");
                    continue;
                }

                exits.Add(new FireExitInfo(fireExitId, insidePair.Value, outsideDoor));
            }

            return exits;
        }

        /// <summary>
        /// Snaps a point to the nearest NavMesh within 2 units on any area. On failure it returns
        /// false with Vector3.zero, which callers must not use as a position.
        /// </summary>
        public static bool TryGetNavMeshPoint(Vector3 position, out Vector3 navMeshPosition)
        {
            NavMeshHit hit;

            bool found = NavMesh.SamplePosition(position, out hit, 2f, NavMesh.AllAreas);

            if (!found)
            {
                navMeshPosition = Vector3.zero;
                return false;
            }

            navMeshPosition = hit.position;
            return true;
        }

        /// <summary>
        /// Decides dead-end status: both entrance points are snapped, then only a PathComplete
        /// result counts. A partial path, a missing entrance point, or a point more than 2 units
        /// from NavMesh all return false, which the level setup treats as a dead end.
        /// </summary>
        public static bool HasCompletePathToMainEntrance(EntranceTeleport fireExit, EntranceTeleport mainInsideDoor)
        {
            if (
                fireExit == null ||
                mainInsideDoor == null ||
                fireExit.entrancePoint == null ||
                mainInsideDoor.entrancePoint == null)
            {
                return false;
            }

            Vector3 fireExitNavMeshPosition;
            Vector3 mainEntranceNavMeshPosition;

            if (!TryGetNavMeshPoint(fireExit.entrancePoint.position, out fireExitNavMeshPosition))
            {
                return false;
            }

            if (!TryGetNavMeshPoint(mainInsideDoor.entrancePoint.position, out mainEntranceNavMeshPosition))
            {
                return false;
            }

            NavMeshPath path = new NavMeshPath();

            bool calculated = NavMesh.CalculatePath(
                fireExitNavMeshPosition,
                mainEntranceNavMeshPosition,
                NavMesh.AllAreas,
                path);

            return calculated && path.status == NavMeshPathStatus.PathComplete;
        }

        /// <summary>
        /// True when at least one inside fire-exit ID exists and every such ID is in
        /// DeadEndDoorIds. With no fire exits at all it returns false, so a level without them does
        /// not trigger the main-entrance rule. The result is only as current as the last
        /// DeadEndDoorIds rebuild.
        /// </summary>
        public static bool AreAllSurvivingIndoorFireExitsDeadEnds()
        {
            EntranceTeleport[] allTeleports = UnityEngine.Object.FindObjectsOfType<EntranceTeleport>();

            HashSet<int> survivingIndoorFireExitIds = new HashSet<int>();

            for (int i = 0; i < allTeleports.Length; i++)
            {
                EntranceTeleport teleport = allTeleports[i];

                if (teleport == null)
                {
                    continue;
                }

                if (teleport.isEntranceToBuilding)
                {
                    // Only inside/indoor fire exit endpoints count here.
                    continue;
                }

                if (teleport.entranceId <= 0)
                {
                    // ID 0 is the Main Entrance / front door.
                    continue;
                }

                // Count unique fire exit IDs. This ignores outside pair objects,
                // duplicate targets, and unrelated EntranceTeleports.
                survivingIndoorFireExitIds.Add(teleport.entranceId);
            }

            if (survivingIndoorFireExitIds.Count == 0)
            {
                return false;
            }

            foreach (int survivingFireExitId in survivingIndoorFireExitIds)
            {
                if (!DeadEndDoorIds.Contains(survivingFireExitId))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Drops the DoorLock cache so the next route check rescans the scene rather than reusing a
        /// list up to five seconds old.
        /// </summary>
        public static void ResetRouteSafetyCache()
        {
            CachedLockedDoors = null;
            LockedDoorCacheExpiresAt = -1f;

            Instance.Logger.LogDebug(
                "[OneWayFacility] Route safety DoorLock cache reset.");
        }

        /// <summary>
        /// Rebuilds when the list is empty or Time.time has reached the expiry. Example: a list
        /// built at Time.time 12 is reused until 17.
        /// </summary>
        private static List<LockedDoorCacheEntry> GetLockedDoorCache()
        {
            if (CachedLockedDoors == null || Time.time >= LockedDoorCacheExpiresAt)
            {
                CachedLockedDoors = new List<LockedDoorCacheEntry>();

                DoorLock[] doorLocks = UnityEngine.Object.FindObjectsOfType<DoorLock>();

                for (int i = 0; i < doorLocks.Length; i++)
                {
                    DoorLock door = doorLocks[i];

                    if (door == null)
                    {
                        continue;
                    }

                    // GetComponentInChildren checks the door's own object before its children. A
                    // door with no collider anywhere is left out and can therefore never block a
                    // route.
                    Collider collider = door.GetComponentInChildren<Collider>();

                    if (collider == null)
                    {
                        continue;
                    }

                    LockedDoorCacheEntry entry = new LockedDoorCacheEntry();
                    entry.Door = door;
                    entry.Collider = collider;

                    CachedLockedDoors.Add(entry);
                }

                LockedDoorCacheExpiresAt = Time.time + LockedDoorCacheInterval;

                Instance.Logger.LogDebug(
                    "[OneWayFacility] Route safety DoorLock cache rebuilt. Found " +
                    CachedLockedDoors.Count + " DoorLock object(s) with colliders.");
            }

            return CachedLockedDoors;
        }

        /// <summary>
        /// Tries radii 2, 5, then 15, rejecting hits more than 4 units above or below the raw point
        /// so a wide radius does not snap far up or down. Example: a raw point 3 units from NavMesh
        /// fails at radius 2 and succeeds at 5 if the hit is within 4 units vertically.
        /// </summary>
        private static bool TryGetRouteSafetyNavMeshPoint(
            Vector3 rawPosition,
            out Vector3 navMeshPosition)
        {
            for (int i = 0; i < RouteSampleRadii.Length; i++)
            {
                NavMeshHit hit;

                bool found = NavMesh.SamplePosition(rawPosition, out hit, RouteSampleRadii[i], NavMesh.AllAreas);

                if (!found)
                {
                    continue;
                }

                if (Mathf.Abs(hit.position.y - rawPosition.y) > RouteMaximumSampleYDifference)
                {
                    continue;
                }

                navMeshPosition = hit.position;
                return true;
            }

            navMeshPosition = Vector3.zero;
            return false;
        }

        /// <summary>
        /// Tests the straight segment from a to b against the expanded bounds of every cached door
        /// that is locked now, and reports the nearest crossing along the segment. A start point
        /// already inside a box returns that door at once without looking for a nearer hit.
        /// Segments shorter than 0.001 units never block.
        /// </summary>
        private static bool SegmentCrossesLockedDoor(
            Vector3 a,
            Vector3 b,
            out DoorLock blockingDoor,
            out Vector3 hitPoint)
        {
            blockingDoor = null;
            hitPoint = Vector3.zero;

            Vector3 delta = b - a;
            float distance = delta.magnitude;

            if (distance < 0.001f)
            {
                return false;
            }

            // bestDistance keeps the earliest entry point when several locked doors lie on one
            // segment.
            Vector3 direction = delta / distance;
            float bestDistance = float.MaxValue;

            List<LockedDoorCacheEntry> doorCache = GetLockedDoorCache();

            for (int i = 0; i < doorCache.Count; i++)
            {
                LockedDoorCacheEntry entry = doorCache[i];

                if (entry == null || entry.Door == null || entry.Collider == null)
                {
                    continue;
                }

                if (!entry.Door.isLocked)
                {
                    continue;
                }

                // bounds is the world-space axis-aligned box, so a rotated door is tested as the
                // box that encloses it.
                Bounds expandedBounds = entry.Collider.bounds;

                // The seam bridge is 0.4 units. Use a smaller, explicit safety horizontal expansion on both X and Z.
                // This prevents the final NavMesh gap from also neighbouring the locked DoorLock.
                expandedBounds.Expand(new Vector3(RouteMaximumSeamGap, 1f, RouteMaximumSeamGap));

                if (expandedBounds.Contains(a))
                {
                    blockingDoor = entry.Door;
                    hitPoint = a;
                    return true;
                }

                float hitDistance;

                // IntersectRay gives the distance to the box along an unbounded ray, so only hits
                // between a and b are kept.
                if (expandedBounds.IntersectRay(new Ray(a, direction), out hitDistance))
                {
                    if (hitDistance >= 0f && hitDistance <= distance)
                    {
                        if (hitDistance < bestDistance)
                        {
                            bestDistance = hitDistance;
                            blockingDoor = entry.Door;
                            hitPoint = a + (direction * hitDistance);
                        }
                    }
                }
            }

            return blockingDoor != null;
        }

        /// <summary>
        /// Checks consecutive corner pairs in path order and stops at the first segment that
        /// crosses a locked door; fewer than two corners never block.
        /// </summary>
        private static bool PathCrossesLockedDoor(
            Vector3[] corners,
            out DoorLock blockingDoor,
            out Vector3 doorPoint)
        {
            blockingDoor = null;
            doorPoint = Vector3.zero;

            if (corners == null || corners.Length < 2)
            {
                return false;
            }

            for (int i = 1; i < corners.Length; i++)
            {
                DoorLock currentBlockingDoor;
                Vector3 currentDoorPoint;

                if (SegmentCrossesLockedDoor(corners[i - 1], corners[i], out currentBlockingDoor, out currentDoorPoint))
                {
                    blockingDoor = currentBlockingDoor;
                    doorPoint = currentDoorPoint;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Walks from a to b in 0.1-unit steps, probing NavMesh within 0.25 units at each sample.
        /// The unsupported run resets on any supported sample, so only consecutive misses count,
        /// and once they add up to more than 0.4 units the hop is not a seam. Points closer than
        /// 0.001 count as a seam. Example: a 1-unit hop with one 0.3-unit bare patch passes, while
        /// a 0.6-unit bare patch fails.
        /// </summary>
        private static bool HopCrossesSeamOnly(Vector3 a, Vector3 b)
        {
            Vector3 delta = b - a;
            float distance = delta.magnitude;

            if (distance < 0.001f)
            {
                return true;
            }

            Vector3 direction = delta / distance;
            float unsupportedRun = 0f;

            for (float t = 0f; t <= distance; t += RouteSeamSampleStep)
            {
                Vector3 candidate = a + (direction * t);

                NavMeshHit dummy;

                bool hasSupport = NavMesh.SamplePosition(candidate, out dummy, RouteSeamSampleRadius, NavMesh.AllAreas);

                if (hasSupport)
                {
                    unsupportedRun = 0f;
                    continue;
                }

                unsupportedRun += RouteSeamSampleStep;

                if (unsupportedRun > RouteMaximumSeamGap)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Looks for a point near a partial path's end that is closer to the exit point. Twelve raw
        /// points on a 2-unit circle are snapped to NavMesh. A snap is kept only if it stays within
        /// 1.5 units vertically, beats the best distance so far by more than 0.05, crosses no
        /// locked door, and the hop to it is seam-only. The kept point closest to the exit point is
        /// returned.
        /// </summary>
        private static bool TryFindRouteSafetyBridgeCandidate(
            Vector3 breakPoint,
            Vector3 exitPoint,
            out Vector3 candidate)
        {
            candidate = Vector3.zero;

            float bestDistance = Vector3.Distance(breakPoint, exitPoint);
            bool found = false;

            for (int i = 0; i < RouteHopSampleAngles; i++)
            {
                // Example: i = 3 gives 90 degrees, a raw point 2 units along +Z from the break
                // point.
                float angle = i * (360f / RouteHopSampleAngles) * Mathf.Deg2Rad;

                Vector3 rawCandidate = breakPoint + new Vector3(
                    Mathf.Cos(angle) * RouteHopRadius,
                    0f,
                    Mathf.Sin(angle) * RouteHopRadius);

                NavMeshHit hit;

                bool nearNavMesh = NavMesh.SamplePosition(rawCandidate, out hit, RouteHopRadius, NavMesh.AllAreas);

                if (!nearNavMesh)
                {
                    continue;
                }

                if (Mathf.Abs(hit.position.y - breakPoint.y) > RouteHopYTolerance)
                {
                    continue;
                }

                float candidateDistance = Vector3.Distance(hit.position, exitPoint);

                if (candidateDistance >= bestDistance - 0.05f)
                {
                    continue;
                }

                DoorLock blockingDoor;
                Vector3 doorPoint;

                if (SegmentCrossesLockedDoor(breakPoint, hit.position, out blockingDoor, out doorPoint))
                {
                    continue;
                }

                if (!HopCrossesSeamOnly(breakPoint, hit.position))
                {
                    continue;
                }

                bestDistance = candidateDistance;
                candidate = hit.position;
                found = true;
            }

            return found;
        }

        /// <summary>
        /// Decides whether the route from an entry door's inside point to the main entrance is
        /// passable. Steps run in order: null checks, the main-entrance dead-end rule, NavMesh
        /// snapping, then up to three path attempts, each of which may restart from a bridge point
        /// past a seam. Every return carries a verdict and a reason, and anything not proven ends
        /// as Unresolved.
        /// </summary>
        public static RouteSafetyResult ResolveRouteSafety(EntranceTeleport entryDoor, EntranceTeleport mainInsideDoor)
        {
            RouteSafetyResult result = new RouteSafetyResult();

            if (entryDoor == null)
            {
                result.Verdict = RouteSafetyVerdict.Unresolved;
                result.Reason = "Entry door reference is null.";

                return result;
            }

            if (mainInsideDoor == null)
            {
                result.Verdict = RouteSafetyVerdict.Unresolved;
                result.Reason = "Main Entrance reference could not be resolved.";

                return result;
            }

            if (entryDoor.entrancePoint == null)
            {
                result.Verdict = RouteSafetyVerdict.Unresolved;
                result.Reason = "Entry door has no entrancePoint.";

                return result;
            }

            if (mainInsideDoor.entrancePoint == null)
            {
                result.Verdict = RouteSafetyVerdict.Unresolved;
                result.Reason = "Main Entrance has no entrancePoint.";

                return result;
            }

            // Applies only when the entry door is the main entrance itself; fire-exit entries skip
            // this rule and go straight to the NavMesh checks.
            if (entryDoor.entranceId == 0 && AreAllSurvivingIndoorFireExitsDeadEnds())
            {
                result.Verdict = RouteSafetyVerdict.Blocked;
                result.Reason =
                    "Every surviving indoor fire exit on this level is classified as a dead-end. " +
                    "The Main Entrance is therefore assumed unable to provide a valid path to any surviving fire exit. " +
                    "Main Entrance sealing is disabled.";

                Instance.Log(
                    "Main Entrance route safety blocked: every surviving indoor Fire Exit is classified as a dead-end. " +
                    "The Main Entrance will remain usable.");

                return result;
            }

            Vector3 entryRawPosition = entryDoor.entrancePoint.position;
            Vector3 mainRawPosition = mainInsideDoor.entrancePoint.position;

            Vector3 entryNavMeshPosition;
            Vector3 mainNavMeshPosition;

            if (!TryGetRouteSafetyNavMeshPoint(entryRawPosition, out entryNavMeshPosition))
            {
                result.Verdict = RouteSafetyVerdict.Unresolved;
                result.Reason = "Could not obtain a safe NavMesh sample for the entry portal.";

                return result;
            }

            if (!TryGetRouteSafetyNavMeshPoint(mainRawPosition, out mainNavMeshPosition))
            {
                result.Verdict = RouteSafetyVerdict.Unresolved;
                result.Reason = "Could not obtain a safe NavMesh sample for the Main Entrance.";

                return result;
            }

            Vector3 currentStart = entryNavMeshPosition;

            // Example: snapped points 1.2 units apart are Clear with no path query at all.
            if (Vector3.Distance(currentStart, mainNavMeshPosition) <= RoutePartialTargetTolerance)
            {
                result.Verdict = RouteSafetyVerdict.Clear;
                result.Reason = "Entry and Main Entrance resolve to the same local NavMesh point.";

                return result;
            }

            // Each pass queries from currentStart, and only the bridge step assigns a new start,
            // so at most three partial stretches are stitched together.
            for (int hop = 0; hop < RouteMaxSeamHops; hop++)
            {
                NavMeshPath path = new NavMeshPath();

                bool calculated = NavMesh.CalculatePath(
                    currentStart,
                    mainNavMeshPosition,
                    NavMesh.AllAreas,
                    path);

                // Corners are examined even when CalculatePath reports failure or a partial path,
                // so a locked door on the usable part is still found.
                if (path.corners != null && path.corners.Length >= 2)
                {
                    DoorLock pathBlockingDoor;
                    Vector3 pathDoorPoint;

                    bool pathCrossesDoor = PathCrossesLockedDoor(
                        path.corners,
                        out pathBlockingDoor,
                        out pathDoorPoint);

                    if (pathCrossesDoor)
                    {
                        result.Verdict = RouteSafetyVerdict.Blocked;
                        result.BlockingDoor = pathBlockingDoor;
                        result.BlockingPoint = pathDoorPoint;
                        result.Reason = "Computed route intersects a currently locked DoorLock.";

                        return result;
                    }

                    // The door check ran first, so Clear here means the whole corner chain missed
                    // every locked door.
                    if (calculated && path.status == NavMeshPathStatus.PathComplete)
                    {
                        result.Verdict = RouteSafetyVerdict.Clear;
                        result.Reason = "Complete NavMesh route found with no locked DoorLock crossing.";

                        return result;
                    }

                    // The last corner of a partial path is where the NavMesh connection stopped
                    // short of the target.
                    Vector3 partialEnd = path.corners[path.corners.Length - 1];
                    float endGap = Vector3.Distance(partialEnd, mainNavMeshPosition);

                    // Near-miss case: the path stopped within 1.5 units of the target. The
                    // straight gap must still clear locked doors and be seam-only before it counts
                    // as Clear.
                    if (endGap <= RoutePartialTargetTolerance)
                    {
                        DoorLock finalBlockingDoor;
                        Vector3 finalDoorPoint;

                        bool finalSegmentBlocked = SegmentCrossesLockedDoor(
                            partialEnd,
                            mainNavMeshPosition,
                            out finalBlockingDoor,
                            out finalDoorPoint);

                        if (finalSegmentBlocked)
                        {
                            result.Verdict = RouteSafetyVerdict.Blocked;
                            result.BlockingDoor = finalBlockingDoor;
                            result.BlockingPoint = finalDoorPoint;
                            result.Reason = "Final segment toward the Main Entrance intersects a locked DoorLock.";

                            return result;
                        }

                        bool finalGapIsSeamOnly = HopCrossesSeamOnly(partialEnd, mainNavMeshPosition);

                        if (finalGapIsSeamOnly)
                        {
                            result.Verdict = RouteSafetyVerdict.Clear;
                            result.Reason = "Partial NavMesh route terminates within the accepted target tolerance.";

                            return result;
                        }

                        result.Verdict = RouteSafetyVerdict.Unresolved;
                        result.Reason = "Partial route reached the target area, but the final gap was too large to prove as a NavMesh seam.";

                        return result;
                    }

                    // Example: a start 20 units from the target with a partial end 24 units away
                    // exceeds 20 + 3, so the walk gives up. An end at 22 is allowed, and bridging
                    // is tried from it.
                    float currentDistance = Vector3.Distance(currentStart, mainNavMeshPosition);
                    float breakDistance = Vector3.Distance(partialEnd, mainNavMeshPosition);

                    if (breakDistance > currentDistance + RouteMaximumBackwardDrift)
                    {
                        result.Verdict = RouteSafetyVerdict.Unresolved;
                        result.Reason = "Partial NavMesh route moved significantly away from the Main Entrance.";

                        return result;
                    }

                    Vector3 bridgeCandidate;

                    bool foundBridge = TryFindRouteSafetyBridgeCandidate(
                        partialEnd,
                        mainNavMeshPosition,
                        out bridgeCandidate);

                    if (!foundBridge)
                    {
                        result.Verdict = RouteSafetyVerdict.Unresolved;
                        result.Reason = "NavMesh path became partial and no bounded seam-only recovery candidate was found.";

                        return result;
                    }

                    // The next pass recomputes the path from the bridge point; corners from
                    // earlier passes are not checked again.
                    currentStart = bridgeCandidate;

                    continue;
                }

                // No corners at all: the straight line to the target is still checked so a locked
                // door can be reported as Blocked; otherwise nothing can be proven.
                DoorLock directBlockingDoor;
                Vector3 directDoorPoint;

                bool directCrossesDoor = SegmentCrossesLockedDoor(
                    currentStart,
                    mainNavMeshPosition,
                    out directBlockingDoor,
                    out directDoorPoint);

                if (directCrossesDoor)
                {
                    result.Verdict = RouteSafetyVerdict.Blocked;
                    result.BlockingDoor = directBlockingDoor;
                    result.BlockingPoint = directDoorPoint;
                    result.Reason = "No usable NavMesh route was found, and the direct route crosses a locked DoorLock.";

                    return result;
                }

                result.Verdict = RouteSafetyVerdict.Unresolved;
                result.Reason = "No usable NavMesh route geometry was available.";

                return result;
            }

            // Reached only when all three passes ended by bridging to a new start point.
            result.Verdict = RouteSafetyVerdict.Unresolved;
            result.Reason = "Route safety exhausted its bounded seam-recovery attempts.";

            return result;
        }

        /// <summary>
        /// Writes one log line for a route-safety result, naming the entry's ID and, when present,
        /// the blocking DoorLock's object name and hit point. A null result gets its own warning,
        /// and both messages state that the seal stays disabled.
        /// </summary>
        public static void LogRouteSafetyFailure(string phase, EntranceTeleport insideDoor, RouteSafetyResult result)
        {
            if (result == null)
            {
                Instance.Log(
                    "WARNING: " + phase +
                    " route safety returned no result. Seal will fail open.");

                return;
            }

            string doorId = insideDoor != null ? ("ID " + insideDoor.entranceId) : "unknown";

            string blockingText = string.Empty;

            if (result.BlockingDoor != null)
            {
                blockingText =
                    " Blocking DoorLock='" +
                    result.BlockingDoor.gameObject.name +
                    "' at " +
                    result.BlockingPoint +
                    ".";
            }

            Instance.Log(
                "Route safety " + phase +
                " FAILED for entry " + doorId +
                ". Verdict=" + result.Verdict +
                ". " + result.Reason +
                blockingText +
                " Seal remains disabled (fail-open).");
        }

        /// <summary>
        /// True only for a fire exit (ID above 0) recorded as a dead end, in an interior whose
        /// Ignore Deadends toggle is on. The main entrance and null doors return false.
        /// </summary>
        public static bool ShouldBypassRouteSafetyForDoor(EntranceTeleport insideDoor)
        {
            if (insideDoor == null)
            {
                return false;
            }

            if (insideDoor.entranceId <= 0)
            {
                return false;
            }

            if (!IsProtectedDeadEnd(insideDoor.entranceId))
            {
                return false;
            }

            return ShouldIgnoreDeadendsForCurrentInterior();
        }


        /// <summary>
        /// Calls FindExitPoint on each non-null side, with a separate try/catch per side, so an
        /// exception on the outside door still lets the inside door be processed.
        /// </summary>
        public static void PrepareNormalFireExit(FireExitInfo exit)
        {
            if (exit == null)
            {
                return;
            }

            if (exit.OutsideDoor != null)
            {
                try
                {
                    exit.OutsideDoor.FindExitPoint();
                }
                catch (Exception e)
                {
                    Instance.Log(
                        "WARNING: Failed to initialize outside Fire Exit ID " +
                        exit.Id + ": " + e.Message);
                }
            }

            if (exit.InsideDoor != null)
            {
                try
                {
                    exit.InsideDoor.FindExitPoint();
                }
                catch (Exception e)
                {
                    Instance.Log(
                        "WARNING: Failed to initialize inside Fire Exit ID " +
                        exit.Id + ": " + e.Message);
                }
            }
        }

        /// <summary>
        /// Writes the private exitPoint and gotExitPoint fields on teleport through Harmony's
        /// Traverse, pointing it at destination's entrancePoint and setting the flag to true. A
        /// missing field is skipped silently, and any exception is logged rather than rethrown.
        /// Nothing happens if either door or the destination's entrancePoint is null.
        /// </summary>
        public static void SetCachedTeleportTarget(
        EntranceTeleport teleport,
        EntranceTeleport destination)
        {
            if (
                teleport == null ||
                destination == null ||
                destination.entrancePoint == null)
            {
                return;
            }

            try
            {
                Traverse exitPointTraverse = Traverse.Create(teleport).Field("exitPoint");
                Traverse gotExitPointTraverse = Traverse.Create(teleport).Field("gotExitPoint");

                if (exitPointTraverse.FieldExists())
                {
                    exitPointTraverse.SetValue(destination.entrancePoint);
                }

                if (gotExitPointTraverse.FieldExists())
                {
                    gotExitPointTraverse.SetValue(true);
                }
            }
            catch (Exception e)
            {
                Instance.Log(
                    "WARNING: Could not override cached teleport target: " +
                    e.Message);
            }
        }

        /// <summary>
        /// Destroys both objects of a non-dead-end pair, once. Removed is set before the Destroy
        /// calls so a second call returns early. The inequality check stops one GameObject being
        /// destroyed twice if both sides share it.
        /// </summary>
        public static void DestroyFireExit(FireExitInfo info)
        {
            if (info == null || info.Removed)
            {
                return;
            }

            // Dead-end fire exits are never distance-removed.
            if (info.IsDeadEnd)
            {
                return;
            }

            info.Removed = true;

            GameObject outsideObject =
                info.OutsideDoor != null ? info.OutsideDoor.gameObject : null;

            GameObject insideObject =
                info.InsideDoor != null ? info.InsideDoor.gameObject : null;

            if (outsideObject != null)
            {
                UnityEngine.Object.Destroy(outsideObject);
            }

            if (insideObject != null && insideObject != outsideObject)
            {
                UnityEngine.Object.Destroy(insideObject);
            }

            Instance.Log(
                "Removed Fire Exit ID " + info.Id +
                " completely from the scene.");
        }

        /// <summary>
        /// Force One variant: destroys only the inside door, so the pair's outside door remains and
        /// can be redirected. Dead ends and pairs already marked Removed are left alone.
        /// </summary>
        public static void DestroyIndoorFireExit(FireExitInfo info)
        {
            if (info == null || info.InsideDoor == null || info.Removed)
            {
                return;
            }

            // Protect dead-end fire exits from removal.
            if (info.IsDeadEnd)
            {
                return;
            }

            Instance.Log(
                "Force One Fire Exit: removing extra indoor Fire Exit ID " +
                info.Id + ".");

            UnityEngine.Object.Destroy(info.InsideDoor.gameObject);
        }

        /// <summary>
        /// Builds, from the scene, the list of inside fire-exit doors that are not recorded dead
        /// ends and have an entrance point, a complete NavMesh path to the main entrance and an
        /// InteractTrigger, sorted by ID. It is empty when the main entrance is missing, and it
        /// re-queries NavMesh paths on every call.
        /// </summary>
        public static List<EntranceTeleport> GetSurvivingPathableIndoorFireExits()
        {
            List<EntranceTeleport> survivors = new List<EntranceTeleport>();

            EntranceTeleport mainInsideDoor = FindMainInsideDoor();

            if (mainInsideDoor == null)
            {
                return survivors;
            }

            EntranceTeleport[] allTeleports = UnityEngine.Object.FindObjectsOfType<EntranceTeleport>();

            for (int i = 0; i < allTeleports.Length; i++)
            {
                EntranceTeleport teleport = allTeleports[i];

                if (teleport == null)
                {
                    continue;
                }

                if (teleport.isEntranceToBuilding)
                {
                    continue;
                }

                if (teleport.entranceId <= 0)
                {
                    continue;
                }

                // Explicitly exclude dead-end fire exits from pooling.
                if (IsProtectedDeadEnd(teleport.entranceId))
                {
                    continue;
                }

                if (teleport.entrancePoint == null)
                {
                    continue;
                }

                if (!HasCompletePathToMainEntrance(teleport, mainInsideDoor))
                {
                    continue;
                }

                if (teleport.GetComponent<InteractTrigger>() == null)
                {
                    continue;
                }

                survivors.Add(teleport);
            }

            // Sorting by ID gives an order that does not depend on FindObjectsOfType ordering.
            survivors.Sort(
                delegate (EntranceTeleport a, EntranceTeleport b)
                {
                    return a.entranceId.CompareTo(b.entranceId);
                });

            return survivors;
        }

        /// <summary>
        /// Per-level setup. It resets dead-end and pooling state, classifies each complete pair,
        /// assigns distance segments and prepares the pathable pairs. It then runs distance
        /// filtering and Force One routing in that order, so Force One only chooses among exits
        /// that survived filtering. Classification uses NavMesh paths, so the dungeon's NavMesh has
        /// to exist when this runs.
        /// </summary>
        public static void ConfigureFireExitsForCurrentLevel()
        {
            // Cleared before the disabled check, so a disabled level never inherits the previous
            // level's dead ends or pooled exit.
            DeadEndDoorIds.Clear();
            PooledInsideFireExitId = -1;

            if (IsModDisabledForCurrentContent())
            {
                MapHasFireExits = false;
                return;
            }

            EntranceTeleport mainInsideDoor = FindMainInsideDoor();

            if (mainInsideDoor == null)
            {
                Instance.Log(
                    "WARNING: Main interior entrance (ID 0) could not be found. " +
                    "Distance filtering and Force One routing are being skipped.");

                MapHasFireExits = HasAnyFireExitInScene();
                return;
            }

            List<FireExitInfo> exits = BuildFireExitList();

            if (exits.Count == 0)
            {
                MapHasFireExits = HasAnyFireExitInScene();
                Instance.Log("No complete fire-exit pairs were found.");
                return;
            }

            Instance.Log("Found " + exits.Count + " complete fire-exit pair(s).");

            float furthestDistance = 0f;
            FireExitInfo furthestExit = null;

            // A pair is a dead end when its inside door has no complete NavMesh path to the main
            // entrance. Dead ends get no distance or segment and are skipped by every later phase.
            foreach (FireExitInfo info in exits)
            {
                bool canPathToMainEntrance =
                    HasCompletePathToMainEntrance(info.InsideDoor, mainInsideDoor);

                if (!canPathToMainEntrance)
                {
                    info.IsDeadEnd = true;
                    DeadEndDoorIds.Add(info.Id);

                    Instance.Log(
                        "Fire Exit ID " + info.Id +
                        " is a DEAD-END. No complete NavMesh path to Main Entrance. " +
                        "It will NOT be removed or pooled.");

                    continue;
                }

                if (info.InsideDoor == null || info.InsideDoor.entrancePoint == null)
                {
                    info.IsDeadEnd = true;
                    DeadEndDoorIds.Add(info.Id);

                    Instance.Log(
                        "WARNING: Fire Exit ID " + info.Id +
                        " has no valid inside entrance point. It will be preserved.");

                    continue;
                }

                info.DistanceFromMainEntrance =
                    Vector3.Distance(
                        mainInsideDoor.entrancePoint.position,
                        info.InsideDoor.entrancePoint.position);

                // Strict comparison: on a tie, the exit met first in list order stays the
                // furthest.
                if (info.DistanceFromMainEntrance > furthestDistance)
                {
                    furthestDistance = info.DistanceFromMainEntrance;
                    furthestExit = info;
                }
            }

            // Null means every pair was a dead end, so no segmenting, filtering or routing
            // happens.
            if (furthestExit == null)
            {
                Instance.Log(
                    "No pathable fire exits were found. " +
                    "All dead-end fire exits remain untouched.");

                MapHasFireExits = HasAnyFireExitInScene();

                if (AreAllSurvivingIndoorFireExitsDeadEnds())
                {
                    Instance.Log(
                        "All surviving indoor fire exits on this level are classified as dead-ends. " +
                        "Main Entrance sealing will be disabled because no surviving fire exit is known to provide an escape path.");
                }

                return;
            }

            Instance.Log(
                "Furthest VALID fire exit is ID " + furthestExit.Id +
                " at " + furthestDistance.ToString("0.0") + " units.");

            Instance.Log("Active Fire Exit Range: " + GetActiveFireExitRangeText());

            foreach (FireExitInfo info in exits)
            {
                if (info.IsDeadEnd || info.Removed)
                {
                    continue;
                }

                // Guards the division when the furthest pathable exit sits on the main entrance
                // point; every pair then lands in segment 10.
                if (furthestDistance <= 0.001f)
                {
                    info.Segment = 10;
                    continue;
                }

                // Segment is floor(normalized * 10) + 1, clamped to 1-10. Example: with a furthest
                // distance of 50, an exit at 23 gives 0.46, floor 4, segment 5. The furthest exit
                // gives 11, clamped to 10, and an exit at distance 0 gives 1.
                float normalized = info.DistanceFromMainEntrance / furthestDistance;

                info.Segment = Mathf.Clamp(
                    Mathf.FloorToInt(normalized * 10f) + 1,
                    1,
                    10);
            }

            // Prepare existing normal fire exits before any destructive modification.

            foreach (FireExitInfo info in exits)
            {
                if (info.IsDeadEnd || info.Removed)
                {
                    continue;
                }

                PrepareNormalFireExit(info);
            }

            // Phase 1: distance filtering.

            if (IsForceAcrossActive())
            {
                // Example: range 5 removes pairs in segments 1-4 and keeps 5-10. The furthest
                // pathable exit is in segment 10, and no range exceeds 10, so at least one
                // pathable pair survives this phase.
                int finalRange = Mathf.Clamp(
                    FireExitDistanceRange.Value,
                    1,
                    10);

                int removedCount = 0;

                foreach (FireExitInfo info in exits)
                {
                    if (info.IsDeadEnd || info.Removed)
                    {
                        continue;
                    }

                    if (info.Segment < finalRange)
                    {
                        DestroyFireExit(info);
                        removedCount++;
                    }

                    // Exits remaining in range are deliberately left untouched here.
                }

                Instance.Log(
                    "Distance filtering complete. Removed " +
                    removedCount + " normal/pathable fire-exit pair(s).");
            }
            else
            {
                if (GetCurrentContentMode() == ContentModeDontAffectFireExits)
                {
                    Instance.Log(
                        "Don't Affect Fire Exits is active for this content. " +
                        "Distance filtering was skipped.");
                }
                else
                {
                    Instance.Log(
                        "Force Fire Exits to Generate Across Facility is OFF. " +
                        "No fire exits were removed because of distance.");
                }
            }

            // Phase 2: Force One routing.

            if (IsForceOneActive())
            {
                // Candidates are non-dead-end pairs not removed by filtering, with both doors
                // present and an InteractTrigger on the inside door.
                List<FireExitInfo> survivors =
                    new List<FireExitInfo>();

                foreach (FireExitInfo info in exits)
                {
                    if (info.IsDeadEnd)
                    {
                        continue;
                    }

                    if (info.Removed)
                    {
                        continue;
                    }

                    if (info.InsideDoor == null || info.OutsideDoor == null)
                    {
                        continue;
                    }

                    if (info.InsideDoor.GetComponent<InteractTrigger>() == null)
                    {
                        continue;
                    }

                    survivors.Add(info);
                }

                // Sorting by ID fixes the order fed into the hash and the index lookup, so the
                // pick does not depend on the order BuildFireExitList produced.
                survivors.Sort(
                    delegate (FireExitInfo a, FireExitInfo b)
                    {
                        return a.Id.CompareTo(b.Id);
                    });

                if (survivors.Count == 0)
                {
                    Instance.Log(
                        "Force One Fire Exit is enabled, but no valid normal/pathable fire exit survived filtering.");
                }
                else
                {
                    // unchecked lets the running hash wrap on overflow instead of throwing, even
                    // if the build enables overflow checking.
                    unchecked
                    {
                        // Deterministic-per-level routing: the hash derives only from
                        // survivor Id / Segment and each inside entrance position rounded
                        // to 0.1 precision, so every client picks the same fire exit.
                        int hash = 17;

                        foreach (FireExitInfo info in survivors)
                        {
                            hash = (hash * 31) + info.Id;
                            hash = (hash * 31) + info.Segment;

                            if (
                                info.InsideDoor != null
                                && info.InsideDoor.entrancePoint != null)
                            {
                                Vector3 p = info.InsideDoor.entrancePoint.position;
                                // Example: x = 12.34 contributes RoundToInt(123.4) = 123.
                                hash = (hash * 31) + Mathf.RoundToInt(p.x * 10f);
                                hash = (hash * 31) + Mathf.RoundToInt(p.y * 10f);
                                hash = (hash * 31) + Mathf.RoundToInt(p.z * 10f);
                            }
                        }

                        // A hash of exactly int.MinValue is swapped for a fixed seed; every other
                        // value seeds Random directly.
                        if (hash == int.MinValue)
                        {
                            hash = 123456789;
                        }

                        System.Random deterministicRandom =
                            new System.Random(hash);

                        // Next(n) returns 0 to n-1, so with three candidates the index is 0, 1 or
                        // 2.
                        int selectedIndex =
                            deterministicRandom.Next(survivors.Count);

                        FireExitInfo selected = survivors[selectedIndex];

                        // Kept in the static field until the next
                        // ConfigureFireExitsForCurrentLevel resets it to -1.
                        PooledInsideFireExitId = selected.Id;

                        Instance.Log(
                            "Force One Fire Exit: selected indoor Fire Exit ID " +
                            PooledInsideFireExitId +
                            " as the shared pooled destination.");

                        int removedIndoorCount = 0;

                        // Delete all other normal/pathable indoor fire exits.
                        foreach (FireExitInfo info in survivors)
                        {
                            if (info.Id == PooledInsideFireExitId)
                            {
                                continue;
                            }

                            DestroyIndoorFireExit(info);
                            removedIndoorCount++;
                        }

                        Instance.Log(
                            "Force One Fire Exit: removed " +
                            removedIndoorCount +
                            " extra indoor fire exit(s).");

                        // Redirect every remaining outside door.
                        // Dead-end fire exits were already excluded from "survivors".
                        foreach (FireExitInfo info in survivors)
                        {
                            if (info.OutsideDoor == null)
                            {
                                continue;
                            }

                            // The chosen pair keeps its own outside door, which is prepared again
                            // instead of being redirected.
                            if (info.Id == PooledInsideFireExitId)
                            {
                                PrepareNormalFireExit(info);
                                continue;
                            }

                            // Every other candidate's outside door now targets the chosen inside
                            // door's entrance point; its own inside door was destroyed in the loop
                            // above.
                            SetCachedTeleportTarget(
                                info.OutsideDoor,
                                selected.InsideDoor);
                        }

                        Instance.Log(
                            "Force One routing initialized. All normal/pathable outdoor fire exits use indoor Fire Exit ID " +
                            PooledInsideFireExitId + ".");
                    }
                }
            }
            else
            {
                if (GetCurrentContentMode() == ContentModeDontAffectFireExits)
                {
                    Instance.Log(
                        "Don't Affect Fire Exits is active for this content. " +
                        "Force One Fire Exit was skipped.");
                }
                else
                {
                    Instance.Log(
                        "Force One Fire Exit is OFF. " +
                        "All normal surviving fire exits retain vanilla routing.");
                }
            }

            // Final Main Entrance safety check after both filtering and Force One routing.
            if (AreAllSurvivingIndoorFireExitsDeadEnds())
            {
                Instance.Log(
                    "Main Entrance safety rule ACTIVE: every surviving indoor fire exit on this level is classified as a dead-end. " +
                    "The Main Entrance will remain usable and will not begin the One Way Facility seal.");
            }
            else
            {
                Instance.Log(
                    "Main Entrance safety rule inactive: at least one surviving indoor fire exit is not classified as a dead-end.");
            }
        }

        /// <summary>
        /// Counts inside and outside objects alike; any EntranceTeleport with ID above 0 is enough
        /// to return true.
        /// </summary>
        public static bool HasAnyFireExitInScene()
        {
            EntranceTeleport[] allTeleports = UnityEngine.Object.FindObjectsOfType<EntranceTeleport>();

            for (int i = 0; i < allTeleports.Length; i++)
            {
                if (allTeleports[i] != null && allTeleports[i].entranceId > 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Counts distinct IDs above 0, so an inside and outside pair counts once. Example: inside
        /// 1, 2 and outside 1, 2, 3 gives 3.
        /// </summary>
        public static int CountFireExitsInScene()
        {
            int count = 0;
            HashSet<int> seenIds = new HashSet<int>();

            EntranceTeleport[] allTeleports = UnityEngine.Object.FindObjectsOfType<EntranceTeleport>();

            for (int i = 0; i < allTeleports.Length; i++)
            {
                EntranceTeleport teleport = allTeleports[i];

                if (teleport == null || teleport.entranceId <= 0)
                {
                    continue;
                }

                if (seenIds.Add(teleport.entranceId))
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// Meaningful only after ConfigureFireExitsForCurrentLevel has run for the current level;
        /// before that, the set is empty or still holds the previous level's IDs.
        /// </summary>
        public static bool IsProtectedDeadEnd(int entranceId)
        {
            return DeadEndDoorIds.Contains(entranceId);
        }

    }
}
