/*
 * Ground fire for the breath. On each damage tick, TickGroundFire finds where the stream lands and
 * where it grazes the terrain, and calls LightGroundAt, which either renews a nearby patch or
 * spawns a new one through SpawnPatch, within the groundFireMax cap. UpdateGroundFire runs on
 * every live tick: it flickers each patch's light, starts the fade of expired patches, removes
 * faded ones, and every 0.5 s damages enemies standing in a harmful patch. The patch list belongs
 * to each instance; the prefabs are static and looked up lazily. IgniteAround and
 * SettleGroundFires light or move patches on request, and ReleaseGroundFire hands every patch off
 * to burn out.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace DragonLord
{
    // Ground fire: where the stream lands, copies of the game's burning-house fire ("HouseFire"),
    // stripped of their scripts and colliders, burn for a while and go out. Enemies standing in a patch
    // take fire damage. "fx_CinderFire_Burn" is the puff when a world object is hit, and its "Big Smoke"
    // system is borrowed for the smoke over the patches.
    public partial class DragonBreath
    {
        /// <summary>
        /// One patch. expire is when it starts to fade; fadeStart marks the fade, and the object is
        /// destroyed PatchRemoveAfter seconds later. Only burning, harmful patches hurt.
        /// </summary>
        private sealed class FirePatch
        {
            public GameObject go;
            public Vector3 pos;
            public float radius;
            public float expire;                 // Game time
            public float fadeStart = -1f;        // Game time, -1 = still burning
            public bool harmless;                // Lit by the test stream: no damage
            public ParticleSystem[] systems;
            public ParticleSystem smoke;
            public Light light;
            public float lightIntensity;
            /// <summary>
            /// Per-patch offset into the noise, so neighbouring patches do not flicker in step.
            /// </summary>
            public float flickerSeed;
            /// <summary>
            /// The prefab's own sound component, kept alive and faded out with the patch.
            /// </summary>
            public ZSFX sound;
        }

        private const string GroundFirePrefabName = "HouseFire";
        private const string BurnFxPrefabName = "fx_CinderFire_Burn";
        private const string SmokeSystemName = "Big Smoke";

        private const float PatchLightFade = 1.5f;      // Seconds the firebed light takes to go out after the particles
        private const float PatchRemoveAfter = 6f;       // Seconds after fade start until the object is gone

        /// <summary>
        /// Seconds between ground-fire damage passes; the damage per pass is the per-second value
        /// times this.
        /// </summary>
        private const float PatchDamageInterval = 0.5f;
        private const float PatchSpacing = 1.7f;         // Meters between new patches (times the patch scale)
        private const float PatchBaseRadius = 1.3f;      // Damage radius of a standard-size patch
        private const int MaxLitPatches = 6;             // Patches with a burning light at the same time
        private const int MaxNewPatchesPerTick = 2;      // Per stream tick
        /// <summary>
        /// Minimum seconds between burn puffs, shared by every world hit of this instance.
        /// </summary>
        private const float BurnPuffInterval = 0.3f;

        /// <summary>
        /// Game times of the next ground damage pass, the next test-stream ground tick, and the
        /// next allowed burn puff.
        /// </summary>
        private float nextPatchDamage;
        private float nextTestGroundTick;
        private float nextBurnPuff;

        /// <summary>
        /// Parts of the stream's reach at which the ground below is probed for a graze fire,
        /// farthest first.
        /// </summary>
        private static readonly float[] GrazeFractions = { 0.85f, 0.6f, 0.35f };
        /// <summary>
        /// Layer index of the terrain, found together with the prefabs; -1 matches no layer until
        /// then.
        /// </summary>
        private static int terrainLayer = -1;

        /// <summary>
        /// Burning and fading patches of this dragon. Fading ones stay in the list until they are
        /// removed, so its count includes them.
        /// </summary>
        private readonly List<FirePatch> firePatches = new List<FirePatch>(24);

        private static GameObject groundFirePrefab;      // "HouseFire"
        private static GameObject burnFxPrefab;          // "fx_CinderFire_Burn"
        private static GameObject smokeTemplate;         // The "Big Smoke" loop under burnFxPrefab
        /// <summary>
        /// Static: all instances share one lookup schedule, retried every 30 s of unscaled time
        /// while the fire prefab is missing.
        /// </summary>
        private static float nextGroundPrefabLookup;
        /// <summary>
        /// The found/missing report is logged once per session.
        /// </summary>
        private static bool groundPrefabsLogged;
        /// <summary>
        /// Terrain-only mask, 0 until the first lookup; the ground fire's downward raycasts use it.
        /// </summary>
        private static int terrainMask;

        /// <summary>
        /// Counts fading patches too, so LateTickInner keeps ticking until every patch is gone.
        /// </summary>
        private bool GroundFireActive
        {
            get { return firePatches.Count > 0; }
        }

        public int GroundFireCount
        {
            get { return firePatches.Count; }
        }

        /// <summary>
        /// Returns true only when the fire prefab is available. The burn puff and the smoke
        /// template are optional; a missing one only removes its own effect.
        /// </summary>
        private static bool EnsureGroundPrefabs()
        {
            if (groundFirePrefab != null)
            {
                return true;
            }
            // Nothing is looked up before the network scene exists, or within the retry window.
            if (ZNetScene.instance == null || Time.unscaledTime < nextGroundPrefabLookup)
            {
                return false;
            }
            nextGroundPrefabLookup = Time.unscaledTime + 30f;
            terrainMask = LayerMask.GetMask(new string[] { "terrain" });
            terrainLayer = LayerMask.NameToLayer("terrain");
            groundFirePrefab = DragonFx.FindPrefab(GroundFirePrefabName);
            burnFxPrefab = DragonFx.FindPrefab(BurnFxPrefabName);
            // The smoke template is searched for again at each lookup, inside the burn puff
            // prefab, by the particle system's object name.
            smokeTemplate = null;
            if (burnFxPrefab != null)
            {
                ParticleSystem[] systems = burnFxPrefab.GetComponentsInChildren<ParticleSystem>(true);
                for (int i = 0; i < systems.Length; i++)
                {
                    if (systems[i] != null && systems[i].gameObject.name == SmokeSystemName)
                    {
                        smokeTemplate = systems[i].gameObject;
                        break;
                    }
                }
            }
            if (!groundPrefabsLogged)
            {
                groundPrefabsLogged = true;
                Debug.Log(LogTag + "ground fire: '" + GroundFirePrefabName + "' " + (groundFirePrefab != null ? "found" : "MISSING (nothing will burn on the ground)")
                    + ", '" + BurnFxPrefabName + "' " + (burnFxPrefab != null ? "found" : "MISSING (no burn puffs)")
                    + ", its '" + SmokeSystemName + "' " + (smokeTemplate != null ? "found" : "MISSING (no smoke)"));
            }
            return groundFirePrefab != null;
        }

        /// <summary>
        /// Gives other code the borrowed smoke system, starting a lookup when needed; null when it
        /// is missing.
        /// </summary>
        internal static GameObject SmokeSource()
        {
            EnsureGroundPrefabs();
            return smokeTemplate;
        }

        // Lights up to count patches scattered over a disc around centre; returns how many were lit.
        public int IgniteAround(Vector3 centre, float radius, int count)
        {
            // Places count patches in a sunflower pattern: each is turned 137.5 degrees plus a
            // random 0..40 from the one before, and its distance follows the square root of its
            // index, so the patches spread evenly over the disc. Returns how many new patches were
            // lit; a point inside a burning patch only renews that patch and does not count.
            if (!groundFire || count < 1 || radius <= 0f || !EnsureGroundPrefabs())
            {
                return 0;
            }
            float now = Time.time;
            int lit = 0;
            for (int i = 0; i < count; i++)
            {
                float angle = (i * 137.5f + UnityEngine.Random.Range(0f, 40f)) * Mathf.Deg2Rad;
                // Example: count 4 and radius 10 put the first patch about 3.5 m out and the last
                // about 9.4 m out, each shortened by a random 0..25%.
                float distance = radius * Mathf.Sqrt((i + 0.5f) / count) * UnityEngine.Random.Range(0.75f, 1f);
                // Each point is dropped onto the terrain from 30 m above with a 60 m ray, so
                // ground down to 30 m below the centre is found.
                Vector3 above = new Vector3(centre.x + Mathf.Cos(angle) * distance, centre.y + 30f, centre.z + Mathf.Sin(angle) * distance);
                RaycastHit hit;
                if (Physics.Raycast(above, Vector3.down, out hit, 60f, terrainMask, QueryTriggerInteraction.Ignore) && LightGroundAt(hit.point, now, false))
                {
                    lit++;
                }
            }
            return lit;
        }

        // Moves the patches around centre back onto the terrain (after it changed); returns how many moved.
        public int SettleGroundFires(Vector3 centre, float radius)
        {
            int moved = 0;
            // Returns 0 before the first prefab lookup, when the terrain mask does not exist yet.
            if (terrainMask == 0)
            {
                return 0;
            }
            for (int i = 0; i < firePatches.Count; i++)
            {
                FirePatch patch = firePatches[i];
                if (patch == null || patch.go == null)
                {
                    continue;
                }
                float dx = patch.pos.x - centre.x;
                float dz = patch.pos.z - centre.z;
                // Only patches within the horizontal radius are checked, whatever their height.
                if (dx * dx + dz * dz > radius * radius)
                {
                    continue;
                }
                RaycastHit hit;
                // A patch moves only when the terrain under it is more than 0.1 m higher or lower;
                // its object follows the recorded position.
                if (Physics.Raycast(new Vector3(patch.pos.x, patch.pos.y + 30f, patch.pos.z), Vector3.down, out hit, 80f, terrainMask, QueryTriggerInteraction.Ignore)
                    && Mathf.Abs(hit.point.y - patch.pos.y) > 0.1f)
                {
                    patch.pos = hit.point;
                    patch.go.transform.position = hit.point;
                    moved++;
                }
            }
            return moved;
        }

        // Lights the ground where the stream hits, and the ground below the stream where it grazes it.
        private void TickGroundFire(Vector3 origin, Vector3 dir, float range, float tanHalf, bool harmless)
        {
            // At most MaxNewPatchesPerTick new patches per tick: one where the stream first hits,
            // then ground probed below the stream.
            if (!groundFire || groundFireMax < 1f || groundFireSeconds <= 0f || !EnsureGroundPrefabs())
            {
                return;
            }
            float now = Time.time;
            int lit = 0;
            // Without a hit, the whole range counts as the reach for the graze probes.
            float reach = range;
            RaycastHit hit;
            if (FirstSolidHit(origin, dir, range, out hit))
            {
                reach = hit.distance;
                Vector3 ground;
                // The first hit lights a fire only where GroundPointFor finds ground for it.
                if (GroundPointFor(hit, dir, out ground) && LightGroundAt(ground, now, harmless))
                {
                    lit++;
                }
            }
            // Graze probes at 85%, 60% and 35% of the reach, while fewer than two patches have
            // been lit this tick.
            for (int i = 0; i < GrazeFractions.Length && lit < MaxNewPatchesPerTick; i++)
            {
                float along = reach * GrazeFractions[i];
                // Nothing closer than 4 m to the mouth is probed.
                if (along < 4f)
                {
                    continue;
                }
                RaycastHit down;
                // The probe reaches down by the cone's half width at that distance plus 1.2 m, so
                // only ground the flame could touch catches fire. Example: a 60 m reach with
                // tanHalf 0.577 probes 51 m out, down to about 30.6 m.
                if (Physics.Raycast(origin + dir * along, Vector3.down, out down, along * tanHalf + 1.2f, terrainMask, QueryTriggerInteraction.Ignore)
                    && LightGroundAt(down.point, now, harmless))
                {
                    lit++;
                }
            }
        }

        /// <summary>
        /// The test stream deals no damage, so TickDamage never runs for it; this gives it its own
        /// 0.25 s cadence and lights harmless patches.
        /// </summary>
        private void TickTestGroundFire()
        {
            float now = Time.time;
            if (now < nextTestGroundTick || !poseValid)
            {
                return;
            }
            nextTestGroundTick = now + TickInterval;
            TickGroundFire(streamOrigin, streamDir, Range, Mathf.Tan(Mathf.Clamp(coneHalfAngle, 1f, 80f) * Mathf.Deg2Rad), true);
        }

        /// <summary>
        /// The nearest hit on LosMask along the stream that is not part of the dragon; uses the
        /// shared rayBuffer.
        /// </summary>
        private bool FirstSolidHit(Vector3 origin, Vector3 dir, float range, out RaycastHit best)
        {
            best = new RaycastHit();
            int hits = Physics.RaycastNonAlloc(origin, dir, rayBuffer, range, LosMask, QueryTriggerInteraction.Ignore);
            float nearest = float.MaxValue;
            Transform body = transform;
            bool found = false;
            for (int i = 0; i < hits; i++)
            {
                RaycastHit hit = rayBuffer[i];
                if (hit.collider == null || hit.distance >= nearest || hit.collider.transform.IsChildOf(body))
                {
                    continue;
                }
                nearest = hit.distance;
                best = hit;
                found = true;
            }
            return found;
        }

        // Where a hit puts a fire: terrain and flat ground as they are, a wall onto the terrain in front of
        // it, never on a built piece.
        private static bool GroundPointFor(RaycastHit hit, Vector3 dir, out Vector3 point)
        {
            // point starts at the hit point and is moved only for a steep hit that is not terrain.
            point = hit.point;
            Collider col = hit.collider;
            if (col.gameObject.layer == terrainLayer)
            {
                return true;
            }
            // Nothing burns on a built piece, whoever placed it.
            if (col.GetComponentInParent<Piece>() != null)
            {
                return false;
            }
            // A surface facing mostly up (normal.y above 0.6) holds the fire where it was hit.
            if (hit.normal.y > 0.6f)
            {
                return true;
            }
            RaycastHit down;
            // For a wall, the fire goes onto the terrain below a spot 0.6 m back along the stream
            // and 0.5 m up, if terrain is found within 14 m.
            if (Physics.Raycast(hit.point - dir * 0.6f + Vector3.up * 0.5f, Vector3.down, out down, 14f, terrainMask, QueryTriggerInteraction.Ignore))
            {
                point = down.point;
                return true;
            }
            return false;
        }

        // Lights a new patch, or keeps a nearby one burning longer; the oldest goes out over the cap.
        private bool LightGroundAt(Vector3 point, float now, bool harmless)
        {
            // Returns true only when a new patch was added. The nearby-patch search, the cap and
            // the spawn happen in that order.
            if (!groundFire || groundFireMax < 1f || groundFireSeconds <= 0f || !EnsureGroundPrefabs())
            {
                return false;
            }
            ZoneSystem zones = ZoneSystem.instance;
            // Nothing is lit on or under the water, with 5 cm of margin.
            if (zones != null && point.y < zones.m_waterLevel + 0.05f)
            {
                return false;
            }
            // Patch scale is groundFireSize, clamped to 0.3..5, times the dragon's scale. Example:
            // the default 1.6 at scale 1 gives patches 2.72 m apart with a 2.08 m damage radius.
            float scale = Mathf.Clamp(groundFireSize, 0.3f, 5f) * DragonScale();
            float spacing = PatchSpacing * scale;
            // ShowBoost makes every patch lit or renewed during it burn 1.6 times as long.
            float seconds = Mathf.Max(1f, groundFireSeconds) * (ShowBoost ? 1.6f : 1f);
            int burning = 0;
            FirePatch oldest = null;
            for (int i = 0; i < firePatches.Count; i++)
            {
                FirePatch patch = firePatches[i];
                // Fading patches are neither renewed nor counted toward the cap.
                if (patch.fadeStart >= 0f || patch.go == null)
                {
                    continue;
                }
                if ((patch.pos - point).sqrMagnitude < spacing * spacing)
                {
                    // A hit within spacing of a burning patch renews that patch instead of
                    // stacking a new one; its expiry only moves later, never earlier.
                    patch.expire = Mathf.Max(patch.expire, now + seconds);
                    // A real stream makes a test patch harmful; a test stream never makes a real
                    // patch harmless.
                    if (!harmless)
                    {
                        patch.harmless = false;
                    }
                    return false;
                }
                burning++;
                if (oldest == null || patch.expire < oldest.expire)
                {
                    oldest = patch;
                }
            }
            // Example: groundFireMax 22 gives a cap of 22; with ShowBoost, 66 is clamped to 60.
            int cap = ShowBoost
                ? Mathf.Clamp(Mathf.RoundToInt(groundFireMax * 3f), 1, 60)
                : Mathf.Clamp(Mathf.RoundToInt(groundFireMax), 1, 40);
            // At the cap, the oldest burning patch starts to fade and the new one is still added.
            if (burning >= cap && oldest != null)
            {
                BeginPatchFade(oldest, now);
            }
            // A hard limit on the list, fading patches included: at cap + 10 entries no new patch
            // is added until some are removed.
            if (firePatches.Count >= cap + 10)
            {
                return false;
            }
            FirePatch fresh = SpawnPatch(point, scale, harmless);
            if (fresh == null)
            {
                return false;
            }
            // Each patch burns 85%..120% of the set time, so a row of patches does not go out all
            // at once.
            fresh.expire = now + seconds * UnityEngine.Random.Range(0.85f, 1.2f);
            firePatches.Add(fresh);
            return true;
        }

        /// <summary>
        /// Spawns a copy of the fire prefab at the point with a random yaw, strips it down to its
        /// effects and sound, scales and recolors its particles, and adds a light and smoke within
        /// their limits.
        /// </summary>
        private FirePatch SpawnPatch(Vector3 point, float scale, bool harmless)
        {
            GameObject go = DragonFx.SpawnLocal(groundFirePrefab, point, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f), null);
            if (go == null)
            {
                return null;
            }
            go.name = "DragonLordGroundFire";
            FirePatch patch = new FirePatch();
            patch.go = go;
            patch.pos = point;
            patch.radius = PatchBaseRadius * scale;
            patch.harmless = harmless;
            // Random offset for this patch's flicker noise.
            patch.flickerSeed = UnityEngine.Random.Range(0f, 100f);

            // Only the sound stays alive; every other script goes.
            MonoBehaviour[] behaviours = go.GetComponentsInChildren<MonoBehaviour>(true);
            // CancelInvoke and disabling come before Destroy, because Destroy only takes effect at
            // the end of the frame and the script must not run in the meantime.
            for (int i = 0; i < behaviours.Length; i++)
            {
                MonoBehaviour behaviour = behaviours[i];
                if (behaviour == null)
                {
                    continue;
                }
                ZSFX sfx = behaviour as ZSFX;
                if (sfx != null)
                {
                    patch.sound = sfx;
                }
                else
                {
                    behaviour.CancelInvoke();
                    behaviour.enabled = false;
                    UnityEngine.Object.Destroy(behaviour);
                }
            }
            // The colliders go too, so the patch is no physical obstacle and cannot be hit.
            Collider[] cols = go.GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < cols.Length; i++)
            {
                if (cols[i] != null)
                {
                    UnityEngine.Object.Destroy(cols[i]);
                }
            }

            // The patch takes the breath's flame colors as they are at spawn time.
            float brightness = Mathf.Max(0f, colorBrightness);
            Gradient gradientA = BuildGradient(flameAStart, flameAEnd, brightness);
            Gradient gradientB = BuildGradient(flameBStart, flameBEnd, brightness);
            patch.systems = go.GetComponentsInChildren<ParticleSystem>(true);
            for (int i = 0; i < patch.systems.Length; i++)
            {
                ParticleSystem ps = patch.systems[i];
                if (ps == null)
                {
                    continue;
                }
                Transform t = ps.transform;
                // Each system's own scale is multiplied, so every system grows about its own
                // pivot.
                t.localScale = t.localScale * scale;
                ParticleSystem.CustomDataModule customData = ps.customData;
                // Only systems that carry Custom Data color streams are recolored; the others keep
                // the prefab's colors.
                if (customData.enabled && customData.GetMode(ParticleSystemCustomData.Custom1) == ParticleSystemCustomDataMode.Color)
                {
                    customData.SetColor(ParticleSystemCustomData.Custom1, new ParticleSystem.MinMaxGradient(gradientA));
                    if (customData.GetMode(ParticleSystemCustomData.Custom2) == ParticleSystemCustomDataMode.Color)
                    {
                        customData.SetColor(ParticleSystemCustomData.Custom2, new ParticleSystem.MinMaxGradient(gradientB));
                    }
                }
            }

            Light light = go.GetComponentInChildren<Light>(true);
            if (light != null)
            {
                // At most six patches keep a light while burning. Later patches have their light
                // switched off; a fading patch frees its place.
                int litLights = 0;
                for (int i = 0; i < firePatches.Count; i++)
                {
                    if (firePatches[i].light != null && firePatches[i].fadeStart < 0f)
                    {
                        litLights++;
                    }
                }
                if (litLights < MaxLitPatches)
                {
                    patch.light = light;
                    patch.lightIntensity = 2.6f;
                    light.shadows = LightShadows.None;
                    // The light's range is five times the patch scale, kept within 4..14 m.
                    // Example: scale 1.6 gives 8 m.
                    light.range = Mathf.Clamp(5f * scale, 4f, 14f);
                    light.intensity = patch.lightIntensity;
                    light.enabled = true;
                }
                else
                {
                    light.enabled = false;
                }
            }

            // Smoke needs groundSmoke above 0.01 and the borrowed template. It is parented to the
            // patch, so it is destroyed with it.
            if (groundSmoke > 0.01f && smokeTemplate != null)
            {
                GameObject smokeGo = UnityEngine.Object.Instantiate(smokeTemplate, point + Vector3.up * 0.4f, Quaternion.identity, go.transform);
                smokeGo.name = "DragonLordGroundSmoke";
                ParticleSystem smoke = smokeGo.GetComponent<ParticleSystem>();
                if (smoke != null)
                {
                    // The copied system is cleared and reconfigured before it plays: a looping
                    // upward cone with no bursts, sized with the patch, emitting 0.9 particles per
                    // second times groundSmoke (capped at 4).
                    smoke.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                    ParticleSystem.MainModule main = smoke.main;
                    main.loop = true;
                    main.playOnAwake = false;
                    main.startDelay = 0f;
                    main.stopAction = ParticleSystemStopAction.None;
                    main.startSpeed = new ParticleSystem.MinMaxCurve(1.5f, 3.5f);
                    main.startSize = new ParticleSystem.MinMaxCurve(1.4f * scale, 2.2f * scale);
                    ParticleSystem.EmissionModule em = smoke.emission;
                    em.enabled = true;
                    em.burstCount = 0;
                    em.rateOverTime = 0.9f * Mathf.Clamp(groundSmoke, 0f, 4f);
                    ParticleSystem.ShapeModule shape = smoke.shape;
                    shape.shapeType = ParticleSystemShapeType.Cone;
                    shape.angle = 18f;
                    shape.radius = 0.6f * scale;
                    // Rotating the cone by -90 degrees about x turns its emission axis from
                    // forward to up.
                    shape.rotation = new Vector3(-90f, 0f, 0f);
                    smoke.Play(false);
                    patch.smoke = smoke;
                }
            }
            return patch;
        }

        /// <summary>
        /// Stops emission, lets the smoke give a last puff, fades the sound and records the fade
        /// start; calls after the first do nothing.
        /// </summary>
        private void BeginPatchFade(FirePatch patch, float now)
        {
            if (patch.fadeStart >= 0f)
            {
                return;
            }
            patch.fadeStart = now;
            // A patch whose object is already gone only gets its fade time.
            if (patch.go == null)
            {
                return;
            }
            if (patch.systems != null)
            {
                for (int i = 0; i < patch.systems.Length; i++)
                {
                    ParticleSystem ps = patch.systems[i];
                    if (ps == null)
                    {
                        continue;
                    }
                    ParticleSystem.MinMaxCurve lifetime = ps.main.startLifetime;
                    // A system with an infinite constant lifetime would never die out, so it is
                    // cleared at once; the others stop emitting and let their particles finish.
                    bool endless = lifetime.mode == ParticleSystemCurveMode.Constant && float.IsInfinity(lifetime.constant);
                    ps.Stop(false, endless ? ParticleSystemStopBehavior.StopEmittingAndClear : ParticleSystemStopBehavior.StopEmitting);
                }
            }
            if (patch.smoke != null)
            {
                // A last burst of 3 times groundSmoke particles, kept within 1..10. Example:
                // groundSmoke 2 emits 6.
                patch.smoke.Emit(Mathf.Clamp(Mathf.RoundToInt(3f * groundSmoke), 1, 10));
                ParticleSystem.EmissionModule em = patch.smoke.emission;
                em.enabled = false;
            }
            if (patch.sound != null)
            {
                patch.sound.FadeOut();
            }
        }

        /// <summary>
        /// Walks the list backwards, so removals do not skip entries. A patch destroyed elsewhere
        /// is dropped, expired patches begin to fade, and fading ones dim their light over 1.5 s
        /// and are destroyed 6 s after the fade began.
        /// </summary>
        private void UpdateGroundFire(float now)
        {
            if (firePatches.Count == 0)
            {
                return;
            }
            for (int i = firePatches.Count - 1; i >= 0; i--)
            {
                FirePatch patch = firePatches[i];
                if (patch.go == null)
                {
                    firePatches.RemoveAt(i);
                }
                else if (patch.fadeStart < 0f)
                {
                    if (now >= patch.expire)
                    {
                        BeginPatchFade(patch, now);
                    }
                    else if (patch.light != null)
                    {
                        // Flickers between 0.8 and 1.2 times the base intensity, following smooth
                        // noise sampled at 9 units per second of game time.
                        patch.light.intensity = patch.lightIntensity * (0.8f + 0.4f * Mathf.PerlinNoise(now * 9f, patch.flickerSeed));
                    }
                }
                else
                {
                    float fading = now - patch.fadeStart;
                    if (patch.light != null)
                    {
                        // Example: 0.75 s into the fade the light is at half intensity; at 1.5 s
                        // it is switched off and forgotten.
                        patch.light.intensity = patch.lightIntensity * Mathf.Clamp01(1f - fading / PatchLightFade);
                        if (fading >= PatchLightFade)
                        {
                            patch.light.enabled = false;
                            patch.light = null;
                        }
                    }
                    if (fading >= PatchRemoveAfter)
                    {
                        UnityEngine.Object.Destroy(patch.go);
                        firePatches.RemoveAt(i);
                    }
                }
            }
            // Damage is checked every 0.5 s while any patch exists, burning or fading.
            if (firePatches.Count > 0 && now >= nextPatchDamage)
            {
                nextPatchDamage = now + PatchDamageInterval;
                DamageInGroundFire();
            }
        }

        /// <summary>
        /// Each enemy takes at most one hit per pass, from the first harmful, burning patch it
        /// stands in. Example: 60/s gives 30 fire per pass.
        /// </summary>
        private void DamageInGroundFire()
        {
            float amount = Mathf.Max(0f, groundFireDamagePerSecond) * PatchDamageInterval;
            Character self = mount != null ? mount.DragonCharacter : null;
            // No damage without the dragon's character, nor before EnsureReady has created the
            // reusable hit.
            if (amount <= 0f || self == null || reusableHit == null)
            {
                return;
            }
            Character attacker = self;
            Player rider = Player.m_localPlayer;
            // Credited to the local player while the rider aims, like the stream's own damage.
            if (mount.RiderAims && rider != null)
            {
                attacker = rider;
            }
            HitData.HitType hitType = attacker is Player ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit;
            List<Character> all = Character.GetAllCharacters();
            for (int i = 0; i < all.Count; i++)
            {
                Character c = all[i];
                if (c == null || c == self || !IsFireTarget(self, c))
                {
                    continue;
                }
                Vector3 pos = c.transform.position;
                float radius = Mathf.Clamp(c.GetRadius(), 0.3f, 4f);
                for (int j = 0; j < firePatches.Count; j++)
                {
                    FirePatch patch = firePatches[j];
                    if (patch.harmless || patch.fadeStart >= 0f)
                    {
                        continue;
                    }
                    float dy = pos.y - patch.pos.y;
                    // A creature counts as standing in the patch from 2 m below it to 3 m above
                    // it.
                    if (dy < -2f || dy > 3f)
                    {
                        continue;
                    }
                    float dx = pos.x - patch.pos.x;
                    float dz = pos.z - patch.pos.z;
                    // Horizontal test that adds the creature's radius, kept within 0.3..4 m.
                    // Example: a 2.08 m patch and a 0.5 m creature reach 2.58 m.
                    float reach = patch.radius + radius;
                    if (dx * dx + dz * dz > reach * reach)
                    {
                        continue;
                    }
                    PrepareHit(attacker, hitType);
                    reusableHit.m_damage.m_fire = amount;
                    reusableHit.m_staggerMultiplier = 0f;
                    reusableHit.m_point = c.GetCenterPoint();
                    reusableHit.m_dir = Vector3.up;
                    c.Damage(reusableHit);
                    // One hit per creature per pass, even where patches overlap.
                    break;
                }
            }
        }

        /// <summary>
        /// Spawns a burn puff at the point at most once every 0.3 s; calls inside that window are
        /// dropped.
        /// </summary>
        private void BurnPuff(Vector3 point, float now)
        {
            if (now < nextBurnPuff)
            {
                return;
            }
            EnsureGroundPrefabs();
            if (burnFxPrefab == null)
            {
                return;
            }
            nextBurnPuff = now + BurnPuffInterval;
            DragonFx.SpawnLocal(burnFxPrefab, point, Quaternion.identity, null);
        }

        // Lets every patch go out on its own and forgets them.
        private void ReleaseGroundFire()
        {
            // Used at shutdown and on destroy. The patches fade and a 6 s timer destroys them, and
            // the list is cleared, so UpdateGroundFire no longer touches them.
            float now = Time.time;
            for (int i = 0; i < firePatches.Count; i++)
            {
                FirePatch patch = firePatches[i];
                if (patch == null || patch.go == null)
                {
                    continue;
                }
                BeginPatchFade(patch, now);
                if (patch.light != null)
                {
                    // Their lights go out at once instead of fading, since nothing dims them any
                    // more.
                    patch.light.enabled = false;
                }
                UnityEngine.Object.Destroy(patch.go, PatchRemoveAfter);
            }
            firePatches.Clear();
        }
    }
}
