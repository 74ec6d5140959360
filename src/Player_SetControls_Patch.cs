using HarmonyLib;
using UnityEngine;

namespace DragonLord
{
   [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
   internal static class Player_SetControls_Patch
   {
      private static void Prefix(Player __instance,
         ref Vector3 movedir,
         ref bool jump,
         ref bool attack, ref bool attackHold,
         ref bool secondaryAttack, ref bool secondaryAttackHold, ref bool block,
         ref bool blockHold, ref bool crouch,
         ref bool dodge)
      {
         // Only the local player's input is changed; other players' Player objects pass through
         // untouched.
         if (__instance != Player.m_localPlayer) return;
         if (DragonLordGUI.IsOpen)
         {
            // No player input while the dragon dialog is open.
            movedir = Vector3.zero; jump = false;
            attack = false; attackHold = false;
            secondaryAttack = false; secondaryAttackHold = false;
            block = false; blockHold = false; crouch = false; dodge = false;
            return;
         }
         // Flying or landing with a rider blocks all player input, movement included, to leave the
         // controls to the dragon.
         if (DragonLordMount.IsFlying() || DragonLordMount.IsLandingMounted())
         {
            movedir = Vector3.zero; jump = false;
            attack = false; attackHold = false;
            secondaryAttack = false; secondaryAttackHold = false;
            block = false; blockHold = false; crouch = false; dodge = false;
         }
         else if (DragonLordMount.IsMounted())
         {
            // No jumping, attacking or blocking while riding on the ground.
            jump = false;
            attack = false; attackHold = false;
            secondaryAttack = false; secondaryAttackHold = false;
            block = false; blockHold = false;
            // Dodging too: D while riding must not fight the roll.
            dodge = false;
            // With the ground controller on, crouching is blocked as well.
            if (DragonLordMount.GroundControllerOn) crouch = false;
         }
      }
   }
}
