// Stand-in for the game's own types: the round, the levels, the doors and their triggers, the
// local player and the interior generator (DunGen). Only what the plugin and the host call; the
// game's networking is left out.
using DunGen;
using DunGen.Graph;
using GameNetcodeStuff;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace DunGen.Graph
{
    /// <summary>
    /// An interior: its asset name is the interior's name.
    /// </summary>
    public class DungeonFlow : ScriptableObject
    {
    }
}

namespace DunGen
{
    public class DungeonGenerator
    {
        public DungeonFlow DungeonFlow;
    }

    public class RuntimeDungeon : MonoBehaviour
    {
        public DungeonGenerator Generator = new DungeonGenerator();
    }
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : MonoBehaviour
    {
        public GrabbableObject currentlyHeldObjectServer;

        /// <summary>
        /// The held object is destroyed and the hands are empty.
        /// </summary>
        public void DespawnHeldObject()
        {
            if (currentlyHeldObjectServer != null)
            {
                Object.Destroy(currentlyHeldObjectServer.gameObject);
            }

            currentlyHeldObjectServer = null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TeleportPlayer(Vector3 pos)
        {
            transform.position = pos;
        }
    }
}

public class Item : ScriptableObject
{
    public string itemName;
}

public class GrabbableObject : MonoBehaviour
{
    public Item itemProperties;
}

/// <summary>
/// A moon.
/// </summary>
public class SelectableLevel : ScriptableObject
{
    public string PlanetName;
}

public class StartOfRound : MonoBehaviour
{
    public static StartOfRound Instance;

    public SelectableLevel[] levels;
    public SelectableLevel currentLevel;

    void Awake()
    {
        Instance = this;
    }
}

public class RoundManager : MonoBehaviour
{
    public static RoundManager Instance;

    public RuntimeDungeon dungeonGenerator;
    public SelectableLevel currentLevel;

    void Awake()
    {
        Instance = this;
    }

    /// <summary>
    /// Called by the host once a level's interior stands.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FinishGeneratingNewLevelClientRpc()
    {
    }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;

    public PlayerControllerB localPlayerController;

    void Awake()
    {
        Instance = this;
    }
}

/// <summary>
/// A door is used only through its trigger: while it isn't interactable nothing happens and the
/// player sees disabledHoverTip.
/// </summary>
public class InteractTrigger : MonoBehaviour
{
    public bool interactable = true;
    public string hoverTip;
    public string disabledHoverTip;
}

public class DoorLock : MonoBehaviour
{
    public bool isLocked;
}

/// <summary>
/// One side of a door: isEntranceToBuilding is the outside one. A player coming through this
/// door's pair arrives at entrancePoint.
/// </summary>
public class EntranceTeleport : MonoBehaviour
{
    public int entranceId;
    public bool isEntranceToBuilding;
    public Transform entrancePoint;

    private Transform exitPoint;
    private bool gotExitPoint;

    /// <summary>
    /// The door with the same entranceId on the other side becomes the destination.
    /// </summary>
    public bool FindExitPoint()
    {
        EntranceTeleport[] doors = Object.FindObjectsOfType<EntranceTeleport>();

        for (int i = 0; i < doors.Length; i++)
        {
            if (doors[i].entranceId == entranceId && doors[i].isEntranceToBuilding != isEntranceToBuilding)
            {
                exitPoint = doors[i].entrancePoint;
                gotExitPoint = true;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Moves the local player to the cached exitPoint, looking it up first unless gotExitPoint is
    /// set.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TeleportPlayer()
    {
        if (!gotExitPoint && !FindExitPoint())
        {
            return;
        }

        GameNetworkManager.Instance.localPlayerController.TeleportPlayer(exitPoint.position);
    }
}
