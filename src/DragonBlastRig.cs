using System;
using System.Collections.Generic;
using UnityEngine;

namespace DragonLord
{
    //One frame of the detonation, made by a dead-simple player: there is one Update per
    //frame and nothing else.
    public sealed class DragonBlastRig : MonoBehaviour
    {
        /// <summary>
        /// The golden angle in radians; each puff is turned this far from the one before.
        /// </summary>
        const float GoldenAngle = 2.3999631f;

        //how much new dust one frame may carry in: the rest is owed to the next frame
        const int RingPuffsPerFrame = 16;

        //how far above where a puff is laid the surface is looked for: well above everything,
        //since a wave at the radius may roll out up where the ground has risen
        const float RingProbe = 60f;

        //below this a light is simply off
        const float LightOff = 0.02f;

        static readonly Color FlashColor = new Color(1f, 0.95f, 0.85f);
        static readonly Color GlowHot = new Color(1f, 0.88f, 0.66f);
        static readonly Color GlowCool = new Color(1f, 0.42f, 0.1f);

        static readonly Color RingDark = new Color(0.42f, 0.38f, 0.33f);
        static readonly Color RingLight = new Color(0.56f, 0.51f, 0.44f);

        static int terrainMask;

        readonly List<UnityEngine.Object> owned = new List<UnityEngine.Object>();

        [Flags]
        enum Part
        {
            None = 0,
            Rise = 1,
            Lights = 2,
            Column = 4,
            Ring = 8,
            Shake = 16,
        }

        //a part remembers that it has failed: the others carry on, and it is switched off
        //cleanly and once only.
        Part off;
        bool columnOpen;
        bool columnShut;

        bool ringDone;
        float ringLast;
        float ringOwed;
        int ringIndex;
        float ringTurn;

        //the jolt at the moment the wave arrives is delivered once only
        bool jolted;

        float age;
        bool ready;
        Plan plan;

        internal struct Plan
        {
            //where it lands, and the radius of the shockwave there
            public Vector3 Point;
            public float Radius;

            public float Tau;
            public float GroundTau;
            public bool Gentle;
            public float Lifetime;

            //the fireball, its rise and the lights
            public Transform Fireball;
            public float RiseFrom;
            public float RiseHeight;
            public float RiseSeconds;
            public float RiseDelay;
            public Light Flash;
            public float FlashPeak;
            public Light Glow;
            public float GlowPeak;
            public float GlowSeconds;
            public ParticleSystem Column;
            public float ColumnFrom;
            public float ColumnUntil;

            //the rolling dust
            public ParticleSystem Ring;
            public float ShockSpeed;

            //length of the wave, dust per square metre, and the size, life and drift of a
            //puff.
            public float RingEnd;
            public float RingPerSquareMetre;
            public float RingWidth;
            public float RingLife;
            public float RingDrift;

            //the sea's surface: no puff is laid below it.
            public float WaterLevel;

            //Shake: the tremor builds up until Arrival, then comes the jolt and the rumble
            //fades.
            public float Arrival;
            public float ShakeScale;
            public float Tremor;
            public float Jolt;
            public float RumbleFrom;
            public float RumbleFadePerSecond;
            public float ShakeCarrier;
        }

        internal void Own(UnityEngine.Object asset)
        {
            if (asset != null)
                owned.Add(asset);
        }

        internal void Setup(in Plan plan)
        {
            this.plan = plan;

            //foolproofed once here, not clamped each frame
            this.plan.Lifetime = UnityEngine.Mathf.Max(1f, plan.Lifetime);
            this.plan.Tau = UnityEngine.Mathf.Max(0.1f, plan.Tau);

            // A GroundTau of zero or below falls back to the clamped Tau, so the rumble's fade
            // never divides by zero.
            this.plan.GroundTau = plan.GroundTau > 0f ? UnityEngine.Mathf.Max(0.1f, plan.GroundTau) : this.plan.Tau;

            //where the wave already is when it starts
            ringLast = DragonBlastFront.Radius(0f, plan.Radius, plan.ShockSpeed);

            //the angle the first puff is turned by: new at every detonation
            ringTurn = UnityEngine.Random.value * UnityEngine.Mathf.PI * 2f;

            // The mask is looked up once and kept for every later detonation, since it is static.
            if (terrainMask == 0)
                terrainMask = UnityEngine.LayerMask.GetMask("terrain");

            //the lights are set up here, before the first Update
            if (plan.Flash != null)
            {
                plan.Flash.color = FlashColor;
                // The flash starts at its level for age zero, so it shows on the frame it is set
                // up rather than one Update later.
                plan.Flash.intensity = plan.FlashPeak * DragonBlastFlash.Level(0f, plan.Gentle);
            }

            if (plan.Glow != null)
            {
                plan.Glow.color = GlowHot;
                plan.Glow.intensity = 0;
            }

            ready = true;
        }

        void Update()
        {
            // Until Setup has run the plan is empty, so nothing is driven.
            if (!ready)
                return;

            age += UnityEngine.Time.deltaTime;

            //one part alone is allowed to fail: it is switched off and remembers it, one log,
            //the others carry on.
            if ((off & Part.Rise) == 0)
                try { Rise(); } catch (Exception e) { SwitchOff(Part.Rise, "the fireball's rise", e); }

            if ((off & Part.Lights) == 0)
                try { Lights(); } catch (Exception e) { SwitchOff(Part.Lights, "the lights", e); }

            if ((off & Part.Column) == 0)
                try { Column(); } catch (Exception e) { SwitchOff(Part.Column, "the smoke column", e); }

            if ((off & Part.Ring) == 0)
                try { Ring(); } catch (Exception e) { SwitchOff(Part.Ring, "the dust ring", e); }

            if ((off & Part.Shake) == 0)
                try { Shake(); } catch (Exception e) { SwitchOff(Part.Shake, "the camera shake", e); }

            // Every part runs once more on the last frame before the object goes; ready is cleared
            // so nothing runs again before the destroy takes effect.
            if (age >= plan.Lifetime)
            {
                ready = false;

                UnityEngine.Object.Destroy(gameObject);
            }
        }

        void OnDestroy()
        {
            DestroyOwned();
        }

        //only the assets handed to Own are destroyed
        internal void DestroyOwned()
        {
            // Entries already destroyed elsewhere read as null under Unity's equality and are
            // skipped.
            for (int i = 0; i < owned.Count; i++)
            {
                if (owned[i] != null)
                    UnityEngine.Object.Destroy(owned[i]);
            }

            // Cleared so that a second call, by hand and then from OnDestroy, destroys nothing
            // twice.
            owned.Clear();
        }

        void SwitchOff(Part part, string what, Exception e)
        {
            // Set before the log, so the part is skipped from the next frame on even if what
            // follows throws.
            off |= part;

            //exactly once - that is exactly as often as the fault itself shows
            UnityEngine.Debug.LogError("[DragonLord][Blast] " + what + " stopped; the rest of the blast carries on. " + e);

            //A part that failed may have left its lights or the column's emission on: those
            //are switched off here.
            try
            {
                // Cleanup is best effort: a throw here is swallowed so the remaining parts still
                // run this frame.
                if (part == Part.Lights)
                {
                    if (plan.Flash != null) plan.Flash.enabled = false;
                    if (plan.Glow != null) plan.Glow.enabled = false;
                }
                else if (part == Part.Column && plan.Column != null)
                {
                    ParticleSystem.EmissionModule emission = plan.Column.emission;
                    emission.enabled = false;
                }
            }
            catch (Exception)
            {
            }
        }

        //How far the fireball has risen after seconds, with the delay and Tau counted off.
        internal static float Lift(float seconds, float height, float time, float delay, float tau)
        {
            // Zero, negative or NaN inputs all give no lift; the negated comparisons also catch
            // NaN.
            if (!(seconds > 0f) || !(time > 0f) || !(tau > 0f))
                return 0f;

            // The delay eases the start: with t much less than delay the apparent time grows
            // roughly as t squared over twice the delay, and later it trails t by the delay.
            // Example: delay 1, t 1 gives apparent 1 - (1 - e^-1), about 0.37.
            float t = seconds / tau;
            float apparent = delay > 0f ? t - delay * (1f - UnityEngine.Mathf.Exp(-t / delay)) : t;

            // Approaches height without ever reaching it; after one RiseSeconds of apparent time
            // about 63% of it is risen.
            return height * (1f - UnityEngine.Mathf.Exp(-apparent / time));
        }

        void Rise()
        {
            if (plan.Fireball == null)
                return;

            plan.Fireball.localPosition = new UnityEngine.Vector3(
                0f, plan.RiseFrom + Lift(age, plan.RiseHeight, plan.RiseSeconds, plan.RiseDelay, plan.Tau), 0f);
        }

        void Lights()
        {
            Light light = plan.Flash;

            if (light != null)
            {
                const float LightOff = 0.02f;

                float level = plan.FlashPeak * DragonBlastFlash.Level(age, plan.Gentle);
                // For the first 0.3 s the light stays on even when the curve is near zero, so a
                // flash that starts dim is not switched off before it peaks.
                bool on = level > LightOff || age < 0.3f;

                // Once off, the intensity is left at its last value; only enabled changes.
                if (on)
                    light.intensity = level;

                if (light.enabled != on)
                    light.enabled = on;
            }

            Light glow = plan.Glow;

            if (glow != null)
            {
                float heat = UnityEngine.Mathf.Exp(-age / UnityEngine.Mathf.Max(0.1f, plan.GlowSeconds));
                // The glow fades in over its first 0.05 s and then cools: with GlowSeconds 2, at 2
                // s heat is e^-1, about 0.37 of the peak, and the colour is 37% of the way from
                // cool to hot.
                float visibility = plan.GlowPeak * UnityEngine.Mathf.Clamp01(age / 0.05f) * heat;

                bool on = visibility > LightOff || age < 0.3f;

                if (on)
                {
                    glow.intensity = visibility;
                    glow.color = UnityEngine.Color.Lerp(GlowCool, GlowHot, heat);
                }

                if (glow.enabled != on)
                    glow.enabled = on;
            }
        }

        void Column()
        {
            if (plan.Column == null || columnShut)
                return;

            // Opening and shutting are both tested in one frame, so a window shorter than a frame
            // still opens and shuts cleanly.
            if (!columnOpen && age >= plan.ColumnFrom)
            {
                columnOpen = true;

                ParticleSystem.EmissionModule emission = plan.Column.emission;
                emission.enabled = true;
            }

            // columnShut keeps the emission from being turned on again once it has stopped.
            if (columnOpen && age >= plan.ColumnUntil)
            {
                columnShut = true;

                ParticleSystem.EmissionModule emission = plan.Column.emission;
                emission.enabled = false;
            }
        }

        void Ring()
        {
            ParticleSystem ring = plan.Ring;

            if (ring == null || ringDone)
                return;

            //the front never runs past the end of the ring
            float front = UnityEngine.Mathf.Min(plan.RingEnd, DragonBlastFront.Radius(age, plan.Radius, plan.ShockSpeed));

            //the area the wave has reached since the last frame owes dust by its strength
            if (front > ringLast)
            {
                // The annulus between the last and the current front; for example fronts 10 and 12
                // give pi times 44, about 138 square metres.
                float area = UnityEngine.Mathf.PI * (front * front - ringLast * ringLast);

                // Strength is taken at the annulus's mid radius, and the fraction below one puff
                // is kept owing for later frames.
                ringOwed += area * Strength(0.5f * (front + ringLast)) * plan.RingPerSquareMetre;
                ringLast = front;
            }

            //what one frame may bring in, and what is owed for after it
            int count = UnityEngine.Mathf.Min(RingPuffsPerFrame, (int)ringOwed);

            if (count > 0)
            {
                ringOwed -= count;

                //a stronger wave lays denser dust
                float alpha = 0.55f * UnityEngine.Mathf.Sqrt(Strength(front));

                for (int i = 0; i < count; i++)
                    LayPuff(ring, front, alpha);
            }

            //done once the front has reached the end and nothing more is owed
            if (front >= plan.RingEnd && ringOwed < 1f)
                ringDone = true;
        }

        //1 up to the radius, beyond it falling with the distance to the power of 1.5
        float Strength(float distance)
        {
            // A radius of zero or below leaves full strength everywhere and avoids dividing by it.
            if (distance <= plan.Radius || plan.Radius <= 0f)
                return 1f;

            float factor = plan.Radius / distance;
            // Radius over distance to the power 1.5: at twice the radius, 0.5 times sqrt 0.5,
            // about 0.35.
            return factor * UnityEngine.Mathf.Sqrt(factor);
        }

        void LayPuff(ParticleSystem ring, float front, float alpha)
        {
            //the golden angle is irrational, so these directions never line up on top of one
            //another
            float angle = ringTurn + (ringIndex++) * GoldenAngle;

            var outward = new UnityEngine.Vector3(UnityEngine.Mathf.Cos(angle), 0, UnityEngine.Mathf.Sin(angle));

            //a different width every time, so the edge does not dissolve into a band of the
            //same one
            float width = plan.RingWidth * UnityEngine.Mathf.Lerp(0.7f, 1f, UnityEngine.Random.value);

            //Laid in a little BEHIND the front, but never past the middle.
            var where = plan.Point + outward * UnityEngine.Mathf.Max(0f, front - UnityEngine.Random.value * 0.3f * width);

            //A ray is cast for where it is and the dust is set on the surface there; where
            //none can be found the landing point's height is the fallback.
            float surface = plan.Point.y;
            // The ray starts RingProbe above the landing height and runs twice that, so it finds
            // ground from 60 above to 60 below.
            var over = new UnityEngine.Vector3(where.x, plan.Point.y + RingProbe, where.z);

            if (UnityEngine.Physics.Raycast(over, UnityEngine.Vector3.down, out UnityEngine.RaycastHit hit, RingProbe * 2f, terrainMask, UnityEngine.QueryTriggerInteraction.Ignore))
                surface = hit.point.y;

            //...and nothing is laid below the sea.
            where.y = UnityEngine.Mathf.Max(surface, plan.WaterLevel) + 0.2f * width;

            //a different shade every time
            float shade = UnityEngine.Random.value;

            var color = UnityEngine.Color.Lerp(RingDark, RingLight, shade);
            color.a = alpha;

            var particle = new ParticleSystem.EmitParams();

            particle.position = where;

            //drifting outward and lifted a little
            particle.velocity = outward * plan.RingDrift + UnityEngine.Vector3.up * (0.2f * plan.RingDrift);

            particle.startSize = width;

            // The same random shade drives the life too, so darker puffs die a little sooner: 0.8
            // to 1.05 times RingLife.
            particle.startLifetime = plan.RingLife * UnityEngine.Mathf.Lerp(0.8f, 1.05f, shade);
            particle.startColor = color;

            ring.Emit(particle, 1);
        }

        void Shake()
        {
            //no shake when it is turned off or the game stands still
            if (!(plan.ShakeScale > 0f) || UnityEngine.Time.deltaTime <= 0f)
                return;

            float level;

            if (age < plan.Arrival)
            {
                //the tremor builds up until the wave arrives
                level = plan.Tremor * UnityEngine.Mathf.Clamp01(age / UnityEngine.Mathf.Max(0.05f, 0.6f * plan.Arrival));
            }
            else
            {
                // The jolt fires on the first frame at or after Arrival, even if a slow frame
                // overshoots it.
                if (!jolted)
                {
                    jolted = true;

                    DragonBlastFx.ShakeTo(plan.Jolt * plan.ShakeScale, 0f, false);
                }

                // The rumble falls linearly from RumbleFrom; once it is at or below the threshold
                // after scaling, nothing is sent.
                level = plan.RumbleFrom - plan.RumbleFadePerSecond * (age - plan.Arrival) / plan.GroundTau;
            }

            float amplitude = level * plan.ShakeScale;

            // 0.02 is the smallest amplitude worth sending.
            if (amplitude > 0.02f)
                DragonBlastFx.ShakeTo(amplitude, plan.ShakeCarrier, true);
        }
    }
}
