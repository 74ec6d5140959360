/*
 * Adds a blast's layered sound by cloning game sound prefabs under the rig and retuning their ZSFX
 * emitters. Add walks the fixed Layers table in order. For each layer, TryAdd tries the first
 * prefab and child pair and, if nothing audible comes of it, the second, so each layer is heard at
 * most once. TryAdd strips each clone down to sound, drops emitters that lack a source or clips,
 * uses Choose to narrow and measure clips, then fixes delay, volume, pitch, caption and distance
 * falloff. Add returns how many layers were heard, the latest end time among them, and a note
 * listing each layer's outcome.
 */
using System;
using System.Text;
using UnityEngine;
using Object = UnityEngine.Object;

namespace DragonLord;

internal static class DragonBlastSound
{
    private const float RumbleFadeIn = 0.2f;
    private const float RumbleHold = 1.5f;
    private const float RumbleFadeOut = 3f;
    private const float PitchSpread = 0.03f;

    /// <summary>
    /// One sound layer: a first and a second prefab choice, where a null child means the whole
    /// prefab is used. The layer also holds timing, a fixed gain, a base pitch, a falloff distance
    /// in blast radii, and an optional clip-name filter.
    /// </summary>
    private readonly struct Layer
    {
        public readonly string Role;
        public readonly string Prefab;
        public readonly string Child;
        public readonly string Prefab2;
        public readonly string Child2;
        /// <summary>
        /// When set, the layer starts After seconds from now rather than after the arrival delay,
        /// loops, and fades out on a timer.
        /// </summary>
        public readonly bool WithFlash;
        public readonly float After;
        public readonly float Gain;
        public readonly float Pitch;
        public readonly float FullWithinRadii;
        public readonly float SilentBeyond;
        public readonly bool Caption;
        public readonly string[] Clips;

        public Layer(string role, string prefab, string child, string prefab2, string child2, bool withFlash, float after, float gain, float pitch, float fullWithinRadii, float silentBeyond, bool caption, string[] clips)
        {
            Role = role;
            Prefab = prefab;
            Child = child;
            Prefab2 = prefab2;
            Child2 = child2;
            WithFlash = withFlash;
            After = after;
            Gain = gain;
            Pitch = pitch;
            FullWithinRadii = fullWithinRadii;
            SilentBeyond = silentBeyond;
            Caption = caption;
            Clips = clips;
        }
    }

    /// <summary>
    /// Only "rumble" starts with the flash; "boom" and "tail" follow the arrival by 0.03 s and 0.15
    /// s. Only "crack" carries a caption and narrows its clips by name.
    /// </summary>
    private static readonly Layer[] Layers =
    {
        new("rumble", "fx_leviathan_reaction", "SFX_rumble", "fx_leviathan_leave", "SFX_rumble", true, 0f, 0.8f, 0.8f, 3f, 1500f, false, null),
        new("crack", "sfx_firework_explode", "sfx explosion", "fx_goblinking_nova", "SFx_wall", false, 0f, 1f, 0.8f, 2f, 400f,
            true, new[] { "Firework01", "Firework02", "Firework03", "Firework07" }),
        new("boom", "fx_fader_meteor_hit", "sfx_fader_meteor_impact", "sfx_unstablerock_explosion", null, false, 0.03f, 0.9f, 0.75f, 2.5f, 900f, false, null),
        new("tail", "sfx_fader_spawn_meteor_impact", null, "sfx_fader_death_explosion", null, false, 0.15f, 0.85f, 0.85f, 3f, 1500f, false, null),
    };

    internal static int LayerCount => Layers.Length;

    internal static int Add(Transform rig, Vector3 point, float radius, float arrival, StringBuilder note, out float lastEnd)
    {
        lastEnd = 0f;
        // Without an audio manager no layer is tried, lastEnd stays 0 and the note says why.
        if (AudioMan.instance == null)
        {
            note.Append("no audio manager");
            return 0;
        }

        int added = 0;
        for (int index = 0; index < Layers.Length; index++)
        {
            Layer layer = Layers[index];
            if (index > 0)
            {
                note.Append("; ");
            }

            // With arrival 1.2 s, rumble starts at 0 s, crack at 1.2 s, boom at 1.23 s and tail at
            // 1.35 s.
            float delay = layer.WithFlash ? layer.After : arrival + layer.After;
            string heard = null;
            float ends = 0f;
            try
            {
                if (TryAdd(rig, point, radius, arrival, layer, layer.Prefab, layer.Child, delay, out ends))
                {
                    heard = Name(layer.Prefab, layer.Child);
                }
                else if (TryAdd(rig, point, radius, arrival, layer, layer.Prefab2, layer.Child2, delay, out ends))
                {
                    heard = Name(layer.Prefab2, layer.Child2) + " (second choice)";
                }
            }
            catch (Exception exception)
            {
                // An exception is recorded for that layer alone, and the loop goes on to the next
                // one.
                note.Append(layer.Role).Append(" failed (").Append(exception.GetType().Name).Append(": ").Append(exception.Message).Append(')');
                continue;
            }

            if (heard == null)
            {
                note.Append(layer.Role).Append(" MISSING");
                continue;
            }

            added++;
            // Only layers that were heard count toward the latest end time.
            lastEnd = Mathf.Max(lastEnd, ends);
            note.Append(layer.Role).Append('=').Append(heard).Append(" at ").Append(DragonBlastFx.Num(delay, 2)).Append(" s");
        }

        return added;
    }

    private static string Name(string prefab, string child)
    {
        return child == null ? prefab : prefab + "/" + child;
    }

    private static bool TryAdd(Transform rig, Vector3 point, float radius, float arrival, in Layer layer, string prefabName, string child, float delay, out float ends)
    {
        ends = 0f;
        // A null child means the whole named prefab is looked up; otherwise the named child inside
        // it is used.
        GameObject prefab = child == null ? DragonFx.FindPrefab(prefabName) : DragonBlastFx.FindChild(prefabName, child);
        GameObject instance = DragonFx.SpawnLocal(prefab, point, Quaternion.identity, rig);
        if (instance == null)
        {
            return false;
        }

        instance.name = "DragonLordBlast_" + layer.Role;
        instance.SetActive(true);
        // Stripping keeps only the sound parts of the clone.
        DragonBlastFx.Strip(instance, DragonBlastFx.Keep.Sound);
        bool heard = false;

        ZSFX[] emitters = instance.GetComponentsInChildren<ZSFX>(true);
        foreach (ZSFX emitter in emitters)
        {
            if (emitter == null)
            {
                continue;
            }

            AudioSource source = emitter.GetComponent<AudioSource>();
            if (source == null || emitter.m_audioClips == null || emitter.m_audioClips.Length == 0)
            {
                // An emitter with no AudioSource or no clips is removed, and the rest are still
                // tried.
                Object.DestroyImmediate(emitter);
                continue;
            }

            float length = Choose(emitter, layer.Clips);
            // Pitch has a floor of 0.1, which also keeps the duration division below away from
            // zero.
            float pitch = Mathf.Max(0.1f, layer.Pitch);
            emitter.m_playOnAwake = true;
            // Equal minimum and maximum values make delay and volume fixed. Pitch still varies by
            // plus or minus 3%.
            emitter.m_minDelay = delay;
            emitter.m_maxDelay = delay;
            emitter.m_minVol = layer.Gain;
            emitter.m_maxVol = layer.Gain;
            emitter.m_minPitch = pitch * (1f - PitchSpread);
            emitter.m_maxPitch = pitch * (1f + PitchSpread);
            emitter.m_closedCaptionToken = layer.Caption ? "$caption_explosion" : "";
            emitter.m_secondaryCaptionToken = "";
            // The AudioSource does not start itself, so playback is left to the emitter's own
            // play-on-awake with its delay.
            source.playOnAwake = false;
            source.spatialBlend = 1f;
            source.dopplerLevel = 0f;
            // A 3D source with no Doppler shift. Unity ranks lower priority numbers as more
            // important, so 32 sits well above the default.
            source.priority = 32;
            // Full volume within FullWithinRadii times the radius, silent beyond the larger of
            // SilentBeyond and four times that. For crack at radius 150, that is full within 300 m
            // and silent past 1200 m.
            DragonBlastFx.SetRolloff(source, layer.FullWithinRadii * radius, Mathf.Max(layer.SilentBeyond, 4f * layer.FullWithinRadii * radius));
            if (layer.WithFlash)
            {
                source.loop = true;
                emitter.m_maxConcurrentSources = -1;
                emitter.m_fadeInDuration = RumbleFadeIn;
                emitter.m_fadeOutOnAwake = true;
                // The rumble holds until the arrival plus 1.5 s, then fades over 3 s. With delay 0
                // and arrival 1.2, fading starts at 2.7 s and ends at 5.7 s.
                emitter.m_fadeOutDelay = delay + arrival + RumbleHold;
                emitter.m_fadeOutDuration = RumbleFadeOut;
                ends = Mathf.Max(ends, emitter.m_fadeOutDelay + RumbleFadeOut);
            }
            else
            {
                source.loop = false;
                emitter.m_maxConcurrentSources = 0;
                emitter.m_fadeInDuration = 0f;
                emitter.m_fadeOutOnAwake = false;
                // The clip is divided by the lowest possible pitch, because slower playback runs
                // longest. A 2 s clip at pitch 0.8 lasts 2 / 0.776, about 2.58 s after the delay.
                ends = Mathf.Max(ends, delay + length / (pitch * (1f - PitchSpread)));
            }

            heard = true;
        }

        if (!heard)
        {
            // Nothing usable was found, so the clone is removed and Add can fall back to the
            // second choice.
            Object.DestroyImmediate(instance);
        }

        return heard;
    }

    private static float Choose(ZSFX sfx, string[] wanted)
    {
        AudioClip[] clips = sfx.m_audioClips;
        if (wanted != null)
        {
            int matched = 0;
            for (int index = 0; index < clips.Length; index++)
            {
                if (clips[index] != null && Array.IndexOf(wanted, clips[index].name) >= 0)
                {
                    matched++;
                }
            }

            // The clips are narrowed only when some but not all match. If none match, the full
            // list is kept so the layer still sounds, and if all match nothing changes.
            if (matched > 0 && matched < clips.Length)
            {
                AudioClip[] only = new AudioClip[matched];
                int slot = 0;
                for (int index = 0; index < clips.Length; index++)
                {
                    if (clips[index] != null && Array.IndexOf(wanted, clips[index].name) >= 0)
                    {
                        only[slot++] = clips[index];
                    }
                }

                // The narrowed list is written back to the emitter, so only the wanted clips can
                // play.
                sfx.m_audioClips = only;
                clips = only;
            }
        }

        // Returns the longest clip that is not null, or 0 if there is none, so the end time covers
        // whichever clip gets played.
        float length = 0f;
        for (int index = 0; index < clips.Length; index++)
        {
            if (clips[index] != null)
            {
                length = Mathf.Max(length, clips[index].length);
            }
        }

        return length;
    }
}
