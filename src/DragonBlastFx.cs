using System.Globalization;
using UnityEngine;

namespace DragonLord
{
    /// <summary>
    /// Helpers shared by the parts of the blast: value checks and log text, local effect copies
    /// stripped of what they must not run, the far smoke material, the camera shake and where the
    /// local player hears from.
    /// </summary>
    internal static class DragonBlastFx
    {
        /// <summary>
        /// What Strip leaves on a copy besides its particles: nothing more, or its sound too.
        /// </summary>
        internal enum Keep
        {
            Nothing,
            Sound,
        }

        internal static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

        internal static bool IsFinite(Vector3 value) => IsFinite(value.x) && IsFinite(value.y) && IsFinite(value.z);

        /// <summary>
        /// Invariant culture, so a log line reads the same on every system.
        /// </summary>
        internal static string Num(float value, int decimals) => value.ToString("F" + decimals, CultureInfo.InvariantCulture);

        internal static string Vec(Vector3 value) => "(" + Num(value.x, 1) + ", " + Num(value.y, 1) + ", " + Num(value.z, 1) + ")";

        /// <summary>
        /// A local copy must not act as the game's effect: the game's scripts (ZNetView,
        /// TimedDestruction, Aoe and the like) go first, so nothing they require is removed before
        /// them, then colliders and rigidbodies. The sound (AudioSource and ZSFX) stays only with
        /// Keep.Sound. Particles, renderers and lights stay.
        /// </summary>
        internal static void Strip(GameObject root, Keep keep)
        {
            if (root == null) return;
            Component[] parts = root.GetComponentsInChildren<Component>(true);
            for (int pass = 0; pass < 2; pass++)
            {
                for (int i = 0; i < parts.Length; i++)
                {
                    Component part = parts[i];
                    // Pass 0 takes the scripts, pass 1 the rest.
                    if (part == null || (part is MonoBehaviour) != (pass == 0)) continue;
                    bool sound = part is AudioSource || part is ZSFX;
                    bool remove = sound ? keep == Keep.Nothing : part is MonoBehaviour || part is Collider || part is Rigidbody;
                    if (remove)
                        UnityEngine.Object.DestroyImmediate(part);
                }
            }
        }

        /// <summary>
        /// The first object named childName anywhere inside the prefab, or null.
        /// </summary>
        internal static GameObject FindChild(string prefabName, string childName)
        {
            GameObject prefab = DragonFx.FindPrefab(prefabName);
            if (prefab == null || string.IsNullOrEmpty(childName)) return null;
            Transform[] parts = prefab.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < parts.Length; i++)
            {
                if (parts[i] != null && parts[i] != prefab.transform && parts[i].gameObject.name == childName)
                    return parts[i].gameObject;
            }
            return null;
        }

        /// <summary>
        /// A copy of a smoke material for smoke seen from afar, owned by the caller. A near fade
        /// above zero fades the smoke out within that many metres of the camera; a soft edge above
        /// zero fades it over that many metres where it meets the ground. Zero or less leaves the
        /// material's own setting. Null for a null material.
        /// </summary>
        internal static Material FarSmoke(Material source, float nearFade, float softEdge)
        {
            if (source == null) return null;
            Material copy = new Material(source);
            copy.name = source.name + " (far smoke)";
            if (nearFade > 0f)
            {
                SetIfPresent(copy, "_CameraFadingEnabled", 1f);
                SetIfPresent(copy, "_CameraNearFadeDistance", 0f);
                SetIfPresent(copy, "_CameraFarFadeDistance", nearFade);
            }
            if (softEdge > 0f)
            {
                SetIfPresent(copy, "_SoftParticlesEnabled", 1f);
                SetIfPresent(copy, "_SoftParticlesNearFadeDistance", 0f);
                SetIfPresent(copy, "_SoftParticlesFarFadeDistance", softEdge);
            }
            return copy;
        }

        private static void SetIfPresent(Material material, string property, float value)
        {
            if (material.HasProperty(property))
                material.SetFloat(property, value);
        }

        /// <summary>
        /// Turns the built blast on. Only the root is switched on: a part left inactive inside a
        /// cloned effect stays off, as the particle budget did not count it. Systems set to play on
        /// awake are started if the activation did not start them. Sound emitters start themselves.
        /// </summary>
        internal static void Activate(GameObject root)
        {
            if (root == null) return;
            root.SetActive(true);
            ParticleSystem[] systems = root.GetComponentsInChildren<ParticleSystem>();
            for (int i = 0; i < systems.Length; i++)
            {
                if (systems[i] != null && systems[i].main.playOnAwake && !systems[i].isPlaying)
                    systems[i].Play();
            }
        }

        /// <summary>
        /// Shakes the camera by strength. The shake is centred on the camera itself, so the game
        /// weakens it by no distance: the blast has already weighed the listener's distance. reach
        /// is how far around the camera it carries, at least 1 m (the jolt passes 0); continuous
        /// for a shake sent every frame.
        /// </summary>
        internal static void ShakeTo(float strength, float reach, bool continuous)
        {
            GameCamera camera = GameCamera.instance;
            if (camera == null || !(strength > 0f)) return;
            camera.AddShake(camera.transform.position, Mathf.Max(1f, reach), strength, continuous);
        }

        /// <summary>
        /// Full volume within fullWithin metres, falling linearly to silence at silentBeyond.
        /// </summary>
        internal static void SetRolloff(AudioSource source, float fullWithin, float silentBeyond)
        {
            if (source == null) return;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = Mathf.Max(0f, fullWithin);
            source.maxDistance = Mathf.Max(source.minDistance, silentBeyond);
        }

        /// <summary>
        /// Where the local player hears and sees from: the game camera, else the local player. False
        /// when neither exists.
        /// </summary>
        internal static bool TryGetListener(out Vector3 position)
        {
            if (GameCamera.instance != null)
            {
                position = GameCamera.instance.transform.position;
                return true;
            }
            if (Player.m_localPlayer != null)
            {
                position = Player.m_localPlayer.transform.position;
                return true;
            }
            position = Vector3.zero;
            return false;
        }
    }
}
