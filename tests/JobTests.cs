/*
 * Checks each job of the plugin end to end. The fixture's host has already started the game and
 * loaded the plugin from a prepared config file. Each test feeds it command lines and checks the
 * printed log, the written config file, the plugin's static fields, and which doors remain and
 * what their triggers show. 'wait 3.2' is used to get just past the three-second seal timer.
 */
using DunGen.Graph;
using HarmonyLib;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace OneWayFacility.Tests
{
    /// <summary>
    /// One test per job, through the start's host and the loaded plugin.
    /// </summary>
    public sealed class JobTests : GameTest
    {
        public JobTests(GameFixture game) : base(game)
        {
        }

        [Fact]
        public void Load_WritesGlobalSettingsReadsEditsAndPatches()
        {
            string config = File.ReadAllText(Game.ConfigFile);

            Assert.Contains("Force Fire Exits to Generate Across Facility = false", config);
            Assert.Contains("Fire Exit Distance Range = 10", config);
            Assert.Contains("Force One Fire Exit = false", config);
            Assert.Contains("Keys Can Unlock Entry Door = true", config);
            // The file holds 3, the default is 10, and 3 lies within 1 to 60, so the stored value
            // wins and the log shows SealTimer=3s.
            Assert.Contains("# Default value: 10\n# Acceptable value range: From 1 to 60\nDoor Seal Timer = 3", config);
            Assert.Contains("[OneWayFacility] Mod loaded successfully!", Game.StartLog);
            Assert.Contains("ForceAcross=False, Range=10, ForceOne=False, Keys=True, SealTimer=3s", Game.StartLog);
            // Exactly one patch on each method shows the plugin patched once: a postfix on the
            // level finish, a prefix on door teleports and a postfix on player teleports.
            Assert.Single(Harmony.GetPatchInfo(AccessTools.Method(typeof(RoundManager), "FinishGeneratingNewLevelClientRpc")).Postfixes);
            Assert.Single(Harmony.GetPatchInfo(AccessTools.Method(typeof(EntranceTeleport), "TeleportPlayer")).Prefixes);
            Assert.Single(Harmony.GetPatchInfo(AccessTools.Method(typeof(GameNetcodeStuff.PlayerControllerB), "TeleportPlayer")).Postfixes);
        }

        [Fact]
        public void ContentEntries_OnePerNameAndLateContentOnPlay()
        {
            string config = File.ReadAllText(Game.ConfigFile);

            // Factory is Enabled, Manor doesn't affect fire exits and Tundra disables the mod; the
            // case-insensitive count checks that Factory has a single entry.
            Assert.Matches(@"\[Interior Configuration\][^\[]*\nFactory = Enabled\n[^\[]*\nManor = Don't Affect Fire Exits\n", config);
            Assert.Matches(@"\[Interior Ignore Deadends\][^\[]*\nVault - Ignore Deadends = false\n", config);
            Assert.Matches(@"\[Moon Configuration\][^\[]*\nDunes = [^\[]*\nTundra = Disabled Mod\n", config);
            Assert.Single(Regex.Matches(config, @"\nfactory = ", RegexOptions.IgnoreCase));
            Assert.DoesNotContain("Annex", config);

            // A flow created after start is enough for the interior command to find it, and
            // loading it adds its entries with their defaults.
            DungeonFlow late = new DungeonFlow();
            late.name = "Annex";
            Run("interior Annex", "load");

            config = File.ReadAllText(Game.ConfigFile);
            Assert.Contains("\nAnnex = Enabled\n", config);
            Assert.Contains("\nAnnex - Ignore Deadends = false\n", config);
        }

        [Fact]
        public void ContentModes_DisabledLeavesVanillaAndDontAffectKeepsSeal()
        {
            // Tundra runs vanilla: no analysis and no seal on door 1, and across two loads the
            // override line appears once in the whole log.
            string log = Run("moon Tundra", "load", "load", "enter 1", "wait 4");

            Assert.Contains("Leaving the level vanilla.", log);
            Assert.DoesNotContain("fire-exit analysis", log);
            AssertOpen(1);
            Assert.Single(Regex.Matches(Game.Log.ToString(), "Moon override active: Tundra -> Disabled Mod"));

            // Manor doesn't affect fire exits, so both forcing settings are skipped and doors 1
            // and 4 remain, yet entering still starts the countdown.
            Plugin.ForceOneFireExit.Value = true;
            Plugin.ForceFireExitsAcrossFacility.Value = true;
            log = Run("moon Quarry", "interior Manor", "load", "enter 1");

            Assert.Contains("Distance filtering was skipped.", log);
            Assert.Contains("Force One Fire Exit was skipped.", log);
            Assert.NotNull(Door(1));
            Assert.NotNull(Door(4));
            Assert.Equal("Sealing in 3s...", Trigger(1).hoverTip);
        }

        [Fact]
        public void LevelAnalysis_PairsDoorsAndFindsDeadEnds()
        {
            // ID 7 gets only an inside door, and ID 8 gets two inside doors plus one outside, so
            // the missing partner and the duplicate are both reported.
            UseLevel(GameFixture.SampleText + "\ndoor 7 inside 30 -50 2\ndoor 8 inside 31 -50 2\ndoor 8 inside 32 -50 2\ndoor 8 outside 70 0 -20\n");
            string log = Run("load");

            Assert.Contains("Fire Exit ID 8 has duplicate EntranceTeleport objects.", log);
            Assert.Contains("Fire Exit ID 7 has no matching outdoor EntranceTeleport.", log);
            Assert.Contains("Found 6 complete fire-exit pair(s).", log);
            Assert.Contains("Fire Exit ID 5 is a DEAD-END.", log);
            Assert.Contains("Fire Exit ID 6 is a DEAD-END.", log);
            Assert.DoesNotContain("Fire Exit ID 4 is a DEAD-END.", log);
            Assert.Contains("Furthest VALID fire exit is ID 3 at 58.0 units.", log);
            Assert.Contains("Remaining fire-exit IDs: 8. Map Has Fire Exits: True.", log);
            Assert.Contains("Main Entrance safety rule inactive", log);
        }

        [Fact]
        public void ForceAcross_RemovesNearPairsButNeverDeadEnds()
        {
            Plugin.ForceFireExitsAcrossFacility.Value = true;
            string log = Run("load");

            // Of the pairs, 3 is the furthest valid exit and 5 and 6 are dead-ends, so only 1, 2
            // and 4 are removed, on both sides.
            Assert.Contains("Removed 3 normal/pathable fire-exit pair(s).", log);

            foreach (int id in new int[] { 1, 2, 4 })
            {
                Assert.Null(Door(id));
                Assert.Null(Door(id, true));
            }

            foreach (int id in new int[] { 3, 5, 6 })
            {
                Assert.NotNull(Door(id));
            }
        }

        [Fact]
        public void ForceOne_PoolsInsideDoorsAndReturnsByTheDoorUsed()
        {
            Plugin.ForceOneFireExit.Value = true;
            string log = Run("load");
            // The pooled inside door is read from the log; other is 3 when pooled is 1, and 1
            // otherwise.
            int pooled = PooledExit(log);
            int other = pooled == 1 ? 3 : 1;

            foreach (int id in new int[] { 1, 2, 3, 4 })
            {
                Assert.Equal(id == pooled, Door(id) != null);
                Assert.NotNull(Door(id, true));
            }

            // Entering by another outside door lands at the pooled inside door, and leaving by it
            // returns to the outside door used to enter.
            Run("enter " + other);
            AssertAt(Door(pooled));
            Run("exit " + pooled);
            AssertAt(Door(other, true));

            // Dead-end 6 is not pooled, so entering it lands at its own inside door.
            Run("enter 6");
            AssertAt(Door(6));
        }

        [Fact]
        public void DoorSeal_CountsDownThenSealsOneDoor()
        {
            // Entering door 1 after door 2 moves the countdown to door 1 and leaves door 2 open.
            Run("load", "enter 2", "enter 1");

            AssertOpen(2);
            Assert.Equal("Sealing in 3s...", Trigger(1).hoverTip);

            // After 3.2 s the inside door 1 refuses use with its disabled tip, and the player
            // stays at its entrance point.
            string log = Run("wait 3.2", "exit 1");

            AssertSealed(1);
            Assert.Contains("can't be used: Entrance sealed, find another exit!", log);
            AssertAt(Door(1));
        }

        [Fact]
        public void Escape_ByAnotherDoorEndsSealingAndGraceExitResets()
        {
            // Leaving by the entry door within the timer is a grace exit and resets the seal;
            // escaping through another door ends sealing for the run, so door 3 stays open.
            string log = Run("load", "enter 1", "exit 1", "wait 4");

            Assert.Contains("Exited during grace period.", log);
            AssertOpen(1);

            log = Run("enter 1", "wait 3.2", "exit 2", "enter 3", "wait 4");

            Assert.Contains("First successful escape completed!", log);
            AssertOpen(3);
        }

        [Fact]
        public void KeyOverride_OpensSealedDoorAndIsConsumed()
        {
            // Holding a key at a sealed door changes the tip within 0.2 s, which is four frames.
            Run("load", "enter 1", "wait 3.2", "hold Key", "wait 0.2");

            Assert.Equal("[Key] Override Seal : [LMB]", Trigger(1).hoverTip);

            // Dropping the key first leaves the seal in place and records no escape.
            Run("drop", "exit 1");

            AssertAt(Door(1));
            Assert.False(Plugin.HasEscapedThisRun);

            Run("wait 0.2");
            AssertSealed(1);

            // With the key held, the exit succeeds, counts as the first escape and removes the
            // held key.
            string log = Run("hold Key", "wait 0.2", "exit 1");

            AssertAt(Door(1, true));
            Assert.Contains("Key used! Consuming key and overriding seal.", log);
            Assert.Contains("First successful escape completed!", log);
            Assert.Null(GameNetworkManager.Instance.localPlayerController.currentlyHeldObjectServer);

            // With the key option off, the same steps leave door 1 sealed.
            Plugin.KeysCanUnlockEntryDoor.Value = false;
            Run("load", "enter 1", "wait 3.2", "hold Key", "wait 0.2", "exit 1");

            AssertSealed(1);
            AssertAt(Door(1));
        }

        [Fact]
        public void RouteSafety_LockedRouteFailsOpenOnEntryAndAtTheEnd()
        {
            // DoorLock 1 starts locked, so route safety fails at entry and door 4 stays open;
            // relocking before the timer ends fails the final check too, and only an open route
            // seals.
            string log = Run("load", "enter 4", "wait 4");

            Assert.Contains("Route safety entry FAILED for entry ID 4. Verdict=Blocked.", log);
            Assert.Contains("Blocking DoorLock='DoorLock 1'", log);
            AssertOpen(4);

            log = Run("unlock 1", "enter 4", "wait 1", "lock 1", "wait 3");

            Assert.Contains("Route safety final FAILED for entry ID 4. Verdict=Blocked.", log);
            AssertOpen(4);

            Run("unlock 1", "enter 4", "wait 3.2");
            AssertSealed(4);
        }

        [Fact]
        public void DeadEnd_StaysOpenUnlessTheInteriorIgnoresDeadEnds()
        {
            // Dead-end 6 stays open in the default interior; in Manor its route check is bypassed
            // and it seals.
            string log = Run("load", "enter 6", "wait 4");

            Assert.Contains("Fire Exit ID 6 is a protected dead-end. Door remains unlocked.", log);
            AssertOpen(6);

            log = Run("interior Manor", "load", "enter 6", "wait 3.2");

            Assert.Contains("Route safety bypassed for Fire Exit ID 6", log);
            AssertSealed(6);
        }

        [Fact]
        public void ShipTeleport_ResetsSealAndRememberedOutsideDoor()
        {
            Plugin.ForceOneFireExit.Value = true;
            string log = Run("load");
            int pooled = PooledExit(log);
            int other = pooled == 1 ? 3 : 1;

            // The ship command moves the player without a door, which resets the seal and forgets
            // the outside door used, so exiting the pooled door leads to its own outside door.
            log = Run("enter " + other, "ship", "wait 4");

            Assert.Contains("non-door teleport. Resetting door states", log);
            AssertOpen(pooled);

            Run("exit " + pooled);
            AssertAt(Door(pooled, true));
        }

        [Fact]
        public void NewLevel_ClearsEscapeAndStopsAnOlderSetup()
        {
            Run("load", "enter 1", "wait 3.2", "exit 2");
            Assert.True(Plugin.HasEscapedThisRun);

            // Only log text after this offset is searched below.
            int start = Game.Log.GetStringBuilder().Length;
            // The finish call clears the escape flag, the dead-ends and the pooled ID at once,
            // before any frame runs.
            RoundManager.Instance.FinishGeneratingNewLevelClientRpc();

            Assert.False(Plugin.HasEscapedThisRun);
            Assert.Empty(Plugin.DeadEndDoorIds);
            Assert.Equal(-1, Plugin.PooledInsideFireExitId);

            // A second finish call right away, then ten frames: only one analysis begins after the
            // two calls, and the seal still works afterwards.
            RoundManager.Instance.FinishGeneratingNewLevelClientRpc();
            Game.Host.RunFor(0.5f);

            Assert.Single(Regex.Matches(Game.Log.ToString().Substring(start), "Beginning fire-exit analysis"));

            Run("enter 1");
            Assert.Equal("Sealing in 3s...", Trigger(1).hoverTip);
        }
    }
}
