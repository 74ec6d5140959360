using HarmonyLib;
using UnityEngine;

namespace DragonLord
{
    /// <summary>
    /// The local player takes no damage while protected as rider or shielded as owner, and the
    /// mount takes no damage at all. Character.Damage covers the normal hits; ApplyDamage covers
    /// damage applied directly.
    /// </summary>
    [HarmonyPatch(typeof(Character), "Damage")]
    internal static class Character_Damage_Patch
    {
        private static bool Prefix(Character __instance, HitData hit) // __instance = the Character being hit, hit = incoming HitData
        {
            // Only the local player is protected, either as rider or as shielded owner. The hit
            // data is passed so the shield check can look at the hit.
            if (ReferenceEquals(__instance, Player.m_localPlayer) &&
                (DragonLordMount.RiderProtected() || DragonLordMount.OwnerShielded(hit)))
            {
                return false;
            }
            // The mount ignores every hit, whether or not anyone is riding.
            if (DragonLordPlugin.currentMount != null &&
                ReferenceEquals(__instance.gameObject, DragonLordPlugin.currentMount))
            {
                return false; // the mount is protected
            }
            return true;
        }
    }

    /// <summary>
    /// These are the same rules as for Damage, repeated here so damage applied directly is blocked
    /// too.
    /// </summary>
    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    internal static class Character_ApplyDamage_Patch
    {
        // __instance = the Character being hit, hit = incoming HitData.
        private static bool Prefix(Character __instance, HitData hit)
        {
            if (ReferenceEquals(__instance, Player.m_localPlayer) &&
                (DragonLordMount.RiderProtected() || DragonLordMount.OwnerShielded(hit)))
            {
                return false;
            }
            if (DragonLordPlugin.currentMount != null &&
                ReferenceEquals(__instance.gameObject, DragonLordPlugin.currentMount))
            {
                return false;
            }
            return true;
        }
    }

    /// <summary>
    /// The alternative saddle interaction does nothing on the mount.
    /// </summary>
    [HarmonyPatch(typeof(Sadle), "Interact")]
    internal static class Sadle_Interact_Patch
    {
        private static bool Prefix(Sadle __instance, bool alt, ref bool __result) // __instance = the Sadle, alt = alt-interact flag, __result = the returned interaction result
        {
            // Normal interaction, such as mounting, always goes to the game.
            if (!alt)
            {
                return true;
            }

            Character dragon = __instance.GetCharacter();
            // A saddle without a character, or on a different dragon, keeps its alternative
            // interaction.
            if (dragon != null && DragonLordPlugin.currentMount != null &&
                ReferenceEquals(dragon.gameObject, DragonLordPlugin.currentMount))
            {
                __result = false;
                return false;
            }

            return true;
        }
    }
}
