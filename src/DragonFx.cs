using System;
using UnityEngine;

namespace DragonLord
{
    /// <summary>
    /// Client-side helpers for the dragon's effects: local instantiation of
    /// effect prefabs and prefab lookup by name.
    /// </summary>
    public static class DragonFx
    {
        /// <summary>
        /// Returns null for a null prefab. The parent overload is used only when a parent is given.
        /// </summary>
        public static GameObject SpawnLocal(GameObject prefab, Vector3 position,
            Quaternion rotation, Transform parent = null)
        {
            if (prefab == null) return null;
            // Keep ZNetView from initializing on the copy, so the effect stays
            // local; the previous setting is restored afterwards.
            bool savedForce = ZNetView.m_forceDisableInit;
            // This is a global static flag; setting it for the duration of Instantiate affects
            // every ZNetView created in that window.
            ZNetView.m_forceDisableInit = true;
            try
            {
                return parent != null
                    ? UnityEngine.Object.Instantiate(prefab, position, rotation, parent)
                    : UnityEngine.Object.Instantiate(prefab, position, rotation);
            }
            finally
            {
                // Restoring in finally keeps the flag correct even if Instantiate throws.
                ZNetView.m_forceDisableInit = savedForce;
            }
        }

        /// <summary>
        /// Returns null before the scene exists or for a null or empty name.
        /// </summary>
        public static GameObject FindPrefab(string name)
        {
            if (ZNetScene.instance == null || string.IsNullOrEmpty(name)) return null;
            return ZNetScene.instance.GetPrefab(name);
        }
    }
}
