// Stand-in for the Unity engine (UnityEngine): AnimationCurve with Keyframe (cubic Hermite between keys, clamped
// outside them) and Gradient with its colour and alpha keys (linear blend or fixed steps).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct Keyframe
    {
        public Keyframe(float time, float value)
            : this()
        {
            this.time = time;
            this.value = value;
        }

        public Keyframe(float time, float value, float inTangent, float outTangent)
            : this()
        {
            this.time = time;
            this.value = value;
            this.inTangent = inTangent;
            this.outTangent = outTangent;
        }

        public float time { get; set; }
        public float value { get; set; }
        public float inTangent { get; set; }
        public float outTangent { get; set; }
    }

    public class AnimationCurve
    {
        private readonly List<Keyframe> m_keys = new List<Keyframe>();

        public AnimationCurve(params Keyframe[] keys)
        {
            if (keys != null)
            {
                this.keys = keys;
            }
        }

        /// <summary>A copy of the keys, sorted by time; setting replaces them all.</summary>
        public Keyframe[] keys
        {
            get => m_keys.ToArray();
            set
            {
                m_keys.Clear();
                if (value != null)
                {
                    m_keys.AddRange(value);
                }
                Sort();
            }
        }

        public int length => m_keys.Count;

        private void Sort()
        {
            // Stable by time, so keys with equal times keep their order.
            List<Keyframe> sorted = new List<Keyframe>(m_keys);
            sorted.Sort((a, b) => a.time.CompareTo(b.time));
            m_keys.Clear();
            m_keys.AddRange(sorted);
        }

        /// <summary>
        /// Sets the key's in and out tangents from the slopes to its neighbours. Weight 0 gives both the same
        /// slope (the one across the two neighbours); a weight towards 1 leans each side to its own neighbour.
        /// </summary>
        public void SmoothTangents(int index, float weight)
        {
            if (index < 0 || index >= m_keys.Count)
            {
                return;
            }
            Keyframe k = m_keys[index];
            bool hasPrev = index > 0;
            bool hasNext = index < m_keys.Count - 1;
            float left = hasPrev ? Slope(m_keys[index - 1], k) : 0f;
            float right = hasNext ? Slope(k, m_keys[index + 1]) : 0f;
            float across;
            if (hasPrev && hasNext)
            {
                across = Slope(m_keys[index - 1], m_keys[index + 1]);
            }
            else
            {
                across = hasPrev ? left : right;
                left = across;
                right = across;
            }
            k.inTangent = across + weight * (left - across);
            k.outTangent = across + weight * (right - across);
            m_keys[index] = k;
        }

        private static float Slope(Keyframe a, Keyframe b)
        {
            float dt = b.time - a.time;
            return Math.Abs(dt) < 1e-6f ? 0f : (b.value - a.value) / dt;
        }

        /// <summary>The value at 'time': Hermite between the two keys around it, held flat before the first and after the last.</summary>
        public float Evaluate(float time)
        {
            int n = m_keys.Count;
            if (n == 0)
            {
                return 0f;
            }
            if (n == 1 || time <= m_keys[0].time)
            {
                return m_keys[0].value;
            }
            if (time >= m_keys[n - 1].time)
            {
                return m_keys[n - 1].value;
            }
            int i = 1;
            while (m_keys[i].time < time)
            {
                i++;
            }
            Keyframe a = m_keys[i - 1];
            Keyframe b = m_keys[i];
            float dt = b.time - a.time;
            if (dt <= 0f)
            {
                return b.value;
            }
            if (float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent))
            {
                // A stepped key holds its value until the next one.
                return a.value;
            }
            float s = (time - a.time) / dt;
            float s2 = s * s;
            float s3 = s2 * s;
            float h00 = 2f * s3 - 3f * s2 + 1f;
            float h10 = s3 - 2f * s2 + s;
            float h01 = -2f * s3 + 3f * s2;
            float h11 = s3 - s2;
            return h00 * a.value + h10 * dt * a.outTangent + h01 * b.value + h11 * dt * b.inTangent;
        }

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            float slope = timeEnd != timeStart ? (valueEnd - valueStart) / (timeEnd - timeStart) : 0f;
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, slope), new Keyframe(timeEnd, valueEnd, slope, 0f));
        }
    }

    public enum GradientMode
    {
        Blend = 0
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time)
        {
            color = col;
            this.time = time;
        }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time)
        {
            this.alpha = alpha;
            this.time = time;
        }
    }

    public class Gradient
    {
        private GradientColorKey[] m_colorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        private GradientAlphaKey[] m_alphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public GradientMode mode { get; set; }

        /// <summary>A copy of the colour keys, sorted by time.</summary>
        public GradientColorKey[] colorKeys
        {
            get => (GradientColorKey[])m_colorKeys.Clone();
            set => SetKeys(value, m_alphaKeys);
        }

        /// <summary>A copy of the alpha keys, sorted by time.</summary>
        public GradientAlphaKey[] alphaKeys
        {
            get => (GradientAlphaKey[])m_alphaKeys.Clone();
            set => SetKeys(m_colorKeys, value);
        }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            GradientColorKey[] c = colorKeys != null ? (GradientColorKey[])colorKeys.Clone() : new GradientColorKey[0];
            GradientAlphaKey[] a = alphaKeys != null ? (GradientAlphaKey[])alphaKeys.Clone() : new GradientAlphaKey[0];
            Array.Sort(c, (p, q) => p.time.CompareTo(q.time));
            Array.Sort(a, (p, q) => p.time.CompareTo(q.time));
            m_colorKeys = c;
            m_alphaKeys = a;
        }
    }
}
