using BepInEx;
using GameNetcodeStuff;
using OneWayFacility.Example;
using System;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OneWayFacility.Tests
{
    /// <summary>
    /// The plugin keeps static state and Harmony patches once a process, so one host loads it once
    /// for the whole run, with a config file edited beforehand in a temporary folder.
    /// </summary>
    public sealed class GameFixture : IDisposable
    {
        public const string EditedConfig =
            "[Door Behavior]\n" +
            "Door Seal Timer = 3\n" +
            "[Interior Configuration]\n" +
            "Manor = Don't Affect Fire Exits\n" +
            "Vault = Disabled Mod\n" +
            "[Interior Ignore Deadends]\n" +
            "Manor - Ignore Deadends = true\n" +
            "[Moon Configuration]\n" +
            "Quarry = Disabeld Mod\n" +
            "Tundra = Disabled Mod\n" +
            "Dunes = Don't Affect Fire Exits\n";

        public static readonly string SampleText =
            File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "facility.txt"));

        public readonly string Folder;
        public readonly string ConfigFile;
        public readonly StringWriter Log = new StringWriter();
        public readonly string StartLog;
        public readonly Host Host;

        public GameFixture()
        {
            Folder = Path.Combine(Path.GetTempPath(), "onewayfacility-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            ConfigFile = Path.Combine(Folder, "com.yourname.onewayfacility.cfg");
            File.WriteAllText(ConfigFile, EditedConfig);
            Paths.ConfigPath = Folder;
            Console.SetOut(Log);

            Host = new Host(LevelFile.Parse(SampleText + "\nmoon Dunes\ninterior Vault\ninterior FACTORY\n"));
            Host.Start();
            StartLog = Log.ToString();
        }

        public void Dispose()
        {
            Directory.Delete(Folder, true);
        }
    }

    [CollectionDefinition("Game")]
    public sealed class GameCollection : ICollectionFixture<GameFixture>
    {
    }

    /// <summary>
    /// Each test starts from the global defaults (the edited seal timer aside), the sample level,
    /// moon Quarry, interior Factory and empty hands; it loads the level itself.
    /// </summary>
    [Collection("Game")]
    public abstract class GameTest
    {
        protected readonly GameFixture Game;

        protected GameTest(GameFixture game)
        {
            Game = game;
            Plugin.ForceFireExitsAcrossFacility.Value = false;
            Plugin.FireExitDistanceRange.Value = 10;
            Plugin.ForceOneFireExit.Value = false;
            Plugin.KeysCanUnlockEntryDoor.Value = true;
            UseLevel(GameFixture.SampleText);
            Run("moon Quarry", "interior Factory", "drop");
        }

        protected void UseLevel(string text)
        {
            Game.Host.Level = LevelFile.Parse(text);
        }

        /// <summary>
        /// Runs the commands as the start does and returns what they printed.
        /// </summary>
        protected string Run(params string[] commands)
        {
            int start = Game.Log.GetStringBuilder().Length;

            foreach (string command in commands)
            {
                Game.Host.Run(command);
            }

            return Game.Log.ToString().Substring(start);
        }

        /// <summary>
        /// The inside fire exit that Force One picked, from the load's log.
        /// </summary>
        protected static int PooledExit(string log)
        {
            return int.Parse(Regex.Match(log, @"selected indoor Fire Exit ID (\d+)").Groups[1].Value);
        }

        protected static EntranceTeleport Door(int id, bool outside = false)
        {
            return outside ? Plugin.FindOutsideDoor(id) : Plugin.FindInsideDoor(id);
        }

        protected static InteractTrigger Trigger(int id)
        {
            return Door(id).GetComponent<InteractTrigger>();
        }

        protected static Vector3 PlayerPosition
        {
            get { return GameNetworkManager.Instance.localPlayerController.transform.position; }
        }

        protected static void AssertAt(EntranceTeleport door)
        {
            Assert.True(Vector3.Distance(door.entrancePoint.position, PlayerPosition) < 0.01f, "player at " + PlayerPosition);
        }

        protected static void AssertOpen(int id)
        {
            Assert.True(Trigger(id).interactable);
            Assert.Equal("Exit : [LMB]", Trigger(id).hoverTip);
        }

        protected static void AssertSealed(int id)
        {
            Assert.False(Trigger(id).interactable);
            Assert.Equal("Entrance sealed, find another exit!", Trigger(id).disabledHoverTip);
        }
    }
}
