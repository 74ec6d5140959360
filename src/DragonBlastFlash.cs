using UnityEngine;

namespace DragonLord
{
    /// <summary>
    /// The blast's flash: its curve over time, which the flash light and the halo follow, and the
    /// white-out drawn over the screen of the viewer who sees it. With reduced flashing the curve
    /// is one soft pulse instead of a sharp flash.
    /// </summary>
    internal static class DragonBlastFlash
    {
        private const float FadeSeconds = 0.15f;        // the sharp flash is full at once and fades with this time constant
        private const float GentlePeak = 0.28f;         // the soft pulse rises to this level
        private const float GentleRise = 0.28f;         // in this many seconds
        private const float GentleFadeSeconds = 0.3f;   // and then fades with this time constant
        private const float Gone = 0.002f;              // a white-out below this is not drawn

        private static float startedAt;
        private static float strength;
        private static bool soft;
        private static WhiteOut screen;

        /// <summary>
        /// The flash seconds after the blast: 1 falling to 0 for the sharp flash, 0 rising to
        /// GentlePeak and falling again for the soft pulse. 0 before the blast.
        /// </summary>
        public static float Level(float seconds, bool gentle)
        {
            if (!(seconds >= 0f)) return 0f;
            if (!gentle) return Mathf.Exp(-seconds / FadeSeconds);
            if (seconds < GentleRise) return GentlePeak * seconds / GentleRise;
            return GentlePeak * Mathf.Exp(-(seconds - GentleRise) / GentleFadeSeconds);
        }

        /// <summary>
        /// Starts the white-out for the local viewer and returns its strength, 0..1: the setting in
        /// full within size metres of the point, beyond that falling with the square of the
        /// distance, as light does. No viewer or a setting of zero gives 0, and nothing is drawn.
        /// </summary>
        public static float Show(Vector3 point, float size, float setting, bool gentle)
        {
            if (!(setting > 0f) || !DragonBlastFx.TryGetListener(out Vector3 viewer)) return 0f;
            float distance = Vector3.Distance(viewer, point);
            float reach = distance > size ? (size / distance) * (size / distance) : 1f;
            float white = Mathf.Clamp01(setting * reach);
            if (white < Gone) return 0f;
            // A newer flash takes over the screen from an older one.
            startedAt = Time.time;
            strength = white;
            soft = gentle;
            if (screen == null)
                screen = new GameObject("DragonLordBlastFlash").AddComponent<WhiteOut>();
            return white;
        }

        // Draws the white-out over everything, and goes once it has faded.
        private sealed class WhiteOut : MonoBehaviour
        {
            private void Update()
            {
                float age = Time.time - startedAt;
                if (age > GentleRise && strength * Level(age, soft) < Gone)
                    Destroy(gameObject);
            }

            private void OnGUI()
            {
                float alpha = strength * Level(Time.time - startedAt, soft);
                if (alpha < Gone) return;
                Color saved = GUI.color;
                GUI.color = new Color(1f, 1f, 1f, alpha);
                GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), Texture2D.whiteTexture);
                GUI.color = saved;
            }
        }
    }
}
