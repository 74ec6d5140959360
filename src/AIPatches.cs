using System;
using HarmonyLib;
using UnityEngine;

namespace DragonLord
{
    /// <summary>
    /// While the local player is mounted, the camera up vector is driven here instead of by the
    /// game's tilt code: it chases world up, or, when the roll does not level the camera, the
    /// mount's up blended toward world up by camera distance.
    /// </summary>
    [HarmonyPatch(typeof(GameCamera), "ApplyCameraTilt")]
    internal static class GameCamera_ApplyCameraTilt_Patch
    {
        /// <summary>
        /// Returning true hands the tilt back to the game. Returning false means this prefix has
        /// already written rot and the smoothed-up state.
        /// </summary>
        private static bool Prefix(
            GameCamera __instance, // __instance = the GameCamera being patched
            Player player, // player = Player on whose camera we act
            float dt, // dt = frame delta seconds to blend camera tilt
            ref Quaternion rot, // rot = camera rotation updated with tilt
            ref Vector3 ___m_smoothedCameraUp, // ___m_smoothedCameraUp = smoothed camera up vector state
            ref Vector3 ___m_smoothedCameraUpVel, // ___m_smoothedCameraUpVel = camera up velocity state
            float ___m_distance) // ___m_distance = current camera distance
        {
            try
            {
                // The game's tilt code runs whenever there is no player, no eye transform, or no
                // rider up vector from the mount.
                if (player == null || player.m_eye == null || !DragonLordMount.RiderCameraUp(player, out Vector3 riderUp))
                {
                    return true;
                }

                // This is the smoothing time used while the roll levels the camera. The camera
                // then eases toward world up within about a quarter second.
                float speedSeconds = 0.25f;
                // The up the camera chases, through the same smoother the vanilla code uses.
                Vector3 chase = Vector3.up;
                if (!DragonLordMount.RollLevelsCamera(player))
                {
                    // This maps camera distance to a 0..1 value between the minimum and the boat
                    // maximum. For example, with min 2, max 12 and distance 7, t is 0.5, which
                    // becomes 0.25 after squaring. The denominator's floor of 0.01 prevents a
                    // divide by zero when the two limits are equal.
                    float t = Mathf.Clamp01((___m_distance - __instance.m_minDistance) / Mathf.Max(0.01f, __instance.m_maxDistanceBoat - __instance.m_minDistance));
                    // Squaring keeps a close camera on the mount's up much longer than a linear
                    // ramp would.
                    t *= t;
                    speedSeconds = Mathf.Lerp(__instance.m_tiltSmoothnessShipMin, __instance.m_tiltSmoothnessShipMax, t);
                    // Even at the farthest distance this goes only halfway toward world up. With t
                    // at 0.25, the blend factor is 0.125.
                    chase = Vector3.Lerp(riderUp, Vector3.up, t * 0.5f);
                }
                // The 99 speed cap is high enough that only the smoothing time limits how fast the
                // up vector turns.
                ___m_smoothedCameraUp = Vector3.SmoothDamp(___m_smoothedCameraUp, chase, ref ___m_smoothedCameraUpVel, speedSeconds, 99f, dt);
                // A near-zero up vector would make LookRotation degenerate, so world up is put
                // back instead.
                if (___m_smoothedCameraUp.sqrMagnitude < 0.01f)
                {
                    ___m_smoothedCameraUp = Vector3.up;
                }

                rot = Quaternion.LookRotation(player.m_eye.transform.forward, ___m_smoothedCameraUp);
                return false; // The game's tilt code gets skipped: nothing overwrites our rot.
            }
            catch (Exception)
            {
                // Any exception falls back to the game's own tilt, so the camera is never left
                // without one.
                return true; // If anything is off, the vanilla assignment runs.
            }
        }
    }

    /// <summary>
    /// Skips the base offset update while the mount's roll levels the camera.
    /// </summary>
    [HarmonyPatch(typeof(GameCamera), "UpdateBaseOffset")]
    internal static class GameCamera_UpdateBaseOffset_Patch
    {
        private static bool Prefix(Player player)
        {
            try
            {
                // When no mount levels the camera, the base offset update runs as usual.
                return !DragonLordMount.RollLevelsCamera(player);
            }
            catch (Exception)
            {
                // On an exception, the game's own offset update runs.
                return true;
            }
        }
    }

    /// <summary>
    /// While the mount owns its motion, the dragon's own AI does not run.
    /// </summary>
    [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
    internal static class MonsterAI_UpdateAI_Patch
    {
        private static bool Prefix(MonsterAI __instance, ref bool __result)
        {
            // The check compares object identity with the current mount only. Other dragons keep
            // their AI.
            if (DragonLordPlugin.currentMount != null &&
                ReferenceEquals(__instance.gameObject, DragonLordPlugin.currentMount) &&
                DragonLordMount.OwnsMotion())
            {
                // The caller sees a successful update, while the AI's own steering and attacks do
                // not run this frame.
                __result = true; // pretend the AI did its job; nothing else runs
                return false;
            }

            return true;
        }
    }

    /// <summary>
    /// The mount never takes targets of its own.
    /// </summary>
    [HarmonyPatch(typeof(MonsterAI), "SetTarget")]
    internal static class MonsterAI_SetTarget_Patch
    {
        private static bool Prefix(MonsterAI __instance, Character attacker) // __instance = the MonsterAI, attacker = the Character to target
        {
            // This check does not depend on riding. Whenever this object is the current mount,
            // attempts to give it a target are dropped.
            if (DragonLordPlugin.currentMount != null &&
                ReferenceEquals(__instance.gameObject, DragonLordPlugin.currentMount))
            {
                return false;
            }

            return true;
        }
    }

    /// <summary>
    /// The mount is never alerted.
    /// </summary>
    [HarmonyPatch(typeof(BaseAI), "IsAlerted")]
    internal static class BaseAI_IsAlerted_Patch
    {
        private static bool Prefix(BaseAI __instance, ref bool __result) // __instance = the BaseAI, __result = its return value
        {
            if (DragonLordPlugin.currentMount != null &&
                ReferenceEquals(__instance.gameObject, DragonLordPlugin.currentMount))
            {
                // Reporting false for the mount keeps it out of alerted behaviour.
                __result = false;
                return false;
            }

            return true;
        }
    }

    /// <summary>
    /// Vanilla flight logic is skipped while the mount owns its flight.
    /// </summary>
    [HarmonyPatch(typeof(Character), "UpdateFlying")]
    internal static class Character_UpdateFlying_Patch
    {
        private static bool Prefix(Character __instance)
        {
            // Flight is skipped only for the current mount, and only while the mount reports that
            // it owns flight.
            return !(DragonLordPlugin.currentMount != null &&
                     ReferenceEquals(__instance.gameObject, DragonLordPlugin.currentMount) &&
                     DragonLordMount.OwnsFlight());
        }
    }

    /// <summary>
    /// Swimming is gated by the same flight ownership, so water does not take over the mount's
    /// motion.
    /// </summary>
    [HarmonyPatch(typeof(Character), "UpdateSwimming")]
    internal static class Character_UpdateSwimming_Patch
    {
        private static bool Prefix(Character __instance)
        {
            return !(DragonLordPlugin.currentMount != null &&
                     ReferenceEquals(__instance.gameObject, DragonLordPlugin.currentMount) &&
                     DragonLordMount.OwnsFlight());
        }
    }
}
