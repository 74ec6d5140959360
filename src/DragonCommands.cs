/*
 * Harmony prefixes take over taming-related game calls for creatures that DragonCommands claims,
 * and leave all other creatures to the game's own code. Each prefix returns false to skip the
 * original method only after DragonCommands has accepted the instance. Interact and hover text are
 * redirected to DragonCommands, while follow commands and follow-target assignments are suppressed
 * and reported through NoteFollowTargetBlocked. When a prefix throws, the error goes to
 * DragonCombat.ReportError and the original method runs, so a fault falls back to unmodified game
 * behaviour.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace DragonLord
{
    [HarmonyPatch(typeof(Tameable), "Interact", new Type[] { typeof(Humanoid), typeof(bool), typeof(bool) })]
    internal static class DragonCmd_Tameable_Interact_Patch
    {
        private static bool Prefix(Tameable __instance, Humanoid user, bool hold, bool alt, ref bool __result)
        {
            try
            {
                if (!DragonCommands.OwnsTameable(__instance)) { return true; }
                // Alternate interactions on an owned creature still reach the original Interact.
                if (alt) { return true; }
                // The && short-circuits, so a held interaction sets the result to false without
                // ever calling OnBodyInteract.
                __result = !hold && DragonCommands.Instance.OnBodyInteract(user);
                return false;
            }
            catch (Exception e)
            {
                DragonCombat.ReportError("Cmd", "Tameable.Interact patch", e);
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(Tameable), "GetHoverText")]
    internal static class DragonCmd_Tameable_GetHoverText_Patch
    {
        private static bool Prefix(Tameable __instance, ref string __result)
        {
            try
            {
                // A false return means the hover text is not overridden, so the game builds its
                // own text.
                if (!DragonCommands.TryGetHoverText(__instance, out string text)) { return true; }
                __result = text;
                return false;
            }
            catch (Exception e)
            {
                DragonCombat.ReportError("Cmd", "Tameable.GetHoverText patch", e);
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(Tameable), "Command", new Type[] { typeof(Humanoid), typeof(bool) })]
    internal static class DragonCmd_Tameable_Command_Patch
    {
        private static bool Prefix(Tameable __instance)
        {
            try
            {
                if (!DragonCommands.OwnsTameable(__instance)) { return true; }
                DragonCommands.NoteFollowTargetBlocked();
                return false;
            }
            catch (Exception e)
            {
                DragonCombat.ReportError("Cmd", "Tameable.Command patch", e);
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(MonsterAI), "SetFollowTarget", new Type[] { typeof(GameObject) })]
    internal static class DragonCmd_MonsterAI_SetFollowTarget_Patch
    {
        private static bool Prefix(MonsterAI __instance, GameObject go)
        {
            try
            {
                // A null target clears following, so it always passes through, even for owned
                // creatures.
                if (go == null) { return true; }
                if (!DragonCommands.OwnsMonsterAI(__instance)) { return true; }
                DragonCommands.NoteFollowTargetBlocked();
                return false;
            }
            catch (Exception e)
            {
                DragonCombat.ReportError("Cmd", "MonsterAI.SetFollowTarget patch", e);
                return true;
            }
        }
    }
}
