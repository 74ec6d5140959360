/*
 * Logs the life of the player's dragon, driven by repeated calls to Tick. Each call compares
 * DragonLordPlugin.currentMount with the object recorded last time, and logs three cases: a new
 * dragon appears, currentMount is cleared while the old object lives on, or the object is
 * destroyed (noting whether its ZDO survived). Every second call also reports other owned dragons.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace DragonLord
{
    internal static class LifecycleWatch
    {
        /// <summary>
        /// These fields keep a snapshot of the last dragon, so its removal can still be described
        /// after the object is gone.
        /// </summary>
        private static ZDOID lastUid = ZDOID.None;
        private static GameObject lastMount;
        private static bool lastPersistent;
        private static Vector3 lastPos;
        private static int staleTicks;
        private static int tick;
        /// <summary>
        /// This set is never cleared, so each leftover ZDO is logged at most once per session.
        /// </summary>
        private static readonly HashSet<ZDOID> ReportedLeftovers = new HashSet<ZDOID>();

        internal static void Tick()
        {
            tick++;
            GameObject current = DragonLordPlugin.currentMount;

            if (current != null)
            {
                staleTicks = 0;
                // For a new object, record its ZDO id and persistence now, because they can no
                // longer be read once it is destroyed.
                if (current != lastMount)
                {
                    lastMount = current;
                    ZNetView zn = current.GetComponent<ZNetView>();
                    ZDO zdo = zn != null ? zn.GetZDO() : null;
                    lastUid = zdo != null ? zdo.m_uid : ZDOID.None;
                    lastPersistent = zdo != null && zdo.Persistent;
                    Debug.Log("[DragonLord][Diag] LIFECYCLE dragon appeared uid=" + lastUid +
                              " ZDO.Persistent=" + lastPersistent +
                              (lastPersistent ? " !!PERSISTENT" : "") +
                              " position=" + current.transform.position);
                }
                lastPos = current.transform.position;
            }
            else if (!ReferenceEquals(lastMount, null))
            {
                // Unity's overloaded != treats a destroyed object as null, while ReferenceEquals
                // above does not. So a live object here has leaked, and a destroyed one has been
                // removed.
                if (lastMount != null)
                {
                    // currentMount was cleared but the previous object still exists:
                    // a leak (report it once, when seen after a few ticks).
                    staleTicks++;
                    // Equality rather than >= makes the message fire once, on the fourth call. The
                    // count keeps rising until a dragon appears again.
                    if (staleTicks == 4)
                    {
                        Debug.Log("[DragonLord][Diag] LIFECYCLE !!currentMount was cleared but the old dragon object is still alive (leaked?) uid=" + lastUid);
                    }
                }
                else
                {
                    // currentMount already compares equal to null here. If its reference is truly
                    // null, the mod cleared it; otherwise it still points at the destroyed object,
                    // so something else removed it.
                    bool ours = ReferenceEquals(DragonLordPlugin.currentMount, null);
                    ZDO surviving = (ZDOMan.instance != null && lastUid != ZDOID.None)
                        ? ZDOMan.instance.GetZDO(lastUid) : null;
                    Player p = Player.m_localPlayer;
                    Debug.Log("[DragonLord][Diag] LIFECYCLE dragon gone, removed by " +
                              (ours ? "the mod (dismiss, respawn or logout)" : "THE WORLD (zone unload or scene change)") +
                              " lastPosition=" + lastPos +
                              " distanceToPlayer=" + (p == null ? "n/a" : Vector3.Distance(p.transform.position, lastPos).ToString("0.0", CultureInfo.InvariantCulture)) +
                              " zdoPersistentAtSpawn=" + lastPersistent +
                              " zdoStillExists=" + (surviving != null) +
                              (surviving != null ? " !!THE ZDO SURVIVED: the world will re-create this dragon as a plain Moder when the area loads again" : " (ZDO destroyed with the object: ok)"));
                    // Clearing the reference ends this branch, so later calls do nothing until
                    // another dragon appears.
                    lastMount = null;
                    lastUid = ZDOID.None;
                    staleTicks = 0;
                }
            }

            // tick starts at 1 on the first call, so the scan runs on calls 2, 4, 6 and so on.
            if (tick % 2 == 0) ScanLeftovers();
        }

        private static void ScanLeftovers()
        {
            List<Character> all = Character.GetAllCharacters();
            for (int i = 0; i < all.Count; i++)
            {
                Character c = all[i];
                if (c == null || c.gameObject == DragonLordPlugin.currentMount) continue;
                if (!c.gameObject.name.StartsWith("Dragon", StringComparison.Ordinal)) continue;
                ZNetView zn = c.GetComponent<ZNetView>();
                ZDO zdo = zn != null ? zn.GetZDO() : null;
                // Only dragons whose ZDO holds a nonzero owner UID count; a matching name alone is
                // not enough.
                if (zdo == null || zdo.GetLong("DragonLord_OwnerUID", 0L) == 0L) continue;
                if (ReportedLeftovers.Contains(zdo.m_uid)) continue;
                ReportedLeftovers.Add(zdo.m_uid);
                Debug.Log("[DragonLord][Diag] LIFECYCLE !!LEFTOVER dragon uid=" + zdo.m_uid +
                          " m_boss=" + c.m_boss + " faction=" + c.GetFaction() +
                          " hasMountComponent=" + (c.GetComponent<DragonLordMount>() != null) +
                          " ZDO.Persistent=" + zdo.Persistent +
                          " (a DragonLord dragon that is not the current one; the one-time cleanup removes it 3 s after the first spawn of a launch)");
            }
        }
    }
}
