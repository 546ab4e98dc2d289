/*
 * Builds a game round for the plugin from a LevelFile and then plays it one command at a time.
 * Start creates the moons, interiors, round, dungeon generator and local player, loads the plugin
 * and runs frames. Run reads each command line: pick content, rebuild the level, use doors,
 * advance time, hold items or toggle locks. Load is the only place doors and DoorLocks are
 * created; it records them in lists that UseDoor, SetLock, WhereIs and ListDoors read by entrance
 * ID or by 1-based lock number. In this class time moves only in RunFor and Load, so the plugin's
 * timed effects happen only when a command runs frames.
 */
using BepInEx;
using DunGen;
using DunGen.Graph;
using GameNetcodeStuff;
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.AI;

namespace OneWayFacility.Example
{
    /// <summary>
    /// Does the game's part through the stand-ins: the round and the local player, the plugin
    /// loaded by the loader, levels built from a level file, and the player's commands. Results
    /// are printed to the console beside the plugin's log.
    /// </summary>
    public sealed class Host
    {
        /// <summary>
        /// Each frame advances time by 0.05 s, so one second is 20 frames; RunFor turns seconds
        /// into a whole frame count with it.
        /// </summary>
        public const float FrameLength = 0.05f;

        /// <summary>
        /// Holds every object a Load creates, so the next Load can destroy the whole previous
        /// level.
        /// </summary>
        private readonly List<GameObject> levelObjects = new List<GameObject>();
        /// <summary>
        /// Doors in file order; an entry is not removed when its object is destroyed, so readers
        /// test each one against null.
        /// </summary>
        private readonly List<EntranceTeleport> doors = new List<EntranceTeleport>();
        /// <summary>
        /// Lock n of the lock and unlock commands is locks[n - 1], matching the 'DoorLock n' names
        /// Load gives them.
        /// </summary>
        private readonly List<DoorLock> locks = new List<DoorLock>();
        /// <summary>
        /// Selections for the next Load; commands change them, but only Load hands them to the
        /// round.
        /// </summary>
        private SelectableLevel moon;
        private DungeonFlow interior;
        private PlayerControllerB player;

        /// <summary>
        /// The level that the next load builds. Its moons and interiors are created at Start.
        /// </summary>
        public LevelFile Level;

        public Host(LevelFile level)
        {
            Level = level;
        }

        /// <summary>
        /// Creates the game's objects with the player at the ship, loads the plugin and runs six
        /// seconds of frames so its delayed scans finish. No level stands yet.
        /// </summary>
        public void Start()
        {
            List<SelectableLevel> moons = new List<SelectableLevel>();

            foreach (string name in Level.Moons)
            {
                SelectableLevel level = new SelectableLevel();
                level.name = name;
                level.PlanetName = name;
                moons.Add(level);
            }

            // Only the first interior becomes current; PickInterior later looks flows up by name
            // among all DungeonFlow objects, not in a list kept here.
            foreach (string name in Level.Interiors)
            {
                DungeonFlow flow = new DungeonFlow();
                flow.name = name;

                if (interior == null)
                {
                    interior = flow;
                }
            }

            // With no moon line the current moon is null, and Load then prints 'none'.
            moon = moons.Count > 0 ? moons[0] : null;

            GameObject game = new GameObject("Game");
            StartOfRound round = game.AddComponent<StartOfRound>();
            round.levels = moons.ToArray();
            round.currentLevel = moon;
            // Load later gives the chosen interior to this RuntimeDungeon's Generator.
            game.AddComponent<RoundManager>().dungeonGenerator = game.AddComponent<RuntimeDungeon>();

            player = new GameObject("Player").AddComponent<PlayerControllerB>();
            player.transform.position = Level.Ship;
            game.AddComponent<GameNetworkManager>().localPlayerController = player;

            // The game objects are made first, so they already exist when the plugin starts during
            // LoadPlugins; the six seconds are 120 frames.
            PluginLoader.LoadPlugins(typeof(Plugin).Assembly);
            RunFor(6f);
        }

        public void RunFor(float seconds)
        {
            // Example: 3.2 s gives 64 frames and 0.2 s gives 4; zero or a negative time runs no
            // frames.
            int frames = (int)Math.Round(seconds / FrameLength);

            for (int i = 0; i < frames; i++)
            {
                Time.RunFrame(FrameLength);
            }
        }

        /// <summary>
        /// One command line. A line it can't read prints a short error and changes nothing.
        /// </summary>
        public void Run(string line)
        {
            // A null separator array splits on any whitespace, so runs of spaces or tabs count as
            // one break.
            string[] words = line.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);

            // Blank lines and lines whose first word starts with '#' are skipped and print
            // nothing.
            if (words.Length == 0 || words[0].StartsWith("#"))
            {
                return;
            }

            // rest keeps the text after the command word, inner spaces included, so moon, interior
            // and hold accept names with spaces; commands that take numbers check words.Length
            // instead.
            string rest = line.Trim().Substring(words[0].Length).Trim();

            // Only parse errors are caught, so a bad number prints the same message as an unknown
            // command; any other exception propagates.
            try
            {
                if (words[0] == "moon" && rest.Length > 0)
                {
                    PickMoon(rest);
                }
                else if (words[0] == "interior" && rest.Length > 0)
                {
                    PickInterior(rest);
                }
                else if (words[0] == "load" && words.Length == 1)
                {
                    Load();
                }
                else if ((words[0] == "enter" || words[0] == "exit") && words.Length == 2)
                {
                    // The flag is matched against isEntranceToBuilding, so 'enter' uses the
                    // outside door with that ID and 'exit' the inside one; the player's position
                    // is not checked.
                    UseDoor(int.Parse(words[1], CultureInfo.InvariantCulture), words[0] == "enter");
                }
                else if (words[0] == "wait" && words.Length == 2)
                {
                    RunFor(LevelFile.Number(words[1]));
                    Console.WriteLine("Time is " + Time.time.ToString("0.##", CultureInfo.InvariantCulture) + " s.");
                }
                else if (words[0] == "hold" && rest.Length > 0)
                {
                    Hold(rest);
                }
                else if (words[0] == "drop" && words.Length == 1)
                {
                    player.DespawnHeldObject();
                    Console.WriteLine("Holding nothing.");
                }
                else if ((words[0] == "lock" || words[0] == "unlock") && words.Length == 2)
                {
                    SetLock(int.Parse(words[1], CultureInfo.InvariantCulture), words[0] == "lock");
                }
                else if (words[0] == "ship" && words.Length == 1)
                {
                    // This move goes through PlayerControllerB.TeleportPlayer rather than a door's
                    // EntranceTeleport.
                    player.TeleportPlayer(Level.Ship);
                    Console.WriteLine("Player stands at " + player.transform.position + WhereIs(player.transform.position));
                }
                else if (words[0] == "doors" && words.Length == 1)
                {
                    ListDoors();
                }
                else
                {
                    Console.WriteLine("Can't read '" + line.Trim() + "'.");
                }
            }
            catch (Exception e) when (e is FormatException || e is OverflowException)
            {
                Console.WriteLine("Can't read '" + line.Trim() + "'.");
            }
        }

        private void PickMoon(string name)
        {
            // Exact, case-sensitive match on PlanetName; the first match wins, and an unknown name
            // leaves the selection unchanged.
            foreach (SelectableLevel level in Resources.FindObjectsOfTypeAll<SelectableLevel>())
            {
                if (level.PlanetName == name)
                {
                    moon = level;
                    Console.WriteLine("Moon for the next load: " + name + ".");
                    return;
                }
            }

            Console.WriteLine("No moon named '" + name + "'.");
        }

        private void PickInterior(string name)
        {
            // The search covers every DungeonFlow object, so a flow created after Start can be
            // picked too.
            foreach (DungeonFlow flow in Resources.FindObjectsOfTypeAll<DungeonFlow>())
            {
                if (flow.name == name)
                {
                    interior = flow;
                    Console.WriteLine("Interior for the next load: " + name + ".");
                    return;
                }
            }

            Console.WriteLine("No interior named '" + name + "'.");
        }

        /// <summary>
        /// The old level is destroyed and gone before the new one is built. The player stands at
        /// the ship, and frames run until the plugin's level setup has finished.
        /// </summary>
        private void Load()
        {
            foreach (GameObject old in levelObjects)
            {
                UnityEngine.Object.Destroy(old);
            }

            levelObjects.Clear();
            doors.Clear();
            locks.Clear();
            // Unity's Object.Destroy takes effect at the end of the current frame, so this frame
            // runs before anything new is built, and the old doors and locks are gone when the new
            // level is set up.
            Time.RunFrame(FrameLength);
            // Walkable areas are rebuilt from the file on every load; each area's five numbers are
            // passed in file order.
            NavMesh.RemoveAllAreas();

            foreach (float[] area in Level.Areas)
            {
                NavMesh.AddArea(area[0], area[1], area[2], area[3], area[4]);
            }

            foreach (LevelFile.Door spec in Level.Doors)
            {
                // Each door is its own entrance point, and that is the position WhereIs compares
                // the player against.
                GameObject doorObject = NewLevelObject((spec.Outside ? "Outside" : "Inside") + " door " + spec.Id, spec.Position);
                EntranceTeleport door = doorObject.AddComponent<EntranceTeleport>();
                door.entranceId = spec.Id;
                door.isEntranceToBuilding = spec.Outside;
                door.entrancePoint = doorObject.transform;
                InteractTrigger trigger = doorObject.AddComponent<InteractTrigger>();
                // UseDoor prints the disabled tip when the trigger is not interactable, so it
                // starts empty.
                trigger.hoverTip = spec.Outside ? "Enter : [LMB]" : "Exit : [LMB]";
                trigger.disabledHoverTip = "";
                doors.Add(door);
            }

            foreach (LevelFile.Lock spec in Level.Locks)
            {
                // A lock line without 'open' gives a locked DoorLock whose collider box is the
                // file's center and size.
                GameObject lockObject = NewLevelObject("DoorLock " + (locks.Count + 1), spec.Center);
                lockObject.AddComponent<Collider>().size = spec.Size;
                DoorLock doorLock = lockObject.AddComponent<DoorLock>();
                doorLock.isLocked = !spec.Open;
                locks.Add(doorLock);
            }

            // The player returns to the ship, and the round gets the selected moon and interior
            // before the finish call, which the plugin patches.
            player.transform.position = Level.Ship;
            StartOfRound.Instance.currentLevel = moon;
            RoundManager.Instance.currentLevel = moon;
            RoundManager.Instance.dungeonGenerator.Generator.DungeonFlow = interior;
            RoundManager.Instance.FinishGeneratingNewLevelClientRpc();

            // Frames run while the plugin reports an active setup coroutine, capped at 100 frames
            // (5 s); if none is active, no frame runs, and if one outlasts the cap, the summary
            // prints while it continues.
            for (int frame = 0; frame < 100 && Plugin.ActiveLevelSetupCoroutine != null; frame++)
            {
                Time.RunFrame(FrameLength);
            }

            // The counts are of doors and locks built from the file, including any destroyed
            // since.
            Console.WriteLine(
                "Level loaded: moon " + (moon != null ? moon.PlanetName : "none") +
                ", interior " + (interior != null ? interior.name : "none") +
                ", " + doors.Count + " doors, " + locks.Count + " locks.");
        }

        /// <summary>
        /// Every level object goes through here so the next Load destroys it.
        /// </summary>
        private GameObject NewLevelObject(string name, Vector3 position)
        {
            GameObject levelObject = new GameObject(name);
            levelObject.transform.position = position;
            levelObjects.Add(levelObject);
            return levelObject;
        }

        /// <summary>
        /// A door is used through its trigger: one that isn't interactable shows its disabled tip
        /// and nothing happens.
        /// </summary>
        private void UseDoor(int id, bool outside)
        {
            string side = outside ? "outside" : "inside";
            EntranceTeleport door = null;

            // Destroyed doors compare equal to null under Unity's object equality and are skipped;
            // with duplicate IDs on one side, the first in file order is used.
            foreach (EntranceTeleport candidate in doors)
            {
                if (candidate != null && candidate.entranceId == id && candidate.isEntranceToBuilding == outside)
                {
                    door = candidate;
                    break;
                }
            }

            if (door == null)
            {
                Console.WriteLine("No " + side + " door with ID " + id + ".");
                return;
            }

            InteractTrigger trigger = door.GetComponent<InteractTrigger>();

            // A door without a trigger is always usable.
            if (trigger != null && !trigger.interactable)
            {
                Console.WriteLine("The " + side + " door " + id + " can't be used: " + trigger.disabledHoverTip);
                return;
            }

            // The door's own TeleportPlayer moves the player, and the printed position shows which
            // entrance point or the ship it matches.
            door.TeleportPlayer();
            Console.WriteLine("Player stands at " + player.transform.position + WhereIs(player.transform.position));
        }

        private string WhereIs(Vector3 position)
        {
            // A position within 0.01 units of an entrance point is named after the first such door
            // in file order, then the ship; anything else prints just a full stop.
            foreach (EntranceTeleport door in doors)
            {
                if (door != null && Vector3.Distance(door.entrancePoint.position, position) < 0.01f)
                {
                    return ", the entrance point of the " + (door.isEntranceToBuilding ? "outside" : "inside") + " door " + door.entranceId + ".";
                }
            }

            return Vector3.Distance(Level.Ship, position) < 0.01f ? ", the ship." : ".";
        }

        private void Hold(string itemName)
        {
            // A previous held object is despawned first; the new one carries only its item name.
            player.DespawnHeldObject();
            GrabbableObject held = new GameObject(itemName).AddComponent<GrabbableObject>();
            held.itemProperties = new Item();
            held.itemProperties.itemName = itemName;
            player.currentlyHeldObjectServer = held;
            Console.WriteLine("Holding " + itemName + ".");
        }

        private void SetLock(int number, bool locked)
        {
            // Numbers are 1-based; 0, a number past the list or a destroyed lock prints an error
            // and changes nothing.
            if (number < 1 || number > locks.Count || locks[number - 1] == null)
            {
                Console.WriteLine("No DoorLock " + number + ".");
                return;
            }

            locks[number - 1].isLocked = locked;
            Console.WriteLine("DoorLock " + number + (locked ? " is locked." : " is open."));
        }

        private void ListDoors()
        {
            foreach (EntranceTeleport door in doors)
            {
                // The name is built before the null check, so a destroyed door is still listed as
                // removed with its ID and side.
                string name = "Door " + door.entranceId + " " + (door.isEntranceToBuilding ? "outside" : "inside");

                if (door == null)
                {
                    Console.WriteLine(name + ": removed");
                    continue;
                }

                InteractTrigger trigger = door.GetComponent<InteractTrigger>();
                Console.WriteLine(
                    name + ": standing, " + (trigger.interactable ? "interactable" : "not interactable") +
                    ", tip '" + trigger.hoverTip + "', disabled tip '" + trigger.disabledHoverTip + "'");
            }
        }
    }
}
