/*
 * A per-dragon fire breath component. The owning mount calls Init once, SetFiring repeatedly while
 * the rider or the AI wants fire, and LateTick after the animator has posed the skeleton. Update
 * ends a request that has not been renewed within RefreshTimeout and drives the dev GUI's test
 * stream. LateTickInner then computes the stream pose from the head bone and the aim, and feeds
 * that one pose to the visual, light, sound, damage and ground-fire code of the same class.
 * Ticking goes on after a stream ends, tracked by effectsLive, until every effect has faded.
 * Tunables are static, so all dragons share one set, and the tuning file persists it.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace DragonLord
{
    // Breath sends a stream of fire out of the dragon's mouth along the aim while the rider (or the
    // dragon's own AI) keeps asking for it: visual, light, sounds, damage and ground fires.
    public partial class DragonBreath : MonoBehaviour
    {
        // Breath audio: the game's own Fader fire breath sounds, a start clip and a sustained clip that
        // is started again while the stream lasts.
        #region Audio

        private const string SfxInName = "sfx_fader_firebreath_in";
        private const string SfxOutName = "sfx_fader_firebreath_out";

        // The sustained clip takes over this long after the stream started; near its end it is started
        // again, so the two copies overlap.
        private const float OutDelay = 0.3f;
        private const float OutOverlap = 0.3f;
        // A new breath this soon after the last start skips the start clip.
        private const float MinInGap = 1f;

        /// <summary>
        /// Shared by every breath instance: once found, the prefabs serve all dragons and are not
        /// looked up again.
        /// </summary>
        private static GameObject sfxInPrefab;
        private static GameObject sfxOutPrefab;

        private SoundHandle inSound;                   // The start of the breath
        private SoundHandle outSound;                  // The sustained breath
        private RetiredSound[] retiredSounds;          // Sounds still fading after they were replaced or stopped

        /// <summary>
        /// True from the tick the stream starts sounding until it stops. UpdateAudio compares it
        /// with the wanted state to detect the start and the end of a stream.
        /// </summary>
        private bool audioOn;
        private bool outPending;                       // The sustained clip has not started yet
        /// <summary>
        /// Game time of the stream's start; OutDelay is measured from it.
        /// </summary>
        private float audioStartTime;
        /// <summary>
        /// Game time before which MaintainOutSound does nothing, so it checks at most every 0.1 s.
        /// It is reset to 0 at each start, so the first check is not delayed.
        /// </summary>
        private float nextOutCheck;
        /// <summary>
        /// Unscaled time of the next allowed prefab lookup; while a prefab is missing,
        /// EnsureAudioPrefabs retries every 2 s.
        /// </summary>
        private float nextAudioPrefabLookup;
        /// <summary>
        /// Limits the missing-prefab warning to once per breath instance.
        /// </summary>
        private bool audioMissingWarned;
        /// <summary>
        /// Time of the last start clip. Starting far in the past makes the gap to the very first
        /// breath exceed MinInGap, so that breath plays its start clip.
        /// </summary>
        private float lastInTime = -100f;
        /// <summary>
        /// Volume last pushed to the live sounds. -1 never equals a real slider value, so
        /// FollowMouth applies the volume on its first run.
        /// </summary>
        private float appliedVolume = -1f;

        /// <summary>
        /// One live sound: the spawned object and the components found on it. An all-default value
        /// (go null) means no sound, and assigning a new handle clears every field at once.
        /// </summary>
        private struct SoundHandle
        {
            public GameObject go;
            public ZSFX zsfx;
            public AudioSource source;
            public float spawnTime;
        }

        /// <summary>
        /// A sound that keeps playing while it fades. A slot with go null is free. killTime is when
        /// the sound is destroyed; fadeStart is when its volume starts to fall, and equals killTime
        /// when there is no fade.
        /// </summary>
        private struct RetiredSound
        {
            public GameObject go;
            public ZSFX zsfx;
            public float fadeStart;
            public float killTime;
        }

        // True while a stream is alive or a sound is still fading after the stream stopped.
        private bool AudioActive
        {
            // LateTickInner checks this to decide whether to keep ticking. A live handle, or any
            // retired slot still holding an object, counts as active even when no stream wants
            // sound.
            get
            {
                if (audioOn || inSound.go != null || outSound.go != null)
                {
                    return true;
                }
                if (retiredSounds != null)
                {
                    for (int i = 0; i < retiredSounds.Length; i++)
                    {
                        if (retiredSounds[i].go != null)
                        {
                            return true;
                        }
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Called from EnsureReady on each live tick. Allocates the four retire slots on first use,
        /// then looks up any missing prefab at most once every 2 s of unscaled time. A missing
        /// prefab only means SpawnSound returns an empty handle.
        /// </summary>
        private void EnsureAudioPrefabs()
        {
            if (retiredSounds == null)
            {
                retiredSounds = new RetiredSound[4];
            }
            if (sfxInPrefab != null && sfxOutPrefab != null)
            {
                return;
            }
            // Throttle: while a prefab stays missing, the lookup is skipped until the 2 s window
            // has passed.
            if (Time.unscaledTime < nextAudioPrefabLookup)
            {
                return;
            }
            nextAudioPrefabLookup = Time.unscaledTime + 2f;
            if (sfxInPrefab == null)
            {
                sfxInPrefab = DragonFx.FindPrefab(SfxInName);
            }
            if (sfxOutPrefab == null)
            {
                sfxOutPrefab = DragonFx.FindPrefab(SfxOutName);
            }
            // A miss is expected before the network scene exists, so the warning waits until the
            // scene is there, and then it appears only once.
            if ((sfxInPrefab == null || sfxOutPrefab == null) && ZNetScene.instance != null && !audioMissingWarned)
            {
                audioMissingWarned = true;
                Debug.LogWarning(LogTag + "Breath sound prefabs missing: in=" + (sfxInPrefab != null) + " out=" + (sfxOutPrefab != null) + " (the stream will play without them)");
            }
        }

        /// <summary>
        /// Runs each live tick. It detects the start and the end of the wanted sound, hands over
        /// from the start clip to the sustained clip after OutDelay, keeps the sustained clip going
        /// by overlapping copies, moves the sounds with the mouth, and advances the fades of
        /// retired sounds. Example: a start at t=0 spawns the start clip; at t=0.3 that clip is
        /// retired with a 0.2 s fade and the first sustained copy spawns.
        /// </summary>
        private void UpdateAudio(bool wantFire)
        {
            float now = Time.time;
            // Switching soundEnabled off mid-stream also stops the sound, through the same
            // fade-out path as the end of a stream.
            bool play = wantFire && soundEnabled;

            // Stream start: the sustained clip is scheduled but not spawned, so the start clip
            // plays alone for OutDelay.
            if (play && !audioOn)
            {
                audioOn = true;
                outPending = true;
                audioStartTime = now;
                nextOutCheck = 0f;
                // Example: the last start clip played at t=5.0 and a new stream begins at t=5.8.
                // The gap of 0.8 s is not above MinInGap, so this stream skips the start clip and
                // goes straight to the sustained clip after OutDelay.
                if (now - lastInTime > MinInGap)
                {
                    lastInTime = now;
                    inSound = SpawnSound(sfxInPrefab);
                }
            }
            else if (!play && audioOn)
            {
                // Stream end: both handles move to retire slots with a fade equal to their linger,
                // so each fades over its whole remaining life (0.3 s and 0.35 s).
                audioOn = false;
                outPending = false;
                // Fade both out briefly instead of cutting them off.
                Retire(ref inSound, 0.3f, 0.3f);
                Retire(ref outSound, 0.35f, 0.35f);
            }

            if (audioOn)
            {
                if (outPending)
                {
                    // The start clip hands over only after OutDelay has passed. Its 0.2 s fade
                    // overlaps the new sustained copy, so the change is not heard as a gap.
                    if (now - audioStartTime >= OutDelay)
                    {
                        outPending = false;
                        Retire(ref inSound, 0.2f, 0.2f);
                        outSound = SpawnSound(sfxOutPrefab);
                    }
                }
                else
                {
                    // Once the sustained clip is running, it is restarted by overlap as it nears
                    // its end.
                    MaintainOutSound(now);
                }
                // Sounds are spawned at streamOrigin and are not parented to the dragon, so their
                // position is copied on each tick.
                FollowMouth();
            }

            // Runs after the stream has ended too, so fades finish and retired objects get
            // destroyed.
            UpdateRetired(now);
        }

        // Starts the sustained clip again when it has ended or is about to end, so the two overlap.
        private void MaintainOutSound(float now)
        {
            // Throttled to one check per 0.1 s of game time.
            if (now < nextOutCheck)
            {
                return;
            }
            nextOutCheck = now + 0.1f;
            // The copy was destroyed elsewhere, or SpawnSound failed: a new one is spawned at
            // once. This is again an empty handle if the prefab is still missing.
            if (outSound.go == null)
            {
                outSound = SpawnSound(sfxOutPrefab);
                return;
            }
            // A fresh copy is left alone for its first 0.5 s, so a copy whose clip has not started
            // yet is not mistaken for an ended one.
            if (now - outSound.spawnTime < OutOverlap + 0.2f)
            {
                return;
            }
            bool ended;
            AudioSource src = outSound.source;
            // With an AudioSource and a clip, the copy counts as ended OutOverlap seconds before
            // the clip ends. Example: a 4 s clip is replaced once its playback time reaches 3.7 s.
            if (src != null && src.clip != null)
            {
                ended = !src.isPlaying || src.time >= src.clip.length - OutOverlap;
            }
            else
            {
                // Without a readable clip, the ZSFX component decides. A copy with no ZSFX at all
                // counts as ended, so a new copy is spawned on every check once the 0.5 s wait is
                // over.
                ended = outSound.zsfx == null || !outSound.zsfx.IsPlaying();
            }
            if (ended)
            {
                // The old copy keeps full volume for 0.45 s (fade 0 means no fade) and is then
                // destroyed, so it overlaps the start of the new copy.
                Retire(ref outSound, OutOverlap + 0.15f, 0f);
                outSound = SpawnSound(sfxOutPrefab);
            }
        }

        /// <summary>
        /// Spawns a local copy of the prefab at the mouth. When the prefab is missing or the spawn
        /// fails it returns an empty handle, and callers treat that as no sound.
        /// </summary>
        private SoundHandle SpawnSound(GameObject prefab)
        {
            SoundHandle h = new SoundHandle();
            if (prefab == null)
            {
                return h;
            }
            GameObject go = DragonFx.SpawnLocal(prefab, streamOrigin, Quaternion.identity, null);
            if (go == null)
            {
                return h;
            }
            h.go = go;
            h.zsfx = go.GetComponent<ZSFX>();
            h.source = go.GetComponent<AudioSource>();
            h.spawnTime = Time.time;
            // The Sounds slider scales the clip through ZSFX; a copy without ZSFX plays at the
            // prefab's own volume.
            if (h.zsfx != null)
            {
                h.zsfx.SetVolumeModifier(soundVolume);
            }
            return h;
        }

        /// <summary>
        /// Moves the live start and sustained sounds to streamOrigin. Retired sounds stay where
        /// they were when they were retired.
        /// </summary>
        private void FollowMouth()
        {
            if (inSound.go != null)
            {
                inSound.go.transform.position = streamOrigin;
            }
            if (outSound.go != null)
            {
                outSound.go.transform.position = streamOrigin;
            }
            if (appliedVolume != soundVolume)   // The Sounds slider is checked only while sounds are alive
            {
                // The value is remembered, so the modifiers are set again only when the slider
                // moves.
                appliedVolume = soundVolume;
                if (inSound.zsfx != null)
                {
                    inSound.zsfx.SetVolumeModifier(soundVolume);
                }
                if (outSound.zsfx != null)
                {
                    outSound.zsfx.SetVolumeModifier(soundVolume);
                }
            }
        }

        // Keeps the sound alive for linger seconds (fading out over the last fade seconds), then destroys it.
        private void Retire(ref SoundHandle handle, float linger, float fade)
        {
            // A handle with no object is only cleared, so Retire can be called on handles that
            // were never filled.
            if (handle.go == null)
            {
                handle = new SoundHandle();
                return;
            }
            float now = Time.time;
            // Takes the first free slot of the four. Example: linger 0.35 and fade 0.35 give
            // fadeStart = now and killTime = now + 0.35. Linger 0.45 and fade 0 give fadeStart =
            // killTime, which means no fade.
            if (retiredSounds != null)
            {
                for (int i = 0; i < retiredSounds.Length; i++)
                {
                    if (retiredSounds[i].go == null)
                    {
                        retiredSounds[i].go = handle.go;
                        retiredSounds[i].zsfx = handle.zsfx;
                        retiredSounds[i].killTime = now + linger;
                        retiredSounds[i].fadeStart = fade > 0f ? now + linger - fade : now + linger;
                        handle = new SoundHandle();
                        return;
                    }
                }
            }
            // All four slots are busy: the sound is destroyed at once instead of fading, which can
            // be heard as a cut.
            UnityEngine.Object.Destroy(handle.go);
            handle = new SoundHandle();
        }

        /// <summary>
        /// Destroys retired sounds past their killTime and lowers the volume of those inside their
        /// fade window.
        /// </summary>
        private void UpdateRetired(float now)
        {
            if (retiredSounds == null)
            {
                return;
            }
            for (int i = 0; i < retiredSounds.Length; i++)
            {
                if (retiredSounds[i].go == null)
                {
                    continue;
                }
                if (now >= retiredSounds[i].killTime)
                {
                    UnityEngine.Object.Destroy(retiredSounds[i].go);
                    retiredSounds[i] = new RetiredSound();
                }
                else if (now > retiredSounds[i].fadeStart && retiredSounds[i].zsfx != null)
                {
                    // Linear fade from soundVolume down to 0 across the fade window; the 0.01
                    // floor avoids a division by zero. Example: fadeStart 10.0, killTime 10.3 and
                    // now 10.15 give 1 - 0.15/0.3 = 0.5, half the slider volume.
                    float len = Mathf.Max(0.01f, retiredSounds[i].killTime - retiredSounds[i].fadeStart);
                    retiredSounds[i].zsfx.SetVolumeModifier(soundVolume * Mathf.Clamp01(1f - (now - retiredSounds[i].fadeStart) / len));
                }
            }
        }

        // The breath sounds belong to the living dragon: stop them when it leaves play.
        private void StopAudioNow()
        {
            // Unlike the end of a stream, nothing fades here: every handle and retire slot is
            // destroyed at once.
            DestroyAudio();
        }

        /// <summary>
        /// Also called from OnDestroy, so it must work when retiredSounds was never allocated.
        /// </summary>
        private void DestroyAudio()
        {
            audioOn = false;
            outPending = false;
            if (inSound.go != null)
            {
                UnityEngine.Object.Destroy(inSound.go);
            }
            if (outSound.go != null)
            {
                UnityEngine.Object.Destroy(outSound.go);
            }
            inSound = new SoundHandle();
            outSound = new SoundHandle();
            if (retiredSounds != null)
            {
                for (int i = 0; i < retiredSounds.Length; i++)
                {
                    if (retiredSounds[i].go != null)
                    {
                        UnityEngine.Object.Destroy(retiredSounds[i].go);
                    }
                    retiredSounds[i] = new RetiredSound();
                }
            }
        }
        #endregion

        // --------------------------------------------------------------------------------------
        // Aim and timing handshake with DragonLordMount
        // --------------------------------------------------------------------------------------
        #region Handshake

        public static bool Enabled
        {
            // Null until the plugin has bound its config; until then the breath counts as
            // disabled.
            get { return DragonLordPlugin.FlameBreathEnabled != null && DragonLordPlugin.FlameBreathEnabled.Value; }
        }

        public bool IsFiring
        {
            // A real stream from the rider or the AI and the dev GUI's test stream both count as
            // firing.
            get { return Enabled && (firing || testActive); }
        }

        // Reach of the damage cone, scaled with the dragon.
        public float Range
        {
            // A base range below 1 m is raised to 1 m before scaling. Example: baseRange 60 with a
            // Visual scale of 1.5 gives 90 m.
            get { return Mathf.Max(1f, baseRange) * DragonScale(); }
        }

        public Vector3 Origin
        {
            get
            {
                // Until a pose has been computed, the body's forward direction stands in for the
                // aim when the offsets are placed.
                Vector3 aim = poseValid ? streamDir : transform.forward;
                return ApplyAimSpaceOffsets(ComputeBaseMouth(), aim);
            }
        }

        // Set after the breath code reports an error, so a failing frame does not flood the log.
        private float lastErrorLogTime = -100f;

        // The fire request stopped coming this long ago: the stream stops.
        public const float RefreshTimeout = 0.25f;

        /// <summary>
        /// The owning mount, set in Init and cleared in OnDestroy. The head and jaw bones, rider
        /// aiming, flight velocity and the dragon's Character all come through it.
        /// </summary>
        private DragonLordMount mount;

        /// <summary>
        /// True while requests keep arriving; Update clears it once RefreshTimeout passes without a
        /// request.
        /// </summary>
        private bool firing;
        /// <summary>
        /// Game time of the last SetFiring(true).
        /// </summary>
        private float lastFireRequestTime = -10f;

        private Vector3 aimDirection = Vector3.forward;   // World-space aim requested by the rider or the AI

        // The test stream's aim, the direction the stream actually takes, and the direction the neck is
        // driven toward.
        private Vector3 testAim = Vector3.forward;
        private Vector3 streamDir = Vector3.forward;
        private Vector3 neckAim = Vector3.forward;

        private Transform visualTransform;                // The "Visual" transform of the dragon model

        /// <summary>
        /// Set in each Update while the dev GUI's test stream is on. A test stream draws the flame
        /// and lights harmless ground fires, but deals no damage.
        /// </summary>
        private bool testActive;
        /// <summary>
        /// World position the stream leaves from: the mouth plus the aim-space offsets, recomputed
        /// on every live tick.
        /// </summary>
        private Vector3 streamOrigin;
        /// <summary>
        /// False until the first ComputeStreamPose. Before that, streamDir and streamOrigin mean
        /// nothing, so damage ticks and neck aiming wait for it.
        /// </summary>
        private bool poseValid;
        /// <summary>
        /// True while any visual, light, sound or ground fire is still running. While it is set,
        /// LateTickInner keeps ticking even after firing has stopped.
        /// </summary>
        private bool effectsLive;
        /// <summary>
        /// Set from outside the breath. While true, ground fires burn 1.6 times as long and up to
        /// three times as many may burn at once. ShutDownEffects clears it.
        /// </summary>
        public bool ShowBoost;
        /// <summary>
        /// Set from outside the breath. While true, the damage tick leaves world objects alone.
        /// ShutDownEffects clears it.
        /// </summary>
        public bool SuppressWorldDamage;

        // The stream leaves the snout at most this many degrees off the head's own direction.
        private const float MaxOffSnout = 12f;

        // Called by the mount that owns this breath.
        public void Init(DragonLordMount owner)
        {
            // The mount is stored even when the breath is disabled, so the breath still knows its
            // owner if it is enabled later.
            mount = owner;
            // Looked up once. DragonScale reads its world scale; without it, every scale-dependent
            // value uses 1.
            visualTransform = transform.Find("Visual");
            if (!Enabled)
            {
                return;
            }
            // Allocates the buffers and builds the visual up front, so the first stream does not
            // pay for it. An exception is logged (throttled), and the next live tick tries again.
            try
            {
                EnsureReady();
            }
            catch (Exception ex)
            {
                LogErrorThrottled("Init", ex);
            }
        }

        // Drives the stream. worldAimDir is a world-space direction (the rider's camera, or the combat
        // AI's line to its target).
        public void SetFiring(bool on, Vector3 worldAimDir)
        {
            // A disabled breath ignores requests, and LateTick shuts down whatever is still
            // running.
            if (!Enabled)
            {
                firing = false;
                return;
            }
            if (on)
            {
                // The request must be repeated at least every RefreshTimeout (0.25 s), or Update
                // ends the stream.
                lastFireRequestTime = Time.time;
                // A zero direction keeps the previous aim rather than overwriting it with a
                // meaningless vector.
                if (worldAimDir.sqrMagnitude > 0.0001f)
                {
                    aimDirection = worldAimDir.normalized;
                }
                if (!firing && aimDirection.sqrMagnitude > 0.0001f)
                {
                    // The head starts out aimed where it has to be on the first frame of a stream.
                    neckAim = ClampAim(transform, aimDirection);
                }
            }
            // SetFiring(false) ends the stream at once; an explicit stop does not wait for the
            // timeout.
            firing = on;
        }

        // Called after the animator has written the skeleton, so the mouth and stream follow the bones.
        public void LateTick()
        {
            if (!Enabled)
            {
                // When the breath is switched off mid-stream, everything still running is shut
                // down once. Later calls return at once, because effectsLive is then false.
                if (effectsLive)
                {
                    ShutDownEffects();
                }
                return;
            }
            // Errors inside the tick are logged at most once per 10 s, so a failure that repeats
            // every frame does not flood the log.
            try
            {
                LateTickInner();
            }
            catch (Exception ex)
            {
                LogErrorThrottled("LateTick", ex);
            }
        }
        #endregion

        // --------------------------------------------------------------------------------------
        // Tunable values (stored in the flame tuning file, shown in the dev GUI)
        // --------------------------------------------------------------------------------------
        #region Tunables

        // Current defaults, and the older defaults that the tuning file migration replaces.
        private const float DefFireDamagePerSecond = 1400f;
        /// <summary>
        /// Each Old value is the default of an earlier tuning file. MigrateTuning replaces a loaded
        /// value only when it still equals that Old value, so values a player changed are kept.
        /// </summary>
        private const float OldFireDamagePerSecond = 400f;
        private const float DefBlastDamagePerSecond = 285f;
        private const float OldBlastDamagePerSecond = 0f;
        private const float DefBaseRange = 60f;
        private const float OldBaseRange = 26f;
        private const float DefConeHalfAngle = 30f;
        private const float OldConeHalfAngle = 9f;
        private const float DefAimLimitAngle = 120f;
        private const float OldAimLimitAngle = 65f;
        private const float DefAimDownLimit = 80f;
        private const float DefWorldDamagePerSecond = 300f;
        private const float DefFlameSize = 2f;
        private const float OldFlameSize = 0.85f;
        private const float DefFlameSpeed = 1.5f;
        private const float OldFlameSpeed = 0.4f;
        private const float DefFlameLifetime = 1.5f;
        private const float OldFlameLifetime = 0.55f;
        private const float DefInheritFlightSpeed = 1.33f;
        private const float OldInheritFlightSpeed = 1f;
        private const float DefFlameDensity = 2f;
        private const float OldFlameDensity = 1.5f;
        private const float DefMouthWidth = 0.9f;
        private const float DefJetSwell = 3f;
        /// <summary>
        /// The JetSwell default of tuning-file version 6. MigrateTuning resets it only for files at
        /// exactly that version.
        /// </summary>
        private const float JetSwellOfVersion6 = 4f;
        private const bool DefJetFocus = false;
        private const float DefJetTip = 0.4f;
        private const float DefFlameThickness = 1f;
        private const float DefMouthGlow = 1f;
        private const float DefMouthHeat = 1f;
        private const float DefCoreStrength = 1f;
        private const float DefCoreLength = 13f;
        private const float DefGroundFireSeconds = 10f;
        private const float OldGroundFireSeconds = 8f;
        private const float DefGroundFireSize = 1.6f;
        private const float DefGroundFireMax = 22f;
        private const float OldGroundFireMax = 16f;
        private const float DefGroundFireDamage = 60f;
        private const float DefGroundSmoke = 1.5f;
        private const float OldGroundSmoke = 1f;
        private const float DefColdSize = 0.8f;
        private const float DefColdSpeed = 1f;
        private const float DefColdLifetime = 1f;
        private const float DefMouthDistance = 1.55f;
        private const float DefMouthUp = -1.15f;
        private const float OldMouthDistance = 1.7f;
        private const float OldMouthUp = -0.9f;
        private const float DefLightIntensity = 2.5f;
        private const float DefLightRange = 20f;
        private const float DefSoundVolume = 0.8f;

        // Burning damage per second to every enemy in the cone.
        public static float fireDamagePerSecond = DefFireDamagePerSecond;

        // Extra instant (blunt) damage per second.
        public static float blastDamagePerSecond = DefBlastDamagePerSecond;
        // Reach of the damage cone, before the dragon's scale is applied.
        public static float baseRange = DefBaseRange;
        /// <summary>
        /// Half the opening angle of the damage cone, in degrees; the damage code clamps it to
        /// 1..80 before taking its tangent.
        /// </summary>
        public static float coneHalfAngle = DefConeHalfAngle;
        // The aim is clamped around the body's forward direction: at most aimLimitAngle to the side and
        // upward, aimDownLimit downward (degrees).
        public static float aimLimitAngle = DefAimLimitAngle;
        /// <summary>
        /// ClampAim clamps the side limit to 5..170 and also uses it, capped at 89, as the upward
        /// limit; the down limit is clamped to 5..89.
        /// </summary>
        public static float aimDownLimit = DefAimDownLimit;
        // The breath wrecks the world: trees come down, rock and ore break, the world's own buildings burn.
        public static bool damageWorldObjects = true;
        // Damage per second against world objects.
        public static float worldDamagePerSecond = DefWorldDamagePerSecond;

        // Also burn the pieces players built (the own base included).
        public static bool burnPlayerBuildings = false;
        // The dragon wrecks the world when it fires on its own too; near a player base it holds back unless
        // burnPlayerBuildings is on.
        public static bool aiDestroysWorld = true;

        // The ground burns where the stream lands.
        public static bool groundFire = true;
        /// <summary>
        /// Seconds a new patch burns. LightGroundAt treats anything below 1 as 1, and a value of 0
        /// or less turns ground fire off entirely.
        /// </summary>
        public static float groundFireSeconds = DefGroundFireSeconds;
        // Size of one patch, as a multiple of the vanilla burning-house fire.
        public static float groundFireSize = DefGroundFireSize;
        /// <summary>
        /// Cap on burning patches. LightGroundAt rounds it and clamps it to 1..40 (1..60 after the
        /// ShowBoost tripling); a value below 1 disables ground fire.
        /// </summary>
        public static float groundFireMax = DefGroundFireMax;
        // Burning damage per second to enemies that stand in a patch.
        public static float groundFireDamagePerSecond = DefGroundFireDamage;
        // Smoke over the burning ground (and a last puff when a patch goes out); 0 = none.
        public static float groundSmoke = DefGroundSmoke;
        // Rider: bends the stream from the mouth onto the point under the crosshair.
        public static bool aimAtCrosshair = true;

        // Which visual to use: 0 = automatic (Fader flames, else Moder's cold breath), 1 = Fader flames
        // only, 2 = cold breath only.
        public static int visualSource = SourceAuto;

        // Visual tuning, all relative to whichever source was loaded.
        public static float flameSize = DefFlameSize;    // Particle size multiplier
        public static float flameSpeed = DefFlameSpeed;  // Particle speed multiplier
        public static float flameLifetime = DefFlameLifetime;  // Particle lifetime multiplier
        public static float flameDensity = DefFlameDensity;  // Emission rate multiplier
        public static float mouthWidth = DefMouthWidth;   // Width of the jet at the mouth, in meters
        // Width of the jet 5 m from the mouth, in meters; 0 = the vanilla growth.
        public static float jetSwell = DefJetSwell;
        // Plume width multiplier, and the focused jet that replaces the plume and ends where it is aimed.
        public static float flameThickness = DefFlameThickness;
        /// <summary>
        /// jetFocus switches the jet systems to the focused shape and turns the pressure core off.
        /// jetTip is the focused jet's width at its end, as a part of its body width, clamped to
        /// 0.1..1.
        /// </summary>
        public static bool jetFocus = DefJetFocus;
        public static float jetTip = DefJetTip;
        /// <summary>
        /// mouthGlow scales the glow ball in the mouth (0..4, where a value of 0.01 or less stops
        /// its emission). mouthHeat whitens the start of the flame (0..3). coreStrength and
        /// coreLength drive the pressure core (0..3, and 3..40 m).
        /// </summary>
        public static float mouthGlow = DefMouthGlow;
        public static float mouthHeat = DefMouthHeat;
        public static float coreStrength = DefCoreStrength;
        public static float coreLength = DefCoreLength;
        public static float inheritFlightSpeed = DefInheritFlightSpeed;  // Share of the flight speed along the stream added to the flames

        // Names of the palettes ApplyPalette picks from, in index order.
        public static readonly string[] PaletteNames = new string[] { "Campfire", "Cultist", "Lava", "Frostfire", "Fader" };

        // Flame gradient A and B, start and end of the particle's life. A colour above 1 glows;
        // colorBrightness scales all four.
        private static readonly Color DefFlameAStart = new Color(2.0f, 1.22f, 0.0f, 1f);
        private static readonly Color DefFlameAEnd = new Color(0.25f, 0.16f, 0.0f, 1f);
        private static readonly Color DefFlameBStart = new Color(2.0f, 0.0f, 0.0f, 1f);
        private static readonly Color DefFlameBEnd = new Color(1.0f, 0.3f, 0f, 1f);
        /// <summary>
        /// The live colors, loaded from the tuning file or from a palette; SpawnPatch and
        /// ApplyColors read them.
        /// </summary>
        public static Color flameAStart = DefFlameAStart;
        public static Color flameAEnd = DefFlameAEnd;
        public static Color flameBStart = DefFlameBStart;
        public static Color flameBEnd = DefFlameBEnd;
        /// <summary>
        /// Multiplies the RGB of all four gradient colors. Sparks and recolored cold-breath systems
        /// use it capped at 1.
        /// </summary>
        public static float colorBrightness = 1.0f;
        private static readonly Color DefSparkColor = new Color(1.0f, 0.55f, 0.1f, 1f);
        public static Color sparkColor = DefSparkColor;

        public static float mouthDistance = DefMouthDistance;            // Meters from the head bone to the mouth, along the snout
        public static float mouthUp = DefMouthUp;                // Meters toward the top of the skull (negative = chin)
        /// <summary>
        /// Fine offsets in aim space (right, up and along the stream), in meters scaled with the
        /// dragon. ApplyAimSpaceOffsets skips the work when all three are 0.
        /// </summary>
        public static float offsetRight = 0f;
        public static float offsetUp = 0f;
        public static float offsetForward = 0f;
        public static float rotationPitch = 0f;          // Extra degrees, up positive
        public static float rotationYaw = 0f;            // Extra degrees, right positive
        public static float rotationRoll = 0f;           // Extra degrees, about the stream
        public static int axisMode = 0;                  // Which local axis of the vanilla effect is the stream (0 = detect)

        // Warm light at the mouth while breathing.
        public static bool lightEnabled = true;
        public static float lightIntensity = DefLightIntensity;
        public static float lightRange = DefLightRange;

        // Breath sounds.
        public static bool soundEnabled = true;
        public static float soundVolume = DefSoundVolume; // Multiplies the vanilla clips' own volume

        // Test control: with the dev GUI open, a stream of its own, so the effect can be tuned without
        // a target around.
        public static bool testStream = false;

        /// <summary>
        /// Prefix for every log line of the breath, so they can be filtered together.
        /// </summary>
        private const string LogTag = "[DragonLord][Breath] ";

        // Bumped whenever a slider changes; the next LateTick re-applies size and color to the clone.
        public static int tuningVersion = 0;
        /// <summary>
        /// The tuningVersion this instance last applied. -1 never matches, so the first live tick
        /// always applies the tuning.
        /// </summary>
        private int appliedTuningVersion = -1;

        /// <summary>
        /// Config entry point called by the plugin; the tuning lives in its own file, which
        /// BindTuning opens.
        /// </summary>
        public static void BindConfig(ConfigFile config)
        {
            BindTuning();
        }

        // Loads one of the PaletteNames into the flame and spark colors.
        public static void ApplyPalette(int index)
        {
            // Indexes follow PaletteNames. Index 0, and any number outside 1..4, loads the
            // built-in colors. Only the colors change; colorBrightness is left as it is.
            switch (index)
            {
                case 1:
                    flameAStart = new Color(3f, 0.08f, 0f, 1f);
                    flameAEnd = new Color(1f, 0.41f, 0f, 1f);
                    flameBStart = new Color(8f, 2.54f, 0f, 1f);
                    flameBEnd = new Color(0.75f, 0.5f, 0f, 1f);
                    sparkColor = DefSparkColor;
                    break;
                case 2:
                    flameAStart = new Color(3f, 0.99f, 0f, 1f);
                    flameAEnd = new Color(0.25f, 0.16f, 0f, 1f);
                    flameBStart = new Color(2f, 0.11f, 0f, 1f);
                    flameBEnd = new Color(0.61f, 0f, 0f, 1f);
                    sparkColor = new Color(1f, 0.35f, 0.05f, 1f);
                    break;
                case 3:
                    flameAStart = new Color(0.31f, 2.35f, 2.18f, 1f);
                    flameAEnd = new Color(0.55f, 0f, 1f, 1f);
                    flameBStart = new Color(1.22f, 0f, 2f, 1f);
                    flameBEnd = new Color(0.23f, 0f, 1f, 1f);
                    sparkColor = new Color(0.35f, 0.65f, 1f, 1f);
                    break;
                case 4:
                    flameAStart = new Color(0f, 1.5f, 0.47f, 1f);
                    flameAEnd = new Color(0.25f, 0.58f, 0.34f, 1f);
                    flameBStart = new Color(0f, 1.3f, 0.08f, 1f);
                    flameBEnd = new Color(0.44f, 0.01f, 0f, 1f);
                    sparkColor = new Color(0.25f, 1f, 0.35f, 1f);
                    break;
                default:
                    flameAStart = DefFlameAStart;
                    flameAEnd = DefFlameAEnd;
                    flameBStart = DefFlameBStart;
                    flameBEnd = DefFlameBEnd;
                    sparkColor = DefSparkColor;
                    break;
            }
            // Every live breath re-applies the colors on its next live tick. Ground patches
            // already burning keep the colors they were spawned with.
            tuningVersion++;
        }

        /// <summary>
        /// Puts every tunable back to its built-in value. Size, speed and lifetime are reset
        /// through ApplySourceDefaults for the source they were last tuned for, which also bumps
        /// tuningVersion so the clones pick up the change.
        /// </summary>
        public static void ResetTunables()
        {
            fireDamagePerSecond = DefFireDamagePerSecond;
            blastDamagePerSecond = DefBlastDamagePerSecond;
            baseRange = DefBaseRange;
            coneHalfAngle = DefConeHalfAngle;
            aimLimitAngle = DefAimLimitAngle;
            aimDownLimit = DefAimDownLimit;
            damageWorldObjects = true;
            worldDamagePerSecond = DefWorldDamagePerSecond;
            burnPlayerBuildings = false;
            aiDestroysWorld = true;
            groundFire = true;
            groundFireSeconds = DefGroundFireSeconds;
            groundFireSize = DefGroundFireSize;
            groundFireMax = DefGroundFireMax;
            groundFireDamagePerSecond = DefGroundFireDamage;
            groundSmoke = DefGroundSmoke;
            aimAtCrosshair = true;
            visualSource = SourceAuto;
            flameDensity = DefFlameDensity;
            mouthWidth = DefMouthWidth;
            jetSwell = DefJetSwell;
            jetFocus = DefJetFocus;
            jetTip = DefJetTip;
            flameThickness = DefFlameThickness;
            mouthGlow = DefMouthGlow;
            mouthHeat = DefMouthHeat;
            coreStrength = DefCoreStrength;
            coreLength = DefCoreLength;
            inheritFlightSpeed = DefInheritFlightSpeed;
            flameAStart = DefFlameAStart;
            flameAEnd = DefFlameAEnd;
            flameBStart = DefFlameBStart;
            flameBEnd = DefFlameBEnd;
            colorBrightness = 1f;
            sparkColor = DefSparkColor;
            mouthDistance = DefMouthDistance;
            mouthUp = DefMouthUp;
            offsetRight = 0f;
            offsetUp = 0f;
            offsetForward = 0f;
            rotationPitch = 0f;
            rotationYaw = 0f;
            rotationRoll = 0f;
            axisMode = 0;
            lightEnabled = true;
            lightIntensity = DefLightIntensity;
            lightRange = DefLightRange;
            soundEnabled = true;
            soundVolume = DefSoundVolume;
            ApplySourceDefaults(tunedForSource);
        }

        #endregion

        // --------------------------------------------------------------------------------------
        // Frame loop and stream pose
        // --------------------------------------------------------------------------------------
        #region Frame loop

        private void Update()
        {
            // With the breath off, requests and the test stream are dropped every frame.
            if (!Enabled)
            {
                firing = false;
                testActive = false;
                return;
            }
            // The request timeout: a rider who lets go without calling SetFiring(false) stops
            // firing 0.25 s after the last request.
            if (firing && Time.time - lastFireRequestTime > RefreshTimeout)
            {
                firing = false;
            }
            if (testStream)
            {
                // The test stream lives only while the dev GUI is open and a mount exists. Closing
                // the GUI also clears the static flag, so the test stream goes off for every
                // dragon.
                if (!DragonLordGUI.IsOpen || mount == null)
                {
                    testStream = false;
                    testActive = false;
                }
                else
                {
                    testActive = true;
                    // The test stream follows the mount's current aim direction each frame.
                    testAim = mount.GetAimDirection();
                }
            }
            else
            {
                testActive = false;
            }
        }

        // The direction the neck should turn to while the stream is on.
        public bool TryGetNeckAim(out Vector3 direction)
        {
            // The direction is written even when the result is false, so callers always get a
            // usable vector; after a stream ends, the last neck aim stays.
            direction = neckAim;
            return Enabled && poseValid && (firing || testActive);
        }

        /// <summary>
        /// Order matters: the pose must be computed before the visual, light and sound are placed
        /// from it, and the damage tick reads the same pose. When no stream is wanted and nothing
        /// is fading, it returns at once, so an idle dragon costs almost nothing.
        /// </summary>
        private void LateTickInner()
        {
            bool wantFire = firing || testActive;
            if (!wantFire && !effectsLive)
            {
                return;
            }
            // EnsureReady runs only on live ticks; it also retries a missing visual or sound
            // prefab.
            EnsureReady();
            // Slider changes bump the static tuningVersion, and each instance applies them once,
            // on its next live tick.
            if (appliedTuningVersion != tuningVersion)
            {
                ApplyAllTuning();
                appliedTuningVersion = tuningVersion;
            }
            if (wantFire)
            {
                ComputeStreamPose();
            }
            else if (poseValid)
            {
                // After the stream has ended, the origin keeps following the mouth along the last
                // stream direction, so the fading flames, the light and the sounds stay with the
                // head.
                streamOrigin = ApplyAimSpaceOffsets(ComputeBaseMouth(), streamDir);
            }
            // Logs the stream's start and end. It must run after the pose, so the start line shows
            // the real origin and direction.
            UpdateBurstLog(wantFire);
            UpdateVisual(wantFire);
            UpdateLight(wantFire);
            UpdateAudio(wantFire);
            // Only a real stream deals damage and lights harmful ground fires; the test stream
            // lights harmless patches only.
            if (firing)
            {
                TickDamage();
            }
            else
            {
                // Resetting the cadence makes the next stream's first damage tick happen on its
                // first frame.
                ResetDamageCadence();
                if (testActive)
                {
                    TickTestGroundFire();
                }
            }
            // Ground fires keep burning, flickering and hurting after the stream ends, so they are
            // updated on every live tick.
            UpdateGroundFire(Time.time);
            // Decides whether the next LateTick does any work: once all four parts are idle,
            // ticking stops until a new request arrives.
            effectsLive = VisualActive || LightActive || AudioActive || GroundFireActive;
        }

        /// <summary>
        /// Stops everything at once when the breath is disabled. Ground fires are released to fade
        /// on their own instead of being tracked.
        /// </summary>
        private void ShutDownEffects()
        {
            try
            {
                StopVisualNow();
                StopLightNow();
                StopAudioNow();
                ReleaseGroundFire();
            }
            catch (Exception ex)
            {
                LogErrorThrottled("ShutDownEffects", ex);
            }
            // These flags are cleared even if one of the stops above threw, so a disabled breath
            // does not keep retrying.
            firing = false;
            testActive = false;
            effectsLive = false;
            burstActive = false;
            ResetDamageCadence();
            ShowBoost = false;
            SuppressWorldDamage = false;
        }

        /// <summary>
        /// The visual, light and audio are destroyed at once. Ground fires are handed off to burn
        /// out on their own and are destroyed by a timer.
        /// </summary>
        private void OnDestroy()
        {
            DestroyVisual();
            DestroyLight();
            DestroyAudio();
            try
            {
                ReleaseGroundFire();
            }
            catch (Exception ex)
            {
                Debug.LogWarning(LogTag + "releasing the ground fires failed: " + ex.Message);
            }
            mount = null;
            // Every destroyed breath saves the shared tuning, but SaveTuning touches the file only
            // when some value differs from its config entry.
            SaveTuning();
        }

        /// <summary>
        /// World scale of the dragon's Visual transform (its x component), clamped to 0.2..6.
        /// Ranges, mouth offsets, flame sizes and ground patches all multiply by it.
        /// </summary>
        private float DragonScale()
        {
            if (visualTransform == null)
            {
                return 1f;
            }
            return Mathf.Clamp(visualTransform.lossyScale.x, 0.2f, 6f);
        }

        // The mouth from the head bone (or the jaw, or a spot in front of the body as a last resort).
        private Vector3 ComputeBaseMouth()
        {
            // The head bone comes first: the mouth sits mouthDistance meters along its up axis and
            // mouthUp meters along its right axis, both scaled. Example: at scale 2 with the
            // defaults, the mouth is 3.1 m along head.up and -2.3 m along head.right.
            float scale = DragonScale();
            if (mount != null)
            {
                Transform head = mount.headBone;
                if (head != null)
                {
                    return head.position + (head.up * mouthDistance + head.right * mouthUp) * scale;
                }
                Transform jaw = mount.jawBone;
                if (jaw != null)
                {
                    // Without a head bone, the jaw bone's position is used as it is, with no
                    // offset and no scale.
                    return jaw.position;
                }
            }
            Transform body = transform;
            // Last resort when there are no bones: 4 m ahead of and 3 m above the body's pivot,
            // scaled with the dragon.
            return body.position + (body.forward * 4f + body.up * 3f) * scale;
        }

        /// <summary>
        /// Adds offsetRight, offsetUp and offsetForward in a frame that looks along aim and keeps
        /// the body's up as its up.
        /// </summary>
        private Vector3 ApplyAimSpaceOffsets(Vector3 mouth, Vector3 aim)
        {
            if (offsetRight == 0f && offsetUp == 0f && offsetForward == 0f)
            {
                return mouth;
            }
            float scale = DragonScale();
            Quaternion aimSpace = Quaternion.LookRotation(aim, transform.up);
            // The offsets scale with the dragon, like the mouth position. Example: offsetUp 0.5 at
            // scale 2 moves the origin 1 m above the stream line.
            return mouth + aimSpace * new Vector3(offsetRight * scale, offsetUp * scale, offsetForward * scale);
        }

        /// <summary>
        /// Builds the pose in this order: the requested aim, the optional bend onto the crosshair,
        /// the clamp to the body's aim limits (which is where the neck turns), the limit to the
        /// snout's direction, and finally the origin with the aim-space offsets along that final
        /// direction.
        /// </summary>
        private void ComputeStreamPose()
        {
            // A real stream uses the rider's or the AI's aim; testAim is used only for the test
            // stream.
            Vector3 aim = firing ? aimDirection : testAim;
            if (aim.sqrMagnitude < 0.0001f)
            {
                aim = transform.forward;
            }
            aim.Normalize();
            Vector3 mouth = ComputeBaseMouth();
            // The crosshair bend applies only to a real stream aimed by the rider, never to the AI
            // or the test stream.
            if (firing && aimAtCrosshair && mount != null && mount.RiderAims)
            {
                aim = ConvergeOnCrosshair(mouth, aim);
            }
            // neckAim is what TryGetNeckAim hands to the neck; the stream itself can lag behind it
            // until the head has turned.
            neckAim = ClampAim(transform, aim);
            // While the head is still turning, the fire leaves along the snout instead of jumping
            // straight to the aim.
            streamDir = LimitToSnout(neckAim);
            streamOrigin = ApplyAimSpaceOffsets(mouth, streamDir);
            poseValid = true;
        }

        // The fire follows the snout: at most MaxOffSnout degrees away from the head's direction.
        private Vector3 LimitToSnout(Vector3 wanted)
        {
            // Without a head bone, or with a near-zero snout axis, the wanted direction passes
            // unchanged.
            Transform head = mount != null ? mount.headBone : null;
            if (head == null)
            {
                return wanted;
            }
            Vector3 snout = head.up;
            if (snout.sqrMagnitude < 0.25f)
            {
                return wanted;
            }
            // Example: a wanted direction 30 degrees off the snout is turned toward it only as far
            // as 12 degrees off the snout; one that is 8 degrees off passes unchanged.
            if (Vector3.Angle(snout, wanted) <= MaxOffSnout)
            {
                return wanted;
            }
            Vector3 limited = Vector3.RotateTowards(snout.normalized, wanted, MaxOffSnout * Mathf.Deg2Rad, 0f);
            // RotateTowards with a magnitude change of 0 keeps the snout vector's length, so the
            // result is normalized; a near-zero result falls back to the wanted direction.
            return limited.sqrMagnitude > 0.0001f ? limited.normalized : wanted;
        }

        // Re-aims the stream from the mouth at what lies under the crosshair.
        private Vector3 ConvergeOnCrosshair(Vector3 mouth, Vector3 viewForward)
        {
            // Without a camera, the view direction is returned unchanged.
            GameCamera cam = GameCamera.instance;
            if (cam == null)
            {
                return viewForward;
            }
            Vector3 camPos = cam.transform.position;
            // Depth of the mouth along the view direction. The ray starts at that depth on the
            // camera's line, so hits between the camera and the mouth's depth do not count; a
            // negative depth starts the ray at the camera.
            float along = Vector3.Dot(mouth - camPos, viewForward);
            Vector3 rayStart = camPos + viewForward * Mathf.Max(0f, along);
            // Hits on characters count here too, since AimMask includes the character layers, so
            // the stream converges on a creature under the crosshair. Results beyond the buffer's
            // 48 entries are dropped.
            int hits = Physics.RaycastNonAlloc(rayStart, viewForward, rayBuffer, 100f, AimMask, QueryTriggerInteraction.Ignore);
            // With no hit, the stream aims at the point 100 m along the view ray.
            float nearest = 100f;
            Player player = Player.m_localPlayer;
            Transform playerRoot = player != null ? player.transform : null;
            Transform self = transform;
            for (int i = 0; i < hits; i++)
            {
                float distance = rayBuffer[i].distance;
                if (distance >= nearest)
                {
                    continue;
                }
                Transform hitTransform = rayBuffer[i].collider.transform;
                // Skips colliders of the dragon and of the local player, which lie on the ray
                // close to the camera.
                if (hitTransform.IsChildOf(self) || (playerRoot != null && hitTransform.IsChildOf(playerRoot)))
                {
                    continue;
                }
                nearest = distance;
            }
            Vector3 toPoint = rayStart + viewForward * nearest - mouth;
            float length = toPoint.magnitude;
            // A point less than 6 m from the mouth would bend the stream sharply, so the view
            // direction is kept instead.
            if (length < 6f)
            {
                return viewForward;
            }
            Vector3 dir = toPoint / length;
            // A point more than 60 degrees off the view direction (dot below 0.5) is rejected in
            // the same way.
            if (Vector3.Dot(dir, viewForward) < 0.5f)
            {
                return viewForward;
            }
            return dir;
        }

        // Clamps a world direction into the allowed yaw/pitch range around the body's forward direction.
        internal static Vector3 ClampAim(Transform body, Vector3 dir)
        {
            // Works in the body's frame: yaw is the angle to the side of forward, pitch the angle
            // above the horizontal plane. Example: with the defaults, a direction 150 degrees to
            // the right is clamped to 120, and one 85 degrees below is clamped to 80 below.
            Vector3 forward = body.forward;
            Vector3 up = body.up;
            Vector3 right = body.right;
            float x = Vector3.Dot(dir, right);
            float y = Vector3.Dot(dir, up);
            float z = Vector3.Dot(dir, forward);
            float yaw = Mathf.Atan2(x, z) * Mathf.Rad2Deg;
            float pitch = Mathf.Asin(Mathf.Clamp(y, -1f, 1f)) * Mathf.Rad2Deg;
            // The side limit also caps the upward pitch, never above 89 degrees, so the clamped
            // direction cannot flip over the top.
            float limit = Mathf.Clamp(aimLimitAngle, 5f, 170f);
            float clampedYaw = Mathf.Clamp(yaw, -limit, limit);
            float clampedPitch = Mathf.Clamp(pitch, -Mathf.Clamp(aimDownLimit, 5f, 89f), Mathf.Min(limit, 89f));
            // A direction already within the limits is returned as it is rather than rebuilt, so
            // it keeps its exact value.
            if (clampedYaw == yaw && clampedPitch == pitch)
            {
                return dir;
            }
            // Rebuilds the direction on the unit sphere from the clamped angles around the body's
            // axes; a degenerate result falls back to forward.
            float cosPitch = Mathf.Cos(clampedPitch * Mathf.Deg2Rad);
            Vector3 result = forward * (cosPitch * Mathf.Cos(clampedYaw * Mathf.Deg2Rad))
                + right * (cosPitch * Mathf.Sin(clampedYaw * Mathf.Deg2Rad))
                + up * Mathf.Sin(clampedPitch * Mathf.Deg2Rad);
            return result.sqrMagnitude > 1e-06f ? result.normalized : forward;
        }

        /// <summary>
        /// Scratch buffers for physics queries, allocated once in EnsureReady. Every raycast of
        /// this instance reuses rayBuffer, so no caller may keep its results across another
        /// raycast.
        /// </summary>
        private RaycastHit[] rayBuffer;
        private Collider[] overlapBuffer;
        private bool buffersReady;
        /// <summary>
        /// Layer masks computed once for all instances. AimMask adds the character layers so the
        /// crosshair can land on creatures; LosMask is terrain and solid geometry, for line of
        /// sight and stream reach; WorldMask includes the small props that can be destroyed.
        /// </summary>
        private static int cachedAimMask;
        private static int cachedLosMask;
        private static int cachedWorldMask;
        private static bool masksReady;

        /// <summary>
        /// The masks are built lazily, on the first access by any instance.
        /// </summary>
        private static void EnsureMasks()
        {
            if (masksReady)
            {
                return;
            }
            cachedLosMask = LayerMask.GetMask(new string[] { "Default", "static_solid", "terrain", "piece", "vehicle" });
            cachedAimMask = LayerMask.GetMask(new string[] { "Default", "static_solid", "terrain", "piece", "vehicle", "character", "character_net" });
            cachedWorldMask = LayerMask.GetMask(new string[] { "Default", "static_solid", "Default_small", "piece" });
            masksReady = true;
        }

        private static int AimMask
        {
            get
            {
                EnsureMasks();
                return cachedAimMask;
            }
        }

        private static int LosMask
        {
            get
            {
                EnsureMasks();
                return cachedLosMask;
            }
        }

        private static int WorldMask
        {
            get
            {
                EnsureMasks();
                return cachedWorldMask;
            }
        }

        /// <summary>
        /// Buffers are allocated once per instance. The visual and the sound prefabs are checked on
        /// every call, because they can be missing at first and appear later.
        /// </summary>
        private void EnsureReady()
        {
            if (!buffersReady)
            {
                rayBuffer = new RaycastHit[48];
                overlapBuffer = new Collider[96];
                reusableHit = new HitData();
                seenObjects = new int[SeenObjectCapacity];
                burstTargets = new int[BurstTargetCapacity];
                EnsureMasks();
                buffersReady = true;
            }
            EnsureVisual();
            EnsureAudioPrefabs();
        }

        /// <summary>
        /// Shared by every error site of this instance: after one error, any error from any site
        /// within 10 s of unscaled time is dropped.
        /// </summary>
        private void LogErrorThrottled(string where, Exception ex)
        {
            if (Time.unscaledTime - lastErrorLogTime < 10f)
            {
                return;
            }
            lastErrorLogTime = Time.unscaledTime;
            Debug.LogError(LogTag + where + " failed (further errors are throttled to one per 10 s): " + (ex != null ? ex.ToString() : null));
        }
        #endregion

        // --------------------------------------------------------------------------------------
        // Damage
        // --------------------------------------------------------------------------------------
        #region Damage

        private const float TickInterval = 0.25f;
        /// <summary>
        /// Up to 64 world objects are remembered per world tick; MarkSeen refuses any beyond that.
        /// </summary>
        private const int SeenObjectCapacity = 64;
        /// <summary>
        /// One HitData object is reused for every hit. PrepareHit resets it before each use, so no
        /// value from one hit carries over to the next.
        /// </summary>
        private HitData reusableHit;
        /// <summary>
        /// Instance ids already damaged during the current world tick; seenCount is the used length
        /// and is reset at each tick.
        /// </summary>
        private int[] seenObjects;
        private int seenCount;
        /// <summary>
        /// Damage ticks every TickInterval while firing; lastTickTime lets the damage scale with
        /// the real time since the previous tick.
        /// </summary>
        private float nextTickTime;
        private float lastTickTime;
        /// <summary>
        /// False between streams, so the first TickDamage of a stream ticks at once.
        /// </summary>
        private bool damageRunning;

        // Per-stream statistics for the log.
        private const int BurstTargetCapacity = 16;
        /// <summary>
        /// The burst fields describe one stream for the start and end log lines; they are reset
        /// when a stream starts.
        /// </summary>
        private bool burstActive;
        private float burstStartTime;
        private int burstTicks;
        private int burstCandidates;
        private int burstBlocked;
        private int burstHits;
        private int burstWorldHits;
        /// <summary>
        /// Distinct target ids hit during this stream, at most 16. Later distinct targets are still
        /// damaged but not counted.
        /// </summary>
        private int[] burstTargets;
        private int burstTargetCount;

        // World objects are damaged every other tick.
        private const float WorldTickInterval = 0.5f;
        /// <summary>
        /// Flips on every damage tick, so world objects are damaged on every other tick; their
        /// per-tick amount uses WorldTickInterval to match.
        /// </summary>
        private bool worldTick;
        /// <summary>
        /// The AI's check for a nearby player base runs at most every 0.5 s; nearPlayerBase keeps
        /// its answer in between.
        /// </summary>
        private float nextBaseCheck;
        private bool nearPlayerBase;

        /// <summary>
        /// Rock tuning: pickaxe damage is twice the world amount, a non-rock breakable takes a 4 m
        /// hit radius, and the capsule around the jet is 1.5 m wider than the visible flame.
        /// </summary>
        private const float RockFactor = 2f;
        private const float RockBite = 4f;
        private const float RockMargin = 1.5f;
        /// <summary>
        /// Static and shared by all instances; each entry is cleared right after use.
        /// </summary>
        private static Collider[] rockBuffer;
        /// <summary>
        /// Ids damaged in the current rock pass: collider ids for rocks, object ids for other
        /// breakables.
        /// </summary>
        private readonly HashSet<int> rockSeen = new HashSet<int>();

        /// <summary>
        /// Starts or ends the statistics for one stream. The start line says who fires, how far the
        /// aim limits held back the requested aim and how far the snout still lags; it works these
        /// out from the angles between the requested aim, neckAim and streamDir.
        /// </summary>
        private void UpdateBurstLog(bool wantFire)
        {
            if (wantFire && !burstActive)
            {
                burstActive = true;
                burstStartTime = Time.time;
                burstTicks = 0;
                burstCandidates = 0;
                burstBlocked = 0;
                burstHits = 0;
                burstWorldHits = 0;
                burstTargetCount = 0;
                // Who is firing: the rider when the mount reports rider aiming, the AI otherwise,
                // and test for the dev GUI stream.
                string who = firing ? (mount != null && mount.RiderAims ? "rider" : "AI") : "test";
                Vector3 requested = firing ? aimDirection : testAim;
                float offBody = Vector3.Angle(transform.forward, requested);
                // A held-back angle above 3 degrees means ClampAim changed the aim; a short-of
                // angle above 3 degrees means LimitToSnout did.
                float heldBack = Vector3.Angle(requested, neckAim);
                float shortOf = Vector3.Angle(neckAim, streamDir);
                Debug.Log(LogTag + "stream ON (" + who + "): origin " + FormatVector(streamOrigin) + " dir " + FormatVector(streamDir)
                    + ", requested aim " + offBody.ToString("F0") + " deg off the body"
                    + (heldBack > 3f ? " (held back " + heldBack.ToString("F0") + " deg by the aim limits: " + aimLimitAngle.ToString("F0") + " side/up, " + aimDownLimit.ToString("F0") + " down)" : "")
                    + (shortOf > 3f ? " (the head is still " + shortOf.ToString("F0") + " deg short of it: the fire follows the snout)" : "")
                    + ", range " + Range.ToString("F1") + " m, fire " + fireDamagePerSecond.ToString("F0") + "/s, visual "
                    + (visualOk ? (builtSource == SourceFader ? "Fader flames" : "cold breath") : "none"));
            }
            else if (!wantFire && burstActive)
            {
                burstActive = false;
                Debug.Log(LogTag + "stream OFF after " + (Time.time - burstStartTime).ToString("F1") + " s: " + burstTicks + " damage ticks, "
                    + burstCandidates + " enemy sightings in the cone, " + burstBlocked + " blocked by terrain/walls, "
                    + burstHits + " hits on " + burstTargetCount + " distinct target(s)"
                    + (burstWorldHits > 0 ? ", " + burstWorldHits + " world-object hits" : ""));
            }
        }

        /// <summary>
        /// Adds an id to the stream's distinct targets unless it is already there or all 16 slots
        /// are full.
        /// </summary>
        private void RecordTarget(int id)
        {
            for (int i = 0; i < burstTargetCount; i++)
            {
                if (burstTargets[i] == id)
                {
                    return;
                }
            }
            if (burstTargetCount < burstTargets.Length)
            {
                burstTargets[burstTargetCount++] = id;
            }
        }

        /// <summary>
        /// Runs every frame of a real stream but acts only every 0.25 s. Each tick damages enemies
        /// in the cone, damages world objects on every other tick, and lights ground fire where the
        /// stream lands.
        /// </summary>
        private void TickDamage()
        {
            float now = Time.time;
            if (!damageRunning)
            {
                damageRunning = true;
                nextTickTime = now;
                // The first tick of a stream sees dt = TickInterval, as if one tick had just
                // passed.
                lastTickTime = now - TickInterval;
            }
            if (now < nextTickTime)
            {
                return;
            }
            nextTickTime = now + TickInterval;
            // Damage scales with the real time since the last tick, kept within 0.125..0.5 s.
            // Example: the default 1400 fire/s over a normal 0.25 s tick gives 350 fire; after a
            // 0.8 s hitch, dt is 0.5 and the tick deals 700.
            float dt = Mathf.Clamp(now - lastTickTime, 0.125f, 0.5f);
            lastTickTime = now;
            // The cadence advances before the pose check, so a tick without a pose is skipped, not
            // deferred.
            if (!poseValid)
            {
                return;
            }
            burstTicks++;
            float fire = Mathf.Max(0f, fireDamagePerSecond) * dt;
            float blast = Mathf.Max(0f, blastDamagePerSecond) * dt;
            Character self = mount != null ? mount.DragonCharacter : null;
            Character attacker = self;
            Player rider = Player.m_localPlayer;
            // A stream aimed by the rider is credited to the local player, so its hits count as
            // that player's; an AI stream is credited to the dragon itself.
            bool riderFire = mount != null && mount.RiderAims && rider != null;
            if (riderFire)
            {
                attacker = rider;
            }
            // The hit type follows the credited attacker: a player hit when the rider fires, an
            // enemy hit for the dragon's own AI.
            HitData.HitType hitType = attacker is Player ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit;
            Vector3 origin = streamOrigin;
            Vector3 dir = streamDir;
            float range = Range;
            // Tangent of the cone's half angle, with the angle clamped to 1..80 degrees. Example:
            // 30 degrees gives about 0.577, so 20 m out the cone reaches about 11.5 m to either
            // side of its axis.
            float tanHalf = Mathf.Tan(Mathf.Clamp(coneHalfAngle, 1f, 80f) * Mathf.Deg2Rad);
            if (fire > 0f || blast > 0f)
            {
                DamageCharacters(origin, dir, range, tanHalf, fire, blast, self, attacker, hitType);
            }
            // Toggled on every tick, even when world damage is not allowed, so the rhythm stays
            // even.
            worldTick = !worldTick;
            if (worldTick && !SuppressWorldDamage && WorldDamageAllowed(riderFire, origin, dir, range))
            {
                // Half a second's worth of world damage per world tick. Example: 300/s gives 150
                // per world tick.
                DamageWorldObjects(origin, dir, range, tanHalf, Mathf.Max(0f, worldDamagePerSecond) * WorldTickInterval, self);
            }
            // Ground fire is lit on every tick, even when there is nothing to damage.
            TickGroundFire(origin, dir, range, tanHalf, false);
        }

        /// <summary>
        /// With world damage on, a rider can always wreck the world. The AI also needs
        /// aiDestroysWorld, and unless burnPlayerBuildings is on, it holds back near a player base.
        /// </summary>
        private bool WorldDamageAllowed(bool riderFire, Vector3 origin, Vector3 dir, float range)
        {
            if (!damageWorldObjects || worldDamagePerSecond <= 0f)
            {
                return false;
            }
            if (riderFire)
            {
                return true;
            }
            if (!aiDestroysWorld)
            {
                return false;
            }
            if (burnPlayerBuildings)
            {
                return true;
            }
            float now = Time.time;
            if (now >= nextBaseCheck)
            {
                nextBaseCheck = now + 0.5f;
                // Probes a point 60% of the way along the stream, with a radius of half the range
                // plus 12 m. Example: a 60 m range checks 36 m out with a 42 m radius.
                nearPlayerBase = EffectArea.IsPointInsideArea(origin + dir * (range * 0.6f), EffectArea.Type.PlayerBase, range * 0.5f + 12f) != null;
            }
            return !nearPlayerBase;
        }

        /// <summary>
        /// The next TickDamage then starts a fresh cadence at once.
        /// </summary>
        private void ResetDamageCadence()
        {
            damageRunning = false;
        }

        /// <summary>
        /// Goes through every character the game tracks, cheapest test first: a rough distance
        /// test, the target filter, the cone test, then a line-of-sight check.
        /// </summary>
        private void DamageCharacters(Vector3 origin, Vector3 dir, float range, float tanHalf, float fire, float blast, Character self, Character attacker, HitData.HitType hitType)
        {
            List<Character> all = Character.GetAllCharacters();
            // Rough cut on pivot distance, with 14 m of slack for large creatures, before the
            // exact cone test.
            float reachSq = (range + 14f) * (range + 14f);
            for (int i = 0; i < all.Count; i++)
            {
                Character c = all[i];
                if (c == null || c == self)
                {
                    continue;
                }
                if ((c.transform.position - origin).sqrMagnitude > reachSq)
                {
                    continue;
                }
                if (!IsFireTarget(self, c))
                {
                    continue;
                }
                Vector3 center = c.GetCenterPoint();
                // The body radius widens the cone test. It is kept within 0.4..6 m, so tiny
                // colliders do not slip through and huge ones do not catch everything.
                float radius = Mathf.Clamp(c.GetRadius(), 0.4f, 6f);
                if (!InCone(origin, dir, range, tanHalf, center, radius))
                {
                    continue;
                }
                burstCandidates++;
                // Two rays, one to the centre and one to the top point. A target counts as blocked
                // only when both are blocked, so a creature half hidden behind a rock is still
                // hit.
                if (!LineClear(origin, center, c.transform) && !LineClear(origin, c.GetTopPoint(), c.transform))
                {
                    burstBlocked++;
                    continue;
                }
                PrepareHit(attacker, hitType);
                reusableHit.m_damage.m_fire = fire;
                reusableHit.m_damage.m_blunt = blast;
                // With blast damage the hit staggers at a quarter of the usual multiplier; burning
                // alone never staggers.
                reusableHit.m_staggerMultiplier = blast > 0f ? 0.25f : 0f;
                reusableHit.m_point = center;
                Vector3 toTarget = center - origin;
                // Direction from the mouth to the target; a target inside the mouth gets the
                // stream direction instead.
                reusableHit.m_dir = toTarget.sqrMagnitude > 0.0001f ? toTarget.normalized : dir;
                c.Damage(reusableHit);
                burstHits++;
                RecordTarget(c.GetInstanceID());
                // The first hit of each stream is logged once, with its distance and per-tick
                // damage.
                if (burstHits == 1)
                {
                    Debug.Log(LogTag + "first hit of this stream: " + c.m_name + " at " + toTarget.magnitude.ToString("F1") + " m, "
                        + fire.ToString("F0") + " fire per tick, attacker " + (attacker is Player ? "rider" : attacker != null ? "dragon" : "none"));
                }
            }
        }

        /// <summary>
        /// Never players, dead, tamed or skipped characters, nor anything of the player faction.
        /// When the dragon's character is known, the game's own enemy test decides the rest;
        /// without it, every other character qualifies.
        /// </summary>
        private static bool IsFireTarget(Character self, Character c)
        {
            if (c.IsPlayer() || c.IsDead() || c.IsTamed() || c.m_aiSkipTarget)
            {
                return false;
            }
            if (c.GetFaction() == Character.Faction.Players)
            {
                return false;
            }
            if (self != null)
            {
                return BaseAI.IsEnemy(self, c);
            }
            return true;
        }

        /// <summary>
        /// A cone with a rounded edge: a sphere of the given radius counts as inside when its
        /// centre lies within radius of the cone's surface, and the cone is cut off at range plus
        /// radius. Example: along = 20 m, tanHalf 0.577 and radius 1 allow a sideways distance of
        /// up to 12.5 m.
        /// </summary>
        private static bool InCone(Vector3 origin, Vector3 dir, float range, float tanHalf, Vector3 point, float radius)
        {
            Vector3 toPoint = point - origin;
            float along = Vector3.Dot(toPoint, dir);
            if (along < -radius || along > range + radius)
            {
                return false;
            }
            float sideSq = toPoint.sqrMagnitude - along * along;
            // Points slightly behind the apex (along negative, down to -radius) get a width of
            // just the radius.
            float allowed = Mathf.Max(along, 0f) * tanHalf + radius;
            return sideSq <= allowed * allowed;
        }

        /// <summary>
        /// True when nothing on LosMask lies between the two points except the dragon's own
        /// colliders or the target's. A distance under 0.5 m always counts as clear.
        /// </summary>
        private bool LineClear(Vector3 from, Vector3 to, Transform target)
        {
            Vector3 delta = to - from;
            float distance = delta.magnitude;
            if (distance < 0.5f)
            {
                return true;
            }
            // Fills the shared rayBuffer. Any hit that is not part of the dragon or the target
            // blocks the line, whatever its distance.
            int hits = Physics.RaycastNonAlloc(from, delta / distance, rayBuffer, distance, LosMask, QueryTriggerInteraction.Ignore);
            Transform self = transform;
            for (int i = 0; i < hits; i++)
            {
                Transform hitTransform = rayBuffer[i].collider.transform;
                if (!hitTransform.IsChildOf(self) && !hitTransform.IsChildOf(target))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Resets every field the damage code writes, so each hit starts from the same state: not
        /// blockable, not dodgeable, ranged. The caller fills in the damage, point and direction.
        /// </summary>
        private void PrepareHit(Character attacker, HitData.HitType hitType)
        {
            HitData hit = reusableHit;
            hit.m_damage = new HitData.DamageTypes();
            hit.m_dodgeable = false;
            hit.m_blockable = false;
            hit.m_ranged = true;
            hit.m_ignorePVP = true;
            hit.m_toolTier = 0;
            hit.m_pushForce = 0f;
            hit.m_backstabBonus = 1f;
            hit.m_staggerMultiplier = 1f;
            hit.m_point = Vector3.zero;
            hit.m_dir = Vector3.zero;
            hit.m_statusEffectHash = 0;
            hit.m_itemWorldLevel = 0;
            hit.m_hitType = hitType;
            hit.m_weakSpot = -1;
            hit.m_hitCollider = null;
            hit.m_radius = 0f;
            hit.SetAttacker(attacker);
        }

        /// <summary>
        /// Radius of the capsule that catches rock around the visible jet: half the focused jet's
        /// body width, or 3.5 m for the plume, plus RockMargin, and never under 3 m. Example: the
        /// plume gives 5 m.
        /// </summary>
        private float JetRockRadius()
        {
            return Mathf.Max(3f, (jetFocus ? focusBody * 0.5f : 3.5f) + RockMargin);
        }

        // Rock, ore and other non-tree destructibles along the visible jet.
        private void DamageRockAlongJet(Vector3 origin, Vector3 dir, float range, float amount, Character self)
        {
            if (rockBuffer == null)
            {
                rockBuffer = new Collider[256];
            }
            // The capsule ends 3 m past the first solid hit along the stream, and never beyond
            // range, so rocks behind the rock the stream hits stay whole.
            float reach = Mathf.Min(range, StreamReach(range) + 3f);
            int count = Physics.OverlapCapsuleNonAlloc(origin, origin + dir * reach, JetRockRadius(), rockBuffer, WorldMask, QueryTriggerInteraction.Ignore);
            rockSeen.Clear();
            Vector3 flatDir = new Vector3(dir.x, 0f, dir.z);
            flatDir = flatDir.sqrMagnitude > 0.0001f ? flatDir.normalized : transform.forward;
            Transform body = transform;
            for (int i = 0; i < count; i++)
            {
                Collider col = rockBuffer[i];
                // Each slot is cleared after use, so the buffer keeps no stale references between
                // calls.
                rockBuffer[i] = null;
                if (col == null || col.transform.IsChildOf(body))
                {
                    continue;
                }
                IDestructible destructible = col.GetComponentInParent<IDestructible>();
                MonoBehaviour behaviour = destructible as MonoBehaviour;
                // Characters are left to DamageCharacters.
                if (destructible == null || behaviour == null || destructible is Character)
                {
                    continue;
                }
                // This pass takes only mine rocks and non-tree destructibles; trees, buildings and
                // other objects are left to the cone pass.
                bool rock = destructible is MineRock || destructible is MineRock5;
                bool breakable = !rock && destructible is Destructible && destructible.GetDestructibleType() != DestructibleType.Tree;
                if (!rock && !breakable)
                {
                    continue;
                }
                // Rocks are counted per collider, so a rock made of several colliders can take
                // several hits in one pass; other breakables are hit once per object.
                if (!rockSeen.Add(rock ? col.GetInstanceID() : behaviour.gameObject.GetInstanceID()))
                {
                    continue;
                }
                // With burnPlayerBuildings off, anything under a piece placed by a player is
                // skipped.
                if (!burnPlayerBuildings)
                {
                    Piece piece = behaviour.GetComponentInParent<Piece>();
                    if (piece != null && piece.IsPlacedByPlayer())
                    {
                        continue;
                    }
                }
                // The hit point is the spot on the collider's bounds nearest the stream axis, at
                // the depth of the bounds' centre.
                Bounds bounds = col.bounds;
                float along = Mathf.Clamp(Vector3.Dot(bounds.center - origin, dir), 0f, reach);
                Vector3 point = bounds.ClosestPoint(origin + dir * along);
                PrepareHit(self, HitData.HitType.CinderFire);
                HitData hit = reusableHit;
                // Pickaxe damage is twice the world amount. Example: 150 per world tick deals 300
                // pickaxe damage.
                hit.m_damage.m_pickaxe = amount * RockFactor;
                if (breakable)
                {
                    hit.m_damage.m_fire = amount;
                    hit.m_damage.m_chop = amount;
                    hit.m_radius = RockBite;
                    // Breakables also take fire and chop, and are marked seen, so the cone pass
                    // that follows does not hit them a second time in the same tick.
                    MarkSeen(behaviour.gameObject.GetInstanceID());
                }
                hit.m_toolTier = 100;
                hit.m_itemWorldLevel = (byte)Mathf.Clamp(Game.m_worldLevel, 0, 255);
                hit.m_point = point;
                hit.m_dir = flatDir;
                hit.m_hitCollider = col;
                destructible.Damage(hit);
                burstWorldHits++;
            }
        }

        // Distance along the stream to the first solid thing (or the water surface).
        private float StreamReach(float range)
        {
            // Starts at the full range and shortens to the nearest hit that is neither the dragon
            // nor the local player; for a downward stream over water, the water surface can
            // shorten it further.
            float reach = range;
            int hits = Physics.RaycastNonAlloc(streamOrigin, streamDir, rayBuffer, range, LosMask, QueryTriggerInteraction.Ignore);
            Transform body = transform;
            Player player = Player.m_localPlayer;
            Transform playerRoot = player != null ? player.transform : null;
            for (int i = 0; i < hits; i++)
            {
                float distance = rayBuffer[i].distance;
                if (distance >= reach)
                {
                    continue;
                }
                Transform hitTransform = rayBuffer[i].collider.transform;
                if (hitTransform.IsChildOf(body) || (playerRoot != null && hitTransform.IsChildOf(playerRoot)))
                {
                    continue;
                }
                reach = distance;
            }
            // Only a stream that points down can reach the surface, and only when the mouth is
            // above the water.
            if (streamDir.y < -0.02f && ZoneSystem.instance != null)
            {
                float water = ZoneSystem.instance.m_waterLevel;
                if (streamOrigin.y > water)
                {
                    // Distance along the stream to the water plane. Example: 20 m above the water
                    // with streamDir.y = -0.5 gives 40 m.
                    reach = Mathf.Min(reach, (streamOrigin.y - water) / -streamDir.y);
                }
            }
            return reach;
        }

        /// <summary>
        /// Runs on world ticks. The rock pass along the jet comes first. Then a sphere enclosing
        /// the whole damage cone gathers candidates, which are tested against the cone, filtered,
        /// and damaged once each.
        /// </summary>
        private void DamageWorldObjects(Vector3 origin, Vector3 dir, float range, float tanHalf, float amount, Character self)
        {
            if (amount <= 0f)
            {
                return;
            }
            // The seen list is reset once for both passes, so objects the rock pass marked are
            // skipped below.
            seenCount = 0;
            DamageRockAlongJet(origin, dir, range, amount, self);
            // The sphere is centred at half the range, with a radius that reaches the cone's far
            // rim plus 2 m. Example: range 60 and tanHalf 0.577 give a radius of about 36.6 m.
            Vector3 center = origin + dir * (range * 0.5f);
            float radius = range * 0.5f * Mathf.Sqrt(1f + tanHalf * tanHalf) + 2f;
            int count = Physics.OverlapSphereNonAlloc(center, radius, overlapBuffer, WorldMask, QueryTriggerInteraction.Ignore);
            Vector3 flatDir = new Vector3(dir.x, 0f, dir.z);
            flatDir = flatDir.sqrMagnitude > 0.0001f ? flatDir.normalized : transform.forward;
            float now = Time.time;
            for (int i = 0; i < count; i++)
            {
                Collider col = overlapBuffer[i];
                if (col == null)
                {
                    continue;
                }
                Bounds bounds = col.bounds;
                // The point on the collider's bounds closest to the stream axis, at the depth of
                // the bounds' centre; the cone test allows 0.75 m of slack.
                float along = Mathf.Clamp(Vector3.Dot(bounds.center - origin, dir), 0f, range);
                Vector3 point = bounds.ClosestPoint(origin + dir * along);
                if (!InCone(origin, dir, range, tanHalf, point, 0.75f))
                {
                    continue;
                }
                IDestructible destructible = col.GetComponentInParent<IDestructible>();
                MonoBehaviour behaviour = destructible as MonoBehaviour;
                if (destructible == null || behaviour == null || destructible is Character)
                {
                    continue;
                }
                // Rocks were handled by the rock pass along the jet.
                bool rock = destructible is MineRock || destructible is MineRock5;
                if (rock)
                {
                    continue;
                }
                // Each object is hit once per tick, even when several of its colliders are found.
                if (!MarkSeen(behaviour.gameObject.GetInstanceID()))
                {
                    continue;
                }
                if (!burnPlayerBuildings)
                {
                    Piece piece = behaviour.GetComponentInParent<Piece>();
                    if (piece != null && piece.IsPlacedByPlayer())
                    {
                        continue;
                    }
                }
                // Only objects the stream can see are damaged; the object's own colliders do not
                // block.
                if (!LineClear(origin, point, behaviour.transform))
                {
                    continue;
                }
                // Three kinds of hit: trees take mostly chop plus a push, the game's building
                // pieces take mostly fire, and everything else takes fire, chop and pickaxe at
                // full strength with a 4 m radius.
                bool tree = destructible is TreeBase || destructible is TreeLog || destructible.GetDestructibleType() == DestructibleType.Tree;
                PrepareHit(self, HitData.HitType.CinderFire);
                HitData hit = reusableHit;
                if (tree)
                {
                    hit.m_damage.m_chop = amount;
                    hit.m_damage.m_fire = amount * 0.5f;
                    hit.m_pushForce = 4f;
                    DragonLordMount.NoteTreeHit();
                }
                else if (destructible is WearNTear)
                {
                    hit.m_damage.m_fire = amount;
                    hit.m_damage.m_chop = amount * 0.5f;
                    hit.m_damage.m_pickaxe = amount * 0.5f;
                }
                else
                {
                    hit.m_damage.m_fire = amount;
                    hit.m_damage.m_chop = amount;
                    hit.m_damage.m_pickaxe = amount;
                    hit.m_radius = 4f;
                }
                hit.m_toolTier = 100;
                hit.m_itemWorldLevel = (byte)Mathf.Clamp(Game.m_worldLevel, 0, 255);
                hit.m_point = point;
                hit.m_dir = flatDir;
                hit.m_hitCollider = col;
                destructible.Damage(hit);
                burstWorldHits++;
                // A tree also sets the ground at its base alight as a harmful patch; BurnPuff
                // throttles the puffs.
                if (tree)
                {
                    BurnPuff(point, now);
                    LightGroundAt(behaviour.transform.position, now, false);
                }
                else if (!rock)
                {
                    BurnPuff(point, now);
                }
            }
        }

        // True the first time an object is seen this tick.
        private bool MarkSeen(int id)
        {
            // Linear search over a list of at most 64 ids.
            for (int i = 0; i < seenCount; i++)
            {
                if (seenObjects[i] == id)
                {
                    return false;
                }
            }
            // Once the list is full, every further object counts as seen and is skipped for the
            // rest of the tick.
            if (seenCount >= seenObjects.Length)
            {
                return false;
            }
            seenObjects[seenCount++] = id;
            return true;
        }
        #endregion
    }
}
