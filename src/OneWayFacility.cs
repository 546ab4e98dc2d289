/*
 * Harmony patches that make a facility's fire exits one-way. After each level is generated,
 * per-level state is reset and a coroutine waits a few frames before analysing the fire exits.
 * Around each door teleport, the prefix may refuse a sealed door or briefly reroute a fire exit in
 * Force One mode, and the postfix undoes that rerouting. On entry the postfix starts a timed seal
 * of the inside door the player arrived at, and on exit it ends that seal. All shared state lives
 * in static fields on Plugin. IsDoorTeleport is raised while a door teleport is under way, so the
 * player-teleport patch skips those moves and only reacts to other teleports.
 */
using BepInEx;
using BepInEx.Configuration;
using DunGen;
using DunGen.Graph;
using GameNetcodeStuff;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace OneWayFacility
{
    /// <summary>
    /// Runs after the client finishes the new-level RPC, so every client resets its own per-level
    /// state.
    /// </summary>
    [HarmonyPatch(typeof(RoundManager), "FinishGeneratingNewLevelClientRpc")]
    public class LevelLoadPatch
    {
        static void Postfix()
        {
            // Incrementing before capturing gives this run its own token. If the token was 4, this
            // run holds 5, and an older coroutine holding 4 stops at its next check.
            Plugin.LevelGenerationToken++;
            int generationToken = Plugin.LevelGenerationToken;

            Plugin.HasEscapedThisRun = false;
            Plugin.LastUsedOutsideDoor = -1;
            Plugin.PooledInsideFireExitId = -1;
            Plugin.DeadEndDoorIds.Clear();
            Plugin.ResetRouteSafetyCache();
            // Cancelling here clears BlockedDoorId and IsSealActive and restores every exit
            // trigger's hover text, so a seal from the last level cannot carry over.
            DoorTeleportPatch.CancelSeal();

            // Only one setup coroutine may run; a leftover one from a quick earlier regeneration
            // is stopped before the new one starts.
            if (Plugin.ActiveLevelSetupCoroutine != null)
            {
                Plugin.Instance.StopCoroutine(Plugin.ActiveLevelSetupCoroutine);
                Plugin.ActiveLevelSetupCoroutine = null;
            }

            Plugin.ActiveLevelSetupCoroutine =
                Plugin.Instance.StartCoroutine(ConfigureAfterDunGenFinishes(generationToken));
        }

        private static IEnumerator ConfigureAfterDunGenFinishes(int generationToken)
        {
            // Two frames are skipped before anything in the scene is read, so the analysis runs
            // after the RPC's own frame and the one after it.
            yield return null;
            yield return null;

            // A newer level load bumped the token while this coroutine waited, so this run is
            // stale and must not touch the new level's state.
            if (generationToken != Plugin.LevelGenerationToken)
            {
                yield break;
            }

            if (Plugin.IsModDisabledForCurrentContent())
            {
                // MapHasFireExits false keeps the door patch's entry branch from starting any seal
                // on this level.
                Plugin.MapHasFireExits = false;
                Plugin.Instance.Log("One Way Facility is disabled for the current content. Leaving the level vanilla.");
                Plugin.ActiveLevelSetupCoroutine = null;
                yield break;
            }

            Plugin.Instance.Log("DunGen generation complete. Beginning fire-exit analysis...");
            Plugin.ConfigureFireExitsForCurrentLevel();

            // The token is checked on each side of the next yield, so a stale run never writes
            // MapHasFireExits.
            if (generationToken != Plugin.LevelGenerationToken)
            {
                yield break;
            }

            yield return null;

            if (generationToken != Plugin.LevelGenerationToken)
            {
                yield break;
            }

            // MapHasFireExits gates all sealing in DoorTeleportPatch.Postfix; it is set only after
            // the configure step and one more frame.
            Plugin.MapHasFireExits = Plugin.HasAnyFireExitInScene();

            int remaining = Plugin.CountFireExitsInScene();
            Plugin.Instance.Log(
                "Fire-exit setup complete. Remaining fire-exit IDs: " +
                remaining +
                ". Map Has Fire Exits: " +
                Plugin.MapHasFireExits +
                "."
            );

            // This branch only logs; it changes no state.
            if (Plugin.MapHasFireExits && Plugin.AreAllSurvivingIndoorFireExitsDeadEnds())
            {
                Plugin.Instance.Log(
                    "FINAL LEVEL SAFETY STATE: all surviving indoor fire exits are classified as dead-ends. Main Entrance sealing is disabled for this level."
                );
            }

            // Clearing the handle marks setup as finished, so the next level load does not try to
            // stop a coroutine that has already ended.
            Plugin.ActiveLevelSetupCoroutine = null;
        }
    }

    /// <summary>
    /// Wraps EntranceTeleport.TeleportPlayer with a prefix that can refuse or reroute the teleport
    /// and a postfix that undoes the reroute and updates seal state.
    /// </summary>
    [HarmonyPatch(typeof(EntranceTeleport), "TeleportPlayer")]
    public class DoorTeleportPatch
    {
        /// <summary>
        /// Carried from Prefix to Postfix through Harmony's __state parameter. It holds the door's
        /// entranceId from before any remapping and the saved exit-point fields, so Postfix can put
        /// the door back as it was.
        /// </summary>
        private sealed class TeleportState
        {
            /// <summary>
            /// Stays -1 only if Prefix returned before reading the instance.
            /// </summary>
            public int OriginalEntranceId = -1;
            public bool WasRemapped = false;
            /// <summary>
            /// Set only when an outside fire exit was rerouted to the pooled inside door, so
            /// Postfix seals the door the player actually arrived at.
            /// </summary>
            public int SealDoorId = -1;
            public Transform OriginalExitPoint = null;
            public bool OriginalGotExitPoint = false;
            /// <summary>
            /// True once either private field was read; Restore does nothing while it is false.
            /// </summary>
            public bool HasOriginalExitPointState = false;
        }

        /// <summary>
        /// Reads the private fields exitPoint and gotExitPoint by name through Traverse. A field
        /// that does not exist is skipped, and any exception marks the state as unsaved so nothing
        /// half-read is written back later.
        /// </summary>
        private static void SaveTeleportDestination(EntranceTeleport teleport, TeleportState state)
        {
            if (teleport == null || state == null)
            {
                return;
            }

            try
            {
                Traverse exitPointField = Traverse.Create(teleport).Field("exitPoint");
                Traverse gotExitPointField = Traverse.Create(teleport).Field("gotExitPoint");

                if (exitPointField.FieldExists())
                {
                    state.OriginalExitPoint = exitPointField.GetValue<Transform>();
                    state.HasOriginalExitPointState = true;
                }

                if (gotExitPointField.FieldExists())
                {
                    state.OriginalGotExitPoint = gotExitPointField.GetValue<bool>();
                    state.HasOriginalExitPointState = true;
                }
            }
            catch
            {
                state.HasOriginalExitPointState = false;
            }
        }

        /// <summary>
        /// Writes the saved values back only for fields that exist. Exceptions are swallowed,
        /// because this runs after the teleport and has nothing left to undo.
        /// </summary>
        private static void RestoreTeleportDestination(EntranceTeleport teleport, TeleportState state)
        {
            if (teleport == null || state == null || !state.HasOriginalExitPointState)
            {
                return;
            }

            try
            {
                Traverse exitPointField = Traverse.Create(teleport).Field("exitPoint");
                Traverse gotExitPointField = Traverse.Create(teleport).Field("gotExitPoint");

                if (exitPointField.FieldExists())
                {
                    exitPointField.SetValue(state.OriginalExitPoint);
                }

                if (gotExitPointField.FieldExists())
                {
                    gotExitPointField.SetValue(state.OriginalGotExitPoint);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns false only to refuse a sealed door; every other path lets the original run,
        /// sometimes with a temporarily changed entranceId and cached target.
        /// </summary>
        static bool Prefix(EntranceTeleport __instance, ref TeleportState __state)
        {
            __state = new TeleportState();
            // Raised before any early return so PlayerTeleportPatch ignores the movement this door
            // causes; Postfix or the refusal branch lowers it again.
            Plugin.IsDoorTeleport = true;

            if (__instance == null)
            {
                return true;
            }

            // Recorded before any remapping, because Postfix needs the true door ID both to
            // restore the door and to choose the seal.
            __state.OriginalEntranceId = __instance.entranceId;
            // Saved so Postfix can put back whatever SetCachedTeleportTarget changes in exitPoint
            // or gotExitPoint.
            SaveTeleportDestination(__instance, __state);

            if (Plugin.IsModDisabledForCurrentContent())
            {
                return true;
            }

            if (GameNetworkManager.Instance == null || GameNetworkManager.Instance.localPlayerController == null)
            {
                return true;
            }

            PlayerControllerB localPlayer = GameNetworkManager.Instance.localPlayerController;

            // The block applies only to the inside door named by BlockedDoorId, and only after the
            // countdown, when IsSealActive is true.
            if (!__instance.isEntranceToBuilding && Plugin.IsSealActive && Plugin.BlockedDoorId == __instance.entranceId)
            {
                bool holdingKey = false;

                if (localPlayer.currentlyHeldObjectServer != null && localPlayer.currentlyHeldObjectServer.itemProperties != null)
                {
                    // The key test is an exact match on the held item's name.
                    holdingKey = localPlayer.currentlyHeldObjectServer.itemProperties.itemName == "Key";
                }

                // With the option on, the held key is despawned and the teleport goes ahead.
                // Otherwise the original is skipped, and Postfix sees __runOriginal as false.
                if (Plugin.KeysCanUnlockEntryDoor.Value && holdingKey)
                {
                    Plugin.Instance.Log("Key used! Consuming key and overriding seal.");
                    localPlayer.DespawnHeldObject();
                }
                else
                {
                    // Nothing moves on a refusal, so the flag is lowered here; Postfix returns
                    // early and does not do it.
                    Plugin.IsDoorTeleport = false;
                    return false;
                }
            }

            // Outside -> inside
            if (__instance.isEntranceToBuilding)
            {
                // ID 0, which the log texts call the Main Entrance, is never rerouted, and
                // entering by it forgets any remembered fire-exit portal.
                if (__instance.entranceId == 0)
                {
                    Plugin.LastUsedOutsideDoor = -1;
                    return true;
                }

                // A negative ID skips both blocks and reaches the final return true with no
                // change.
                if (__instance.entranceId > 0)
                {
                    int sourceOutsideId = __instance.entranceId;

                    // In Force One mode every outside fire exit leads to one pooled inside fire
                    // exit, chosen elsewhere.
                    if (Plugin.IsForceOneActive())
                    {
                        // A protected dead-end Fire Exit is remembered as the outside portal,
                        // but it does not reroute to the pooled inside portal.
                        if (Plugin.IsProtectedDeadEnd(sourceOutsideId))
                        {
                            Plugin.LastUsedOutsideDoor = sourceOutsideId;
                            return true;
                        }

                        // Remembered before routing, so a later use of the pooled inside door
                        // sends this player back out through this outside door.
                        Plugin.LastUsedOutsideDoor = sourceOutsideId;

                        int poolTargetId = Plugin.PooledInsideFireExitId;

                        // The pool ID is reset to -1 on each level load, so any value of 0 or less
                        // means none is chosen.
                        if (poolTargetId <= 0)
                        {
                            // No pooled destination assigned yet; use normal routing.
                            return true;
                        }

                        // Self-loop guard:
                        // If this outside door is also the same pooled interior door, allow vanilla
                        // same-door handling.
                        if (poolTargetId == sourceOutsideId)
                        {
                            return true;
                        }

                        EntranceTeleport insideTarget = Plugin.FindInsideDoor(poolTargetId);

                        if (insideTarget == null || insideTarget.entrancePoint == null)
                        {
                            Plugin.Instance.Log(
                                $"WARNING: Force One destination ID {poolTargetId} could not be found. Falling back to normal routing."
                            );
                            return true;
                        }

                        // Example: outside fire exit 2 with pool 3. The door reads 3 while the
                        // original runs and SealDoorId becomes 3. Postfix then restores 2 and
                        // seals inside door 3.
                        __instance.entranceId = poolTargetId;
                        Plugin.SetCachedTeleportTarget(__instance, insideTarget);
                        __state.WasRemapped = true;
                        __state.SealDoorId = poolTargetId;

                        Plugin.Instance.Log(
                            $"Force One routing: outside Fire Exit ID {sourceOutsideId} -> pooled indoor Fire Exit ID {poolTargetId}."
                        );

                        return true;
                    }

                    return true;
                }
            }

            // Inside -> outside
            if (!__instance.isEntranceToBuilding)
            {
                // Only the pooled inside door is rerouted; other inside fire exits keep vanilla
                // pairing.
                if (Plugin.IsForceOneActive() &&
                    Plugin.PooledInsideFireExitId > 0 &&
                    __instance.entranceId == Plugin.PooledInsideFireExitId)
                {
                    // This static value belongs to this client, so each player leaves by the
                    // outside door they came in through.
                    int requiredReturnOutsideId = Plugin.LastUsedOutsideDoor;

                    // With no remembered entry, for example after arriving by the main entrance,
                    // the pooled door keeps its normal partner.
                    if (requiredReturnOutsideId <= 0)
                    {
                        return true;
                    }

                    if (Plugin.IsProtectedDeadEnd(requiredReturnOutsideId))
                    {
                        // A saved outside portal that is a protected dead-end is left to
                        // vanilla Fire Exit behavior.
                        return true;
                    }

                    EntranceTeleport outsideTarget = Plugin.FindOutsideDoor(requiredReturnOutsideId);

                    if (outsideTarget == null || outsideTarget.entrancePoint == null)
                    {
                        Plugin.Instance.Log(
                            $"WARNING: Saved outside Fire Exit ID {requiredReturnOutsideId} could not be found. Using normal pooled routing."
                        );
                        return true;
                    }

                    SaveTeleportDestination(__instance, __state);
                    // Example: entered by outside 2 and routed to pool 3. Using inside door 3 now
                    // reads 2 during the original, so the player comes out at outside door 2.
                    __instance.entranceId = requiredReturnOutsideId;
                    Plugin.SetCachedTeleportTarget(__instance, outsideTarget);
                    __state.WasRemapped = true;

                    Plugin.Instance.Log(
                        $"Force One routing: pooled indoor Fire Exit ID {Plugin.PooledInsideFireExitId} -> local player's saved outside Fire Exit ID {requiredReturnOutsideId}."
                    );
                    return true;
                }

                return true;
            }

            return true;
        }

        static void Postfix(EntranceTeleport __instance, TeleportState __state, bool __runOriginal)
        {
            // The door is restored even when the original was refused, so no remapped entranceId
            // outlives this call.
            if (__state != null && __state.WasRemapped && __instance != null)
            {
                RestoreTeleportDestination(__instance, __state);
                __instance.entranceId = __state.OriginalEntranceId;
            }

            // A use that Prefix refused moved nobody, so it is neither an entry nor an exit.
            if (!__runOriginal)
            {
                return;
            }

            if (Plugin.IsModDisabledForCurrentContent())
            {
                Plugin.IsDoorTeleport = false;
                return;
            }

            PlayerControllerB localPlayer = null;

            if (GameNetworkManager.Instance != null)
            {
                localPlayer = GameNetworkManager.Instance.localPlayerController;
            }

            if (localPlayer == null)
            {
                Plugin.IsDoorTeleport = false;
                return;
            }

            // Entering the facility
            if (__instance != null && __instance.isEntranceToBuilding)
            {
                if (Plugin.MapHasFireExits && !Plugin.HasEscapedThisRun)
                {
                    // The pre-remap ID is used, so the dead-end test below looks at the outside
                    // door actually used. The fallback only matters if __state is null.
                    int originalOutsideId = __state != null ? __state.OriginalEntranceId : __instance.entranceId;

                    if (originalOutsideId < 0)
                    {
                        Plugin.IsDoorTeleport = false;
                        return;
                    }

                    // An outside door classified as a protected dead-end never starts a seal,
                    // unless Ignore Deadends applies to this interior.
                    if (originalOutsideId > 0 &&
                        Plugin.IsProtectedDeadEnd(originalOutsideId) &&
                        !Plugin.ShouldIgnoreDeadendsForCurrentInterior())
                    {
                        Plugin.Instance.Log(
                            $"Fire Exit ID {originalOutsideId} is a protected dead-end. Door remains unlocked."
                        );
                        Plugin.IsDoorTeleport = false;
                        return;
                    }

                    int outsideIdUsedForThisEntry = originalOutsideId;

                    // When the entry was rerouted, the seal follows the pooled inside door rather
                    // than the inside partner of the outside door used.
                    if (__state != null && __state.SealDoorId > 0)
                    {
                        outsideIdUsedForThisEntry = __state.SealDoorId;
                    }

                    EntranceTeleport insideDoor = Plugin.FindInsideDoor(outsideIdUsedForThisEntry);

                    if (insideDoor != null)
                    {
                        // Only one seal exists at a time; a new entry cancels any running
                        // countdown or seal before judging the new door.
                        CancelSeal();

                        bool ignoreDeadendsEnabled = Plugin.ShouldBypassRouteSafetyForDoor(insideDoor);

                        if (ignoreDeadendsEnabled)
                        {
                            Plugin.Instance.Log(
                                $"Route safety bypassed for Fire Exit ID {insideDoor.entranceId} because Ignore Deadends is enabled for the current interior. Existing dead-end seal behavior is preserved."
                            );
                        }
                        else
                        {
                            // The seal only starts when the route from the entered door to the
                            // main entrance's inside door is judged Clear; the same test runs
                            // again after the countdown.
                            EntranceTeleport entryConnectedMainInsideDoor = Plugin.FindMainInsideDoor();
                            Plugin.Instance.Log(
                                $"Route safety entry check starting for sealed-door target ID {insideDoor.entranceId}."
                            );

                            // The seal only starts when a route from this door to the main
                            // entrance is judged Clear. A null result counts as a failure.
                            Plugin.RouteSafetyResult entrySafetyResult = Plugin.ResolveRouteSafety(
                                insideDoor,
                                entryConnectedMainInsideDoor
                            );

                            if (entrySafetyResult == null || entrySafetyResult.Verdict != Plugin.RouteSafetyVerdict.Clear)
                            {
                                Plugin.LogRouteSafetyFailure(
                                    "entry",
                                    insideDoor,
                                    entrySafetyResult
                                );

                                Plugin.IsDoorTeleport = false;
                                return;
                            }

                            Plugin.Instance.Log(
                                $"Route safety entry check PASSED for sealed-door target ID {insideDoor.entranceId}. A clear route to the Main Entrance was confirmed."
                            );
                        }

                        // BlockedDoorId is set before the routine starts because the countdown
                        // loop stops as soon as this value names a different door.
                        Plugin.BlockedDoorId = insideDoor.entranceId;
                        
                        Plugin.ActiveSealCoroutine =
                            Plugin.Instance.StartCoroutine(DoorLockRoutine(insideDoor));
                    }
                    else
                    {
                        Plugin.Instance.Log(
                            $"WARNING: Could not find interior door for Fire Exit ID {outsideIdUsedForThisEntry}. No seal started."
                        );
                    }
                }
            }
            else if (__instance != null)
            {
                // Exiting the facility
                if (!Plugin.HasEscapedThisRun)
                {
                    // IsSealActive true means the countdown had ended, so leaving counts as an
                    // escape. HasEscapedThisRun stays true until the next level load, and no
                    // further seals start.
                    if (Plugin.IsSealActive)
                    {
                        Plugin.HasEscapedThisRun = true;
                        Plugin.Instance.Log("First successful escape completed! All doors permanently unlocked for this run.");
                        CancelSeal();
                    }
                    else
                    {
                        // Leaving during the countdown only cancels it; the next entry starts a
                        // fresh countdown.
                        Plugin.Instance.Log("Exited during grace period. Resetting seal to square one.");
                        CancelSeal();
                    }
                }

                // Clearing the remembered outside portal after leaving prevents a stale value
                // from rerouting the next inside fire-exit teleport.
                Plugin.LastUsedOutsideDoor = -1;
            }

            Plugin.IsDoorTeleport = false;
        }

        /// <summary>
        /// Runs in two phases: a countdown that shows the remaining seconds on the door, then a
        /// route re-check, then a loop that keeps the door's trigger sealed and polls for a held
        /// key.
        /// </summary>
        public static IEnumerator DoorLockRoutine(EntranceTeleport insideDoor)
        {
            // Arm the seal, but do not reveal it as active until the grace period is over.
            Plugin.IsSealActive = false;

            if (insideDoor == null)
            {
                Plugin.BlockedDoorId = -1;
                Plugin.ActiveSealCoroutine = null;
                yield break;
            }

            InteractTrigger trigger = insideDoor.GetComponent<InteractTrigger>();

            if (trigger == null)
            {
                Plugin.Instance.Log($"WARNING: Fire Exit ID {insideDoor.entranceId} has no InteractTrigger. Seal cancelled.");
                Plugin.BlockedDoorId = -1;
                Plugin.ActiveSealCoroutine = null;
                yield break;
            }

            // A negative setting is clamped to 0, which skips the countdown and goes straight to
            // the re-check.
            float remaining = Mathf.Max(0f, Plugin.DoorSealTimer.Value);
            
            while (remaining > 0f)
            {
                // Exit if a different door is now the blocked door
                if (Plugin.BlockedDoorId != insideDoor.entranceId)
                {
                    yield break;
                }

                if (Plugin.IsModDisabledForCurrentContent())
                {
                    yield break;
                }

                // Exit if the door trigger has been destroyed
                if (trigger == null)
                {
                    Plugin.IsSealActive = false;
                    Plugin.BlockedDoorId = -1;
                    Plugin.ActiveSealCoroutine = null;
                    yield break;
                }

                trigger.interactable = true;
                trigger.hoverTip = "Sealing in " + Mathf.CeilToInt(remaining) + "s...";

                // Waits are at most one second. Example: 2.5 s waits 1, 1 and 0.5, and the tip
                // shows 3, 2 and 1.
                float waitTime = Mathf.Min(1f, remaining);
                yield return new WaitForSeconds(waitTime);
                
                remaining -= waitTime;
            }

            // The route is checked again after the countdown, so a route that is no longer Clear at
            // that point leaves the door open.
            bool ignoreDeadendsEnabled = Plugin.ShouldBypassRouteSafetyForDoor(insideDoor);

            if (ignoreDeadendsEnabled)
            {
                Plugin.Instance.Log(
                    $"Final route safety re-check bypassed for Fire Exit ID {insideDoor.entranceId} because Ignore Deadends is enabled."
                );
            }
            else
            {
                Plugin.Instance.Log(
                    $"Grace period ended. Performing final route safety re-check before sealing Door ID {insideDoor.entranceId}."
                );

                EntranceTeleport finalMainInsideDoor = Plugin.FindMainInsideDoor();
                Plugin.RouteSafetyResult finalSafetyResult = Plugin.ResolveRouteSafety(insideDoor, finalMainInsideDoor);

                if (finalSafetyResult == null || finalSafetyResult.Verdict != Plugin.RouteSafetyVerdict.Clear)
                {
                    Plugin.LogRouteSafetyFailure(
                        "final",
                        insideDoor,
                        finalSafetyResult
                    );

                    Plugin.IsSealActive = false;
                    Plugin.BlockedDoorId = -1;
                    Plugin.ActiveSealCoroutine = null;

                    // On failure the trigger gets the same default texts CancelSeal uses, so the
                    // door looks and works as unsealed.
                    trigger.interactable = true;
                    trigger.hoverTip = "Exit : [LMB]";
                    trigger.disabledHoverTip = "";
                    Plugin.IsDoorTeleport = false;
                    yield break;
                }

                Plugin.Instance.Log(
                    $"Final route safety re-check PASSED for Door ID {insideDoor.entranceId}."
                );
            }

            Plugin.IsSealActive = true;
            Plugin.Instance.Log($"Grace period ended and route safety was confirmed. Door ID {insideDoor.entranceId} is now sealed.");

            // The local player is read once; the key check below uses this same reference for the
            // whole sealed phase.
            PlayerControllerB localPlayer = null;

            if (GameNetworkManager.Instance != null)
            {
                localPlayer = GameNetworkManager.Instance.localPlayerController;
            }

            // Runs until CancelSeal clears the state or stops this coroutine, or another door
            // becomes the blocked door.
            while (Plugin.IsSealActive && Plugin.BlockedDoorId == insideDoor.entranceId)
            {
                if (Plugin.IsModDisabledForCurrentContent())
                {
                    yield break;
                }

                if (trigger == null)
                {
                    Plugin.IsSealActive = false;
                    Plugin.BlockedDoorId = -1;
                    Plugin.ActiveSealCoroutine = null;
                    yield break;
                }

                bool isHoldingKey = false;

                if (localPlayer != null && localPlayer.currentlyHeldObjectServer != null && localPlayer.currentlyHeldObjectServer.itemProperties != null)
                {
                    isHoldingKey = localPlayer.currentlyHeldObjectServer.itemProperties.itemName == "Key";
                }

                // With a key the trigger stays interactable, so the use can reach the key branch
                // in Prefix. Otherwise the trigger is disabled with a sealed message.
                if (Plugin.KeysCanUnlockEntryDoor.Value && isHoldingKey)
                {
                    trigger.interactable = true;
                    trigger.hoverTip = "[Key] Override Seal : [LMB]";
                    trigger.disabledHoverTip = "";
                }
                else
                {
                    trigger.interactable = false;
                    trigger.disabledHoverTip = "Entrance sealed, find another exit!";
                }

                // The trigger is refreshed every 0.15 s, so picking up or dropping a key shows
                // within that time.
                yield return new WaitForSeconds(0.15f);
            }
        }

        /// <summary>
        /// Stops any seal routine, clears the seal fields, and resets the trigger of every inside
        /// door in the scene, so it needs no record of which door was sealed. The scene is scanned
        /// on each call.
        /// </summary>
        public static void CancelSeal()
        {
            if (Plugin.ActiveSealCoroutine != null)
            {
                Plugin.Instance.StopCoroutine(Plugin.ActiveSealCoroutine);
                Plugin.ActiveSealCoroutine = null;
            }

            Plugin.BlockedDoorId = -1;
            Plugin.IsSealActive = false;

            EntranceTeleport[] entrances = UnityEngine.Object.FindObjectsOfType<EntranceTeleport>();

            foreach (EntranceTeleport e in entrances)
            {
                if (e == null || e.isEntranceToBuilding) continue;

                InteractTrigger trigger = e.GetComponent<InteractTrigger>();

                if (trigger == null) continue;

                trigger.interactable = true;
                trigger.hoverTip = "Exit : [LMB]";
                trigger.disabledHoverTip = "";
            }

            // CancelSeal also lowers the door-teleport flag, so calling it from inside a door
            // postfix leaves the flag already cleared.
            Plugin.IsDoorTeleport = false;
        }
    }

    /// <summary>
    /// Catches every player teleport, including the ones a door causes; those are told apart by
    /// IsDoorTeleport.
    /// </summary>
    [HarmonyPatch(typeof(PlayerControllerB), "TeleportPlayer")]
    public class PlayerTeleportPatch
    {
        static void Postfix(PlayerControllerB __instance)
        {
            // A door teleport already handled its own state in DoorTeleportPatch, so it is skipped
            // here.
            if (Plugin.IsDoorTeleport)
            {
                return;
            }

            if (Plugin.IsModDisabledForCurrentContent())
            {
                Plugin.IsDoorTeleport = false;
                return;
            }

            if (GameNetworkManager.Instance == null || GameNetworkManager.Instance.localPlayerController == null)
            {
                return;
            }

            // Only the local player's teleports matter, since the remembered portal and seal state
            // belong to this client.
            if (__instance == GameNetworkManager.Instance.localPlayerController)
            {
                // Ship/Company/inverse-style non-EntranceTeleport movement should also clear the
                // remembered return portal, for the same reason as a normal door return reset above.
                Plugin.LastUsedOutsideDoor = -1;

                // After an escape the run stays unlocked, so there is nothing to reset.
                if (!Plugin.HasEscapedThisRun)
                {
                    Plugin.Instance.Log(
                        "Player was teleported by Ship/Inverse or another non-door teleport. Resetting door states to square one."
                    );
                    DoorTeleportPatch.CancelSeal();
                }
            }

            // The flag is lowered on this path as well, matching the other exits of the door
            // patch.
            Plugin.IsDoorTeleport = false;
        }
    }
}
