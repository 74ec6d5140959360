/*
 * Ties the mount to the game's session and spawn lifecycle through three Harmony patches. Leaving
 * a doodad's controls is blocked only when the controller belongs to the current mount and that
 * mount refuses CanDismount. Ending a game despawns the dragon and clears the shared currentMount.
 * Each player spawn dismounts, destroys the tracked mount, then starts a coroutine on the plugin
 * instance that sweeps twice for leftover DragonLord dragons owned by the local player.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace DragonLord
{
    /// <summary>
    /// The local player leaves the mount's controls only when the mount allows dismounting.
    /// </summary>
    [HarmonyPatch(typeof(Player), "StopDoodadControl")]
    internal static class Player_StopDoodadControl_Patch
    {
        /// <summary>
        /// Returning true lets vanilla StopDoodadControl run; false keeps the player on the
        /// controls.
        /// </summary>
        private static bool Prefix(Player __instance)
        {
            if (__instance != Player.m_localPlayer)
            {
                return true;
            }

            // The controller field is read by reflection; if it cannot be found, the vanilla
            // method runs unchanged.
            FieldInfo controllerField = AccessTools.Field(typeof(Player), "m_doodadController");
            if (controllerField == null)
            {
                return true;
            }

            MonoBehaviour controller = controllerField.GetValue(__instance) as MonoBehaviour;
            if (controller == null)
            {
                return true;
            }

            // GetComponentInParent also finds the mount when the controller sits on a child object
            // of the dragon.
            DragonLordMount mount = controller.GetComponentInParent<DragonLordMount>();
            // Controllers of other doodads, or of a mount component that is not the current mount,
            // fall through to vanilla.
            if (mount == null || DragonLordPlugin.currentMount == null || mount.gameObject != DragonLordPlugin.currentMount)
            {
                return true;
            }

            return mount.CanDismount();
        }
    }

    /// <summary>
    /// Despawns the dragon and forgets the mount when the game session ends.
    /// </summary>
    [HarmonyPatch(typeof(Game), "OnDestroy")]
    internal static class Game_OnDestroy_Patch
    {
        private static void Prefix()
        {
            DragonLordSpawner.Instance?.DespawnDragon();
            DragonLordPlugin.currentMount = null;
        }
    }

    /// <summary>
    /// On every spawn: dismount if riding, destroy the current mount, then sweep for leftover
    /// mounts of the local player twice over the following seconds.
    /// </summary>
    [HarmonyPatch(typeof(Player), "OnSpawned")]
    internal static class Player_OnSpawned_Patch
    {
        private static void Postfix()
        {
            Debug.Log("[DragonLord] Player.OnSpawned fired");

            // Dismounting first detaches the player before the mount object below is destroyed.
            if (DragonLordMount.Instance != null && DragonLordMount.IsMounted())
            {
                DragonLordMount.Instance.Dismount(true);
            }

            if (DragonLordPlugin.currentMount != null)
            {
                // With a ZNetView, ownership is claimed so this client may destroy the networked
                // object; without one, only the local GameObject is removed.
                ZNetView nv = DragonLordPlugin.currentMount.GetComponent<ZNetView>();
                if (nv != null)
                {
                    nv.ClaimOwnership();
                    nv.Destroy();
                }
                else
                {
                    UnityEngine.Object.Destroy(DragonLordPlugin.currentMount);
                }
            }
            // Cleared in both branches, so a destroyed object is never left as the current mount.
            DragonLordPlugin.currentMount = null;

            if (DragonLordPlugin.Instance != null)
            {
                // A coroutine needs a MonoBehaviour host, so it runs on the plugin; with no
                // instance, no sweeps happen.
                DragonLordPlugin.Instance.StartCoroutine(CleanupOldVersionDragons());
            }
        }

        private static IEnumerator CleanupOldVersionDragons()
        {
            // First sweep 3 s after spawning, the second 12 s later, so 15 s after spawning.
            yield return new WaitForSeconds(3f);
            SweepLeftovers();
            DragonShouts.ShowSummonHintOnce();

            // Prefabs can finish loading a little later than the first sweep.
            yield return new WaitForSeconds(12f);
            SweepLeftovers();
        }

        private static void SweepLeftovers()
        {
            Player localPlayer = Player.m_localPlayer;
            if (localPlayer == null)
            {
                return;
            }

            int removed = 0;
            // The loop walks a copied snapshot, not the game's live collection, while it destroys
            // characters.
            List<Character> characters = new List<Character>(Character.GetAllCharacters());
            foreach (Character ch in characters)
            {
                if (ch == null)
                {
                    continue;
                }

                // A clone named "Dragon(Clone)" becomes "Dragon" after removing the suffix and
                // trimming, matching the prefab name.
                string prefabName = ch.gameObject.name.Replace("(Clone)", "").Trim();
                if (prefabName != "Dragon")
                {
                    continue;
                }

                if (DragonLordPlugin.currentMount != null && ReferenceEquals(ch.gameObject, DragonLordPlugin.currentMount))
                {
                    continue; // the settled mount of this client
                }

                ZNetView nv = ch.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid())
                {
                    continue;
                }

                // Zero is the default when the key is missing, so a dragon without an owner id was
                // not spawned by this mod.
                long ownerUid = nv.GetZDO().GetLong("DragonLord_OwnerUID", 0L);
                if (ownerUid == 0L)
                {
                    continue; // vanilla dragon, leave it alone
                }

                if (!DragonLordSpawner.IsLocalPlayersDragon(nv.GetZDO()))
                {
                    continue; // belongs to somebody else who runs this mod
                }

                Debug.Log("[DragonLord] Cleaning leftover DragonLord mount: " + ch.gameObject.name);
                try
                {
                    // The view is fetched again and its validity rechecked inside the try block.
                    ZNetView znv = ch.GetComponent<ZNetView>();
                    if (znv != null && znv.IsValid())
                    {
                        znv.ClaimOwnership();
                        znv.Destroy();
                    }
                    else
                    {
                        UnityEngine.Object.Destroy(ch.gameObject);
                    }
                    // Only destructions that did not throw are counted.
                    removed++;
                }
                catch (Exception ex)
                {
                    Debug.LogWarning("[DragonLord] Cleanup error: " + ex.Message);
                }
            }

            // Nothing is logged when a sweep removed no dragons.
            if (removed > 0)
            {
                Debug.Log($"[DragonLord] Cleaned {removed} leftover mount(s) from an older version.");
            }
        }
    }
}
