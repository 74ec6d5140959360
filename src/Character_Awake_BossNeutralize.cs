/*
 * Harmony patch on Character.Awake that removes boss status from DragonLord mounts. While the
 * spawner's flag is set, the prefix clears the boss fields before Awake reads them. Otherwise, the
 * postfix checks any "Dragon(" object whose ZDO carries an owner UID. Another player's mount is
 * only neutralized. The local player's leftover copy is neutralized and then destroyed a frame
 * later by a coroutine.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace DragonLord
{
   [HarmonyPatch(typeof(Character), "Awake")]
   internal static class Character_Awake_BossNeutralize
   {
      /// <summary>
      /// Clears the boss fields and sets the faction to Players; both the prefix and the postfix
      /// use it.
      /// </summary>
      internal static void Neutralize(Character c)
      {
         c.m_boss              = false;
         c.m_bossEvent         = "";
         c.m_defeatSetGlobalKey = "";
         c.m_bossOrder         = 0;
         c.m_dreamCinematic    = "";
         c.m_dontHideBossHud   = false;
         c.m_faction           = Character.Faction.Players;
      }

      private static void Prefix(Character __instance)
      {
         if (!DragonLordSpawner.spawningDragonLord) return;
         Neutralize(__instance);
         Debug.Log("[DragonLord] Character.Awake PREFIX: boss neutralized before Awake runs");
      }

      private static void Postfix(Character __instance)
      {
         // A mount being spawned right now is handled by the spawner itself.
         if (DragonLordSpawner.spawningDragonLord) return;
         try
         {
            if (__instance == null || !__instance.gameObject.name.StartsWith("Dragon(")) return;

            ZNetView nview = __instance.GetComponent<ZNetView>();
            ZDO zdo = nview != null ? nview.GetZDO() : null;
            // An owner UID of 0, or no ZDO, means the object is not a DragonLord mount, so it is
            // left untouched.
            if (zdo == null || zdo.GetLong("DragonLord_OwnerUID", 0L) == 0L) return;

            Neutralize(__instance);

            // Another player's mount: neutralized above so it cannot attack, but left in place.
            if (!DragonLordSpawner.IsLocalPlayersDragon(zdo))
            {
               Debug.Log("[DragonLord] Another player's DragonLord mount came into view: "
                         + "neutralized on this client, left alone");
               return;
            }

            Debug.LogWarning("[DragonLord] A leftover DragonLord mount was re-created from "
                             + "the world save (written by an older version): neutralized, "
                             + "removing it");
            // Without the plugin instance there is nothing to run the coroutine, so the leftover
            // is only neutralized.
            if (DragonLordPlugin.Instance != null)
               DragonLordPlugin.Instance.StartCoroutine(RemoveLeftover(nview));
         }
         catch (Exception e) { Debug.LogWarning("[DragonLord] Leftover check failed: " + e.Message); }
      }

      private static System.Collections.IEnumerator RemoveLeftover(ZNetView nview)
      {
         yield return null; // wait a frame before deciding
         if (nview == null) yield break;
         // Never the mount currently in use.
         if (DragonLordPlugin.currentMount != null &&
             nview.gameObject == DragonLordPlugin.currentMount) yield break;
         // ClaimOwnership makes this client the ZDO owner before Destroy removes the networked
         // object.
         if (nview.IsValid())
         {
            nview.ClaimOwnership();
            nview.Destroy();
         }
      }
   }
}
