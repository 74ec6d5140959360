// Stand-in for the Unity engine (UnityEngine): AudioSource and AudioClip as plain holders. Nothing is
// heard; a playing source's position in its clip follows the game clock (Time.time), so isPlaying turns false when
// a clip that does not loop has run out, and time reads where playback is.
using System;

namespace UnityEngine
{
    public enum AudioRolloffMode
    {
        Logarithmic = 0,
        Linear = 1
    }

    public class AudioClip : Object
    {
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }

        /// <summary>Seconds: samples / frequency.</summary>
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0)
            {
                throw new ArgumentException("AudioClip.Create: lengthSamples, channels and frequency must be positive");
            }
            AudioClip clip = new AudioClip();
            clip.name = name;
            clip.samples = lengthSamples;
            clip.channels = channels;
            clip.frequency = frequency;
            return clip;
        }
    }

    public class AudioBehaviour : Behaviour
    {
    }

    public class AudioSource : AudioBehaviour
    {
        // Playback: m_playing while started and not stopped; the clip position is measured from m_startTime
        // (game time at which position 0 was, or will be, reached); while not playing it is held in m_heldPosition.
        private bool m_playing;
        private float m_startTime;
        private float m_heldPosition;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;
        public int priority { get; set; } = 128;
        public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;

        // True between OnEnable and OnDisable: enabled, on an active GameObject.
        private bool m_live;

        // The engine stand-in tells engine components when they join a GameObject (AddComponent, a copy) and
        // when they are destroyed; enabling and activation changes after that are picked up on the next read.
        internal override void OnAttached()
        {
            m_live = false;
            m_playing = false;
            RefreshLive();
        }

        internal override void OnDetached()
        {
            Stop();
            m_live = false;
        }

        private void RefreshLive()
        {
            bool active = isActiveAndEnabled && !m_destroyed;
            if (active && !m_live)
            {
                OnEnable();
            }
            else if (!active && m_live)
            {
                OnDisable();
            }
        }

        private void OnEnable()
        {
            m_live = true;
            if (playOnAwake && !m_playing)
            {
                Play();
            }
        }

        private void OnDisable()
        {
            m_live = false;
            Stop();
        }

        private float ClipLength => clip != null ? clip.length : 0f;

        private float RawPosition => (Time.time - m_startTime) * Math.Abs(pitch);

        /// <summary>Seconds into the clip.</summary>
        public float time
        {
            get
            {
                RefreshLive();
                if (!m_playing)
                {
                    return m_heldPosition;
                }
                float p = Math.Max(0f, RawPosition);
                float len = ClipLength;
                if (len <= 0f)
                {
                    return 0f;
                }
                return loop ? p % len : Math.Min(p, len);
            }
            set
            {
                m_heldPosition = Math.Max(0f, value);
                if (m_playing)
                {
                    m_startTime = Time.time - m_heldPosition / Math.Max(1e-4f, Math.Abs(pitch));
                }
            }
        }

        public bool isPlaying
        {
            get
            {
                RefreshLive();
                if (!m_playing || clip == null)
                {
                    return false;
                }
                return loop || RawPosition < ClipLength;
            }
        }

        public void Play()
        {
            PlayDelayed(0f);
        }

        public void PlayDelayed(float delay)
        {
            if (clip == null)
            {
                // Nothing to play.
                return;
            }
            m_playing = true;
            m_startTime = Time.time + Math.Max(0f, delay);
            m_heldPosition = 0f;
        }

        public void Stop()
        {
            m_playing = false;
            m_heldPosition = 0f;
        }
    }
}
