/*
 * Tests that check the plugin's rule decisions by running fixture commands such as "load", "enter"
 * and "wait" against the sample level, sometimes after deleting door lines from its text. Each
 * test then asserts on the log text, on doors that remain or were removed, or on values the plugin
 * returns, covering route verdicts, the distance-range filter, the Force One pick, content-mode
 * precedence and the analysis without a main entrance.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace OneWayFacility.Tests
{
    /// <summary>
    /// The rules the jobs rest on: route verdicts, segments and the range filter, the Force One
    /// pick, content-mode order and the analysis without a main entrance.
    /// </summary>
    public sealed class RuleTests : GameTest
    {
        public RuleTests(GameFixture game) : base(game)
        {
        }

        /// <summary>
        /// Deletes every line that starts with "door &lt;id&gt; ", so both the outside and inside
        /// lines of a door go; the trailing space keeps id 1 from also matching door 10.
        /// </summary>
        private static string WithoutDoors(string text, params int[] ids)
        {
            foreach (int id in ids)
            {
                text = Regex.Replace(text, @"(?m)^door " + id + " .*$", "");
            }

            return text;
        }

        [Fact]
        public void RouteSafety_Verdicts()
        {
            Run("load");

            // From door 4 to the main entrance (0) the route is stopped by the object named
            // "DoorLock 1", which the result reports as BlockingDoor.
            Plugin.RouteSafetyResult locked = Plugin.ResolveRouteSafety(Door(4), Door(0));
            Assert.Equal(Plugin.RouteSafetyVerdict.Blocked, locked.Verdict);
            Assert.Equal("DoorLock 1", locked.BlockingDoor.gameObject.name);

            Assert.Equal(Plugin.RouteSafetyVerdict.Clear, Plugin.ResolveRouteSafety(Door(5), Door(0)).Verdict);
            Assert.Equal(Plugin.RouteSafetyVerdict.Clear, Plugin.ResolveRouteSafety(Door(3), Door(0)).Verdict);
            Assert.Equal(Plugin.RouteSafetyVerdict.Unresolved, Plugin.ResolveRouteSafety(Door(6), Door(0)).Verdict);

            // With doors 1 to 4 gone, only exits whose routes do not clear remain, so the final
            // state reports them all as dead-ends.
            UseLevel(WithoutDoors(GameFixture.SampleText, 1, 2, 3, 4));
            string log = Run("load", "enter 0", "wait 4");

            Assert.Contains("FINAL LEVEL SAFETY STATE: all surviving indoor fire exits are classified as dead-ends.", log);
            Assert.Contains("Route safety entry FAILED for entry ID 0. Verdict=Blocked.", log);
            // A route from the main entrance to itself reports no blocking door.
            Assert.Null(Plugin.ResolveRouteSafety(Door(0), Door(0)).BlockingDoor);
            AssertOpen(0);
        }

        [Fact]
        public void RangeFilter_KeepsSegmentsFromTheRangeUp()
        {
            Plugin.ForceFireExitsAcrossFacility.Value = true;
            Plugin.FireExitDistanceRange.Value = 1;

            // A range of 1 keeps every segment, so no pair is removed.
            Assert.Contains("Removed 0 normal/pathable fire-exit pair(s).", Run("load"));

            // Exits 1, 2, 4 and 3 lie in segments 2, 5, 9 and 10.
            Plugin.FireExitDistanceRange.Value = 9;
            string log = Run("load");

            // A range of 9 keeps segments 9 up to the highest, 10, so exits 1 and 2 in segments 2
            // and 5 are removed.
            Assert.Contains("Active Fire Exit Range: 9-10", log);
            Assert.Null(Door(1));
            Assert.Null(Door(2));
            Assert.NotNull(Door(4));
            Assert.NotNull(Door(3));
        }

        [Fact]
        public void ForceOne_PickIsTheSameForTheSameLevelInAnyOrder()
        {
            Plugin.ForceOneFireExit.Value = true;
            int first = PooledExit(Run("load"));

            Assert.Equal(first, PooledExit(Run("load")));

            // The same level with fire exit 1 created last.
            UseLevel(WithoutDoors(GameFixture.SampleText, 1) + "\ndoor 1 outside 10 0 -20\ndoor 1 inside 12 -50 2\n");

            // Re-creating door 1 after the other doors changes only the order of creation, so the
            // pick must not move.
            Assert.Equal(first, PooledExit(Run("load")));
        }

        [Theory]
        [InlineData("Tundra", "Manor", Plugin.ContentModeDisabled)]
        [InlineData("Dunes", "Vault", Plugin.ContentModeDisabled)]
        [InlineData("Dunes", "Factory", Plugin.ContentModeDontAffectFireExits)]
        [InlineData("Quarry", "Manor", Plugin.ContentModeDontAffectFireExits)]
        [InlineData("Quarry", "Factory", Plugin.ContentModeEnabled)]
        public void ContentMode_DisabledBeatsDontAffectAndMisspeltIsEnabled(string moon, string interior, string mode)
        {
            Run("moon " + moon, "interior " + interior, "load");

            // The first two rows expect Disabled even where the interior or moon also appears in
            // don't-affect rows, and Quarry with Factory matches neither and reports Enabled.
            Assert.Equal(mode, Plugin.GetCurrentContentMode());
        }

        [Fact]
        public void Analysis_WithoutMainEntranceIsSkipped()
        {
            UseLevel(WithoutDoors(GameFixture.SampleText, 0));
            string log = Run("load", "enter 1");

            Assert.Contains("WARNING: Main interior entrance (ID 0) could not be found.", log);
            // Without entrance 0, no exit is classified, and entry 1 ends Unresolved rather than
            // Blocked.
            Assert.DoesNotContain("DEAD-END", log);
            Assert.Contains("Route safety entry FAILED for entry ID 1. Verdict=Unresolved.", log);
        }
    }
}
