using HarmonyLib;
using UnityEngine;

namespace DragonLord
{
   // While the dragon dialog is open, the camera update is skipped and the cursor is kept
   // free and visible.
   [HarmonyPatch(typeof(GameCamera), "LateUpdate")]
   internal static class GameCamera_LateUpdate_Patch
   {
      private static bool Prefix()
      {
         if (!DragonLordGUI.IsOpen) return true;
         Cursor.lockState = CursorLockMode.None;
         Cursor.visible   = true;
         // Returning false skips the original LateUpdate for as long as the dialog is open.
         return false;
      }
   }
}
