/*
 * Summons a tamed, rideable dragon for the local player and removes it again. SummonOrRecall is
 * the single toggle. With no dragon, it spawns the "Dragon" prefab 60 m above the chosen spot,
 * strips its boss behaviour, and tames and saddles it through reflection. It then hands off to
 * SetupDragonDeferred, which a few frames later builds the saddle, Sadle and DragonLordMount parts
 * and starts SummonCoroutine for the descent. With a dragon present, it dismounts the rider and
 * calls DespawnDragon. The live dragon is shared through DragonLordPlugin.currentMount, while
 * isSpawning, the spawn-position fields and the stored coroutine handles carry state between these
 * steps.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace DragonLord
{
    /// <summary>
    /// Works as a scene singleton through Instance; one component handles every summon and dismiss,
    /// so its instance fields describe at most one dragon at a time.
    /// </summary>
    public class DragonLordSpawner : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake; a later instance overwrites it.
        /// </summary>
        public static DragonLordSpawner Instance;
        /// <summary>
        /// Blocks a new summon while a spawn is being set up; every early exit of
        /// SetupDragonDeferred, its normal end and the dismiss path set it back to false.
        /// </summary>
        private bool isSpawning = false;
        /// <summary>
        /// The rider attach point created under the saddle; returned by GetMountPoint and cleared
        /// by DespawnDragon.
        /// </summary>
        private Transform mountPointTransform;
        /// <summary>
        /// Transform of the cosmetic saddle mesh, or null when CreateSaddleVisual could not build
        /// it.
        /// </summary>
        private Transform saddleVisualTransform;
        /// <summary>
        /// The saddle object carrying the Sadle component, parented to the spine bone or the root.
        /// </summary>
        private Transform saddleTransform;
        /// <summary>
        /// Local Y threshold passed to SplitMeshFiltered; triangles with any vertex at or below it
        /// are dropped. The filtered mesh is cached in a static field, so only the value in effect
        /// at the first successful build is used.
        /// </summary>
        private float saddleCutoffY = -1.1f;
        /// <summary>
        /// Handle of the running descent, kept so the dismiss path can stop it mid-flight.
        /// </summary>
        private Coroutine summonCoroutine;

        // True when the ZDO's owner UID matches the local player's ID.
        public static bool IsLocalPlayersDragon(ZDO zdo)
        {
            if (zdo == null) return false;
            // The key is written by SummonOrRecall when the dragon is spawned; 0 means the ZDO
            // carries no owner, which never counts as ours.
            long owner = zdo.GetLong("DragonLord_OwnerUID", 0);
            if (owner == 0) return false;
            // The ID is read from the spawned player first and from the profile as a fallback. If
            // both are missing, me stays 0 and the result is false, so an unknown local identity
            // never matches a dragon.
            long me = 0;
            var player = Player.m_localPlayer;
            if (player != null) me = player.GetPlayerID();
            if (me == 0 && Game.instance != null)
            {
                var profile = Game.instance.GetPlayerProfile();
                if (profile != null) me = profile.GetPlayerID();
            }
            return me != 0 && owner == me;
        }

        // Ground-stomp audio references
        public static bool spawningDragonLord = false;
        /// <summary>
        /// Collected by GatherStompAudioRefs on each summon and passed on to
        /// DragonLordMount.ConfigureGroundStomp.
        /// </summary>
        private FootStep[] stompFootSteps;
        private CharacterAnimEvent[] stompAnimEvents;
        /// <summary>
        /// stompAudioSources, stompOrigMute and stompOrigVol are parallel arrays: index i of the
        /// latter two holds the mute flag and volume that source i had before DisableBossVFX
        /// silenced it.
        /// </summary>
        private AudioSource[] stompAudioSources;
        private bool[] stompOrigMute;
        private float[] stompOrigVol;

        void Awake()
        {
            // Makes this component reachable for callers that only have the type.
            Instance = this;
        }

        void Update()
        {
            // Runs DragonBrain's auto-resummon check once per frame, with this spawner passed in.
            DragonBrain.AutoResummonTick(this);
        }

        /// <summary>
        /// Toggle for the summon key. In this order, a press either cancels a pending
        /// auto-resummon, dismisses the current dragon, or starts a new summon.
        /// </summary>
        public void SummonOrRecall()
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;

            // CancelPendingResummon is evaluated only when no dragon exists, because &&
            // short-circuits. If it reports that it cancelled something, the press is used up as a
            // dismiss and nothing is spawned.
            if (DragonLordPlugin.currentMount == null && DragonBrain.CancelPendingResummon())
            {
                // A pending auto-resummon was cancelled: this press dismisses the dragon.
                player.Message(MessageHud.MessageType.Center, "DragonLord dismissed");
                return;
            }

            // Any existing dragon takes this path, including one still in setup or descent, so a
            // second press during a summon aborts it.
            if (DragonLordPlugin.currentMount != null)
            {
                // Blocked while airborne or landing
                if (DragonLordMount.IsFlying() || DragonLordMount.IsLandingMounted())
                {
                    // While flying or landing, the press only shows a message; nothing is stopped
                    // or despawned.
                    player.Message(MessageHud.MessageType.Center, "Land before dismissing the dragon");
                    return;
                }
                // Force dismount and despawn dragon if already summoned
                if (DragonLordMount.IsMounted())
                {
                    // Detaches the player from the Sadle before the dragon is removed, and sets
                    // RiderGraceUntil to 3 s from now for DragonLordMount to read.
                    player.StopDoodadControl(); // Force detach from Sadle doodad
                    DragonLordMount.RiderGraceUntil = Time.time + 3f;
                    // Bring the player down to the ground instead of leaving them in mid-air.
                    if (DragonLordMount.Instance != null)
                    {
                        DragonLordMount.Instance.PlaceRiderOnGround(player);
                    }
                }
                // Both coroutines are stopped before DespawnDragon so neither resumes on a mount
                // that is being removed. isSpawning is cleared afterwards because
                // SetupDragonDeferred may have been interrupted before it reset the flag.
                if (summonCoroutine != null) { StopCoroutine(summonCoroutine); summonCoroutine = null; }
                if (setupCoroutine != null) { StopCoroutine(setupCoroutine); setupCoroutine = null; }
                DespawnDragon();
                isSpawning = false;
                player.Message(MessageHud.MessageType.Center, "DragonLord dismissed");
                return;
            }

            // With no current dragon, a still-set isSpawning refuses the press.
            if (isSpawning) return;

            // The prefab lookup below needs ZNetScene; without it nothing is spawned and
            // isSpawning stays false.
            if (ZNetScene.instance == null)
            {
                Debug.LogError("[DragonLord] ZNetScene not ready!");
                return;
            }

            // The dragon isn't meant for indoors.
            if (player.InInterior())
            {
                player.Message(MessageHud.MessageType.Center, "The dragon cannot be summoned indoors");
                return;
            }

            // Spawn in front of the player, unless DragonBrain provides a summon point.
            spawnPos = player.transform.position + player.transform.forward * DragonLordPlugin.SpawnDistance.Value;
            // Example: a player at (0, 20, 0) facing +Z with SpawnDistance 10 gives (0, 20, 10). A
            // DragonBrain summon point, when TryGetAutoSummonPoint returns true, replaces that
            // whole vector, and only its X and Z survive the height step below.
            Vector3 pinPoint;
            if (DragonBrain.TryGetAutoSummonPoint(out pinPoint)) spawnPos = pinPoint;

            // Noticeable descent -- spawn high above ground and fly down to the caster.
            groundY = 0f;
            // groundY and hasGround are fields, not locals, because SetupDragonDeferred later
            // reads them to pick the landing height. Example: ground at 25 under the spawn point
            // puts the dragon at y 85; without ZoneSystem or a ground hit, it starts 60 m above
            // the player instead.
            hasGround = ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(spawnPos, out groundY);
            if (hasGround) spawnPos.y = groundY + 60f;
            else spawnPos.y = player.transform.position.y + 60f;

            // Uses the prefab registered under "Dragon" in ZNetScene; a missing prefab aborts
            // before any state is touched.
            GameObject prefab = ZNetScene.instance.GetPrefab("Dragon");
            if (prefab == null)
            {
                Debug.LogError("[DragonLord] Dragon prefab not found!");
                player.Message(MessageHud.MessageType.Center, "Error: Dragon prefab not found");
                return;
            }

            // Set before any shared state changes; from here on, each exit path has to clear it
            // again.
            isSpawning = true;

            // Silence the prefab's BaseAI messages during spawn and restore them afterwards
            spawningDragonLord = true;
            // The message fields live on the shared prefab, so they are blanked only around
            // Instantiate and restored in finally. The finally block runs on success, on the
            // caught exception and on the return inside the catch alike, so other spawns of the
            // prefab keep their messages. spawningDragonLord is true for exactly that window.
            BaseAI prefabAI = prefab.GetComponent<BaseAI>();
            string origSpawnMessage = null;
            string origAlertedMessage = null;
            string origDeathMessage = null;
            if (prefabAI != null)
            {
                origSpawnMessage = prefabAI.m_spawnMessage;
                origAlertedMessage = prefabAI.m_alertedMessage;
                origDeathMessage = prefabAI.m_deathMessage;
                prefabAI.m_spawnMessage = "";
                prefabAI.m_alertedMessage = "";
                prefabAI.m_deathMessage = "";
            }

            GameObject mount;
            try
            {
                // Spawned with no rotation; facing is set just below once the position is known.
                mount = Instantiate(prefab, spawnPos, Quaternion.identity);
            }
            catch (System.Exception ex)
            {
                Debug.LogError($"[DragonLord] Dragon Instantiate failed: {ex}");
                isSpawning = false;
                return;
            }
            finally
            {
                spawningDragonLord = false;
                if (prefabAI != null)
                {
                    prefabAI.m_spawnMessage = origSpawnMessage;
                    prefabAI.m_alertedMessage = origAlertedMessage;
                    prefabAI.m_deathMessage = origDeathMessage;
                }
            }
            // Turns the dragon toward the player on the horizontal plane only. The sqrMagnitude
            // test skips the turn when the horizontal distance is under 0.1 m, where LookRotation
            // would get a near-zero vector. Example: spawning 10 m ahead gives a dir of length 10
            // pointing back at the player.
            Vector3 dir = player.transform.position - spawnPos;
            dir.y = 0;
            if (dir.sqrMagnitude > 0.01f) mount.transform.rotation = Quaternion.LookRotation(dir);

            // Interpolation smooths rendered motion between physics steps.
            Rigidbody rb = mount.GetComponent<Rigidbody>();
            if (rb != null)
                rb.interpolation = RigidbodyInterpolation.Interpolate;

            // Clears every boss field on this instance: no boss event, no global key on defeat, no
            // cinematic, and the boss HUD is not kept. Faction Players and 99999 health keep it on
            // the player's side and hard to kill. An empty EffectList replaces the flying effect.
            Character character = mount.GetComponent<Character>();
            if (character != null)
            {
                character.m_boss = false;
                character.m_bossEvent = "";
                character.m_defeatSetGlobalKey = "";
                character.m_bossOrder = 0;
                character.m_dreamCinematic = "";
                character.m_dontHideBossHud = false;
                character.m_faction = Character.Faction.Players;
                character.SetMaxHealth(99999f);
                character.SetHealth(99999f);
                character.m_tolerateWater = true;
                character.m_tolerateFire = true;
                character.m_tolerateSmoke = true;
                character.m_flyingContinuousEffect = new EffectList();
                Debug.Log("[DragonLord] Boss flags neutralized: m_boss=false, m_bossEvent cleared, flyingVFX nulled");
            }

            // Writes the network record only when the view is valid. The dragon is marked tamed
            // and saddled, named with DragonShouts.DisplayName, and stamped with the owner UID
            // that IsLocalPlayersDragon compares against. "HaveSaddle" is written by hashed key,
            // while "tamed" uses the string overload.
            ZNetView nview = mount.GetComponent<ZNetView>();
            if (nview != null && nview.IsValid())
            {
                nview.m_persistent = false;
                // Set non-persistent on both ZNetView and ZDO
                nview.GetZDO().Persistent = false;
                nview.GetZDO().Set("tamed", true);
                nview.GetZDO().Set("HaveSaddle".GetStableHashCode(), true);
                nview.GetZDO().Set("TamedName", DragonShouts.DisplayName);
                // Owner UID: scopes this dragon to the local player.
                nview.GetZDO().Set("DragonLord_OwnerUID", player.GetPlayerID());

                Debug.Log("[DragonLord] ZNetView configured: non-persistent, tamed, saddled");
            }

            // Gather audio references BEFORE disabling components.
            GatherStompAudioRefs(mount);

            // Disable boss VFX: ParticleSystems, Lights, AudioSources, LineRenderers, TrailRenderers
            DisableBossVFX(mount);

            // Apply custom dragon scale to the visual model.
            float scale = DragonLordPlugin.DragonScale.Value;
            // Scale is applied only to the "Visual" child, so the root transform keeps its own
            // scale; a value of exactly 1 leaves the child untouched.
            Transform dragonVisual = mount.transform.Find("Visual");
            if (dragonVisual != null && scale != 1f)
            {
                dragonVisual.localScale = Vector3.one * scale;
            }

            // May be null; later steps check for that and fall back to Character.SetTamed.
            MonsterAI cachedAI = mount.GetComponent<MonsterAI>();

            // Reuse an existing Tameable if there is one.
            Tameable tameable = mount.GetComponent<Tameable>();
            // Whether reused or added, the same component is configured below, so both cases end
            // up with identical settings.
            if (tameable == null) tameable = mount.AddComponent<Tameable>();

            // Set taming to instant
            tameable.m_tamingTime = 0f;
            tameable.m_commandable = true;
            tameable.m_fedDuration = 999999f;

            // Wire Tameable's private fields via reflection.
            if (cachedAI != null)
            {
                // Tameable's private references to MonsterAI, Character and ZNetView are assigned
                // directly by name. AccessTools.Field returns null for an absent field, which
                // skips that assignment instead of throwing.
                FieldInfo monsterAIField = AccessTools.Field(typeof(Tameable), "m_monsterAI");
                if (monsterAIField != null) monsterAIField.SetValue(tameable, cachedAI);
            }
            FieldInfo chField = AccessTools.Field(typeof(Tameable), "m_character");
            if (chField != null && character != null) chField.SetValue(tameable, character);
            FieldInfo nvField = AccessTools.Field(typeof(Tameable), "m_nview");
            if (nvField != null && nview != null) nvField.SetValue(tameable, nview);

            // Tame the creature
            if (cachedAI != null)
                cachedAI.MakeTame();
            else if (character != null)
            {
                // Without MonsterAI, the tamed flag is set on Character directly.
                character.SetTamed(true);
            }

            if (nview != null && nview.IsValid())
            {
                // Stamps the last feeding as the current network time in ticks, under the hashed
                // key.
                nview.GetZDO().Set("TameLastFeeding".GetStableHashCode(), ZNet.instance.GetTime().Ticks);
            }

            // Rebind BaseAI.m_tamable to our Tameable.
            BaseAI baseAI = mount.GetComponent<BaseAI>();
            // BaseAI keeps its own reference to a Tameable; it is pointed at the component
            // configured above, so both refer to the same instance.
            if (baseAI != null)
            {
                FieldInfo tamField = AccessTools.Field(typeof(BaseAI), "m_tamable");
                if (tamField != null) tamField.SetValue(baseAI, tameable);
                Debug.Log("[DragonLord] BaseAI.m_tamable cache updated");
            }

            Debug.Log("[DragonLord] Tameable added and tamed");

            // Close MonsterAI detection so it doesn't go hostile
            if (cachedAI != null)
            {
                // Zero view and hear range stop target detection, and a non-aggravatable AI stays
                // non-hostile. The fire, water and flee settings keep it from avoiding or running
                // away from them.
                cachedAI.m_viewRange = 0f;
                cachedAI.m_hearRange = 0f;
                cachedAI.m_aggravatable = false;
                // The dragon doesn't care about fire or water at all.
                cachedAI.m_avoidFire = false;
                cachedAI.m_afraidOfFire = false;
                cachedAI.m_avoidWater = false;
                cachedAI.m_fleeIfNotAlerted = false;
                cachedAI.m_fleeIfLowHealth = 0f;

                // Disable MonsterAI's random flying
                cachedAI.m_randomFly = false;
                // Clears the creature's own flying state so it is not left flying by itself; the
                // descent is driven by SummonCoroutine instead.
                if (character != null)
                    character.m_flying = false;

                Debug.Log("[DragonLord] MonsterAI configured: viewRange=0, randomFly=false, passive (will disable after Start)");
            }

            // Disable expensive AI/locomotion components.
            DisableExpensiveComponents(mount);

            // Published before setup finishes, so any press from now on takes the dismiss path and
            // DespawnDragon can find the object.
            DragonLordPlugin.currentMount = mount;

            // Tells DragonBrain a summon happened; DespawnDragon makes the matching NoteDismissed
            // call.
            DragonBrain.NoteSummoned();
            // Setup continues in a coroutine, and its handle is stored so dismissing can stop it.
            setupCoroutine = StartCoroutine(SetupDragonDeferred(mount, player, tameable, character, cachedAI, nview));
        }

        // Waits a few frames, then builds the saddle, Sadle and mount components and starts the descent.
        private Coroutine setupCoroutine;
        /// <summary>
        /// After each wait, mount and player are rechecked, because the object may have been
        /// dismissed or destroyed meanwhile; a destroyed Unity object compares equal to null. Each
        /// such exit clears isSpawning.
        /// </summary>
        private IEnumerator SetupDragonDeferred(GameObject mount, Player player, Tameable tameable,
                                                Character character, MonsterAI monsterAI, ZNetView nview)
        {
            yield return null;

            if (mount == null)
            {
                isSpawning = false;
                yield break;
            }

            // Activate the visual root if it is inactive.
            Transform visual = mount.transform.Find("Visual");
            // After activating, three more frames pass before bones are searched.
            if (visual != null && !visual.gameObject.activeSelf) visual.gameObject.SetActive(true);
            yield return null;
            yield return null;
            yield return null;

            if (mount == null)
            {
                isSpawning = false;
                yield break;
            }
            if (player == null)
            {
                isSpawning = false;
                yield break;
            }

            if (monsterAI != null)
            {
                // Clearing the follow target keeps MonsterAI from walking after anyone while the
                // Sadle drives movement.
                monsterAI.SetFollowTarget(null);
                Debug.Log("[DragonLord] MonsterAI enabled (no follow target) for Sadle movement");
            }

            // The saddle is parented under the Spine1 bone (falling back to Spine, then the root).
            Transform saddleBone = null;
            Transform spineParent = null;
            // Tries the exact path first, then substring searches. FindBoneRecursive matches with
            // Contains, so "Spine" can also hit any bone whose name merely contains it, whichever
            // is reached first depth-first.
            if (visual != null)
                saddleBone = visual.Find("Armature/Root/Hips/Spine/Spine1");
            if (saddleBone == null)
                saddleBone = FindBoneRecursive(mount.transform, "Spine1");
            if (saddleBone == null)
                saddleBone = FindBoneRecursive(mount.transform, "Spine");
            // Without any spine bone, the saddle hangs from the root, which changes what the local
            // offsets below mean.
            spineParent = saddleBone != null ? saddleBone : mount.transform;

            Debug.Log($"[DragonLord] Saddle bone: {(saddleBone != null ? GetBonePath(saddleBone) : "FALLBACK to root")}");

            GameObject saddleGO = new GameObject("DragonLordSaddle");
            saddleGO.transform.parent = spineParent;
            saddleTransform = saddleGO.transform;
            // These position, rotation and scale values are local to the chosen bone, so they
            // depend on that bone's own transform.
            saddleGO.transform.localPosition = new Vector3(0.0004f, 0.0075f, -0.0038f);
            saddleGO.transform.localEulerAngles = new Vector3(161.25f, 0f, 181.05f);
            saddleGO.transform.localScale = new Vector3(1.955f, 1.925f, 1.65f);
            saddleGO.layer = mount.layer;

            // A small trigger sphere on the saddle object; being a trigger, it does not push the
            // rider or the dragon. Its radius is in local units and scales with the bone.
            SphereCollider saddleCol = saddleGO.AddComponent<SphereCollider>();
            saddleCol.radius = 0.005f;
            saddleCol.isTrigger = true;

            // The rider attaches here: the Sadle gets it as m_attachPoint, and GetMountPoint
            // returns it.
            GameObject attachPoint = new GameObject("MountPoint");
            attachPoint.transform.parent = saddleGO.transform;
            attachPoint.transform.localPosition = new Vector3(0f, -0.0008f, 0.0007f);
            attachPoint.transform.localEulerAngles = new Vector3(231.53f, 0f, 177f);
            mountPointTransform = attachPoint.transform;

            // Sadle gets a 15 m use range, the "attach_asksvin" animation, and the stamina values
            // below.
            Sadle sadle = saddleGO.AddComponent<Sadle>();
            sadle.m_attachPoint = attachPoint.transform;
            sadle.m_maxUseRange = 15f;
            sadle.m_hoverText = "Dragon";
            sadle.m_attachAnimation = "attach_asksvin";
            // No stamina drain while riding.
            sadle.m_maxStamina = 9999f;
            sadle.m_runStaminaDrain = 0f;
            sadle.m_swimStaminaDrain = 0f;
            sadle.m_staminaRegen = 100f;
            sadle.m_staminaRegenHungry = 100f;

            // Detach offset: a world offset relative to the mount, converted into the attach point's local space.
            Vector3 saddleWorldOffset = mount.transform.TransformDirection(new Vector3(0f, 0.5f, -2f));
            // TransformDirection turns (0, 0.5, -2) in the mount's frame into a world direction,
            // 0.5 up and 2 behind, ignoring scale. InverseTransformVector then maps it into the
            // attach point's space, including its scale. Example: with a lossy scale of 0.01, the
            // stored local vector is about 100 times longer.
            sadle.m_detachOffset = attachPoint.transform.InverseTransformVector(saddleWorldOffset);
            Debug.Log($"[DragonLord] Sadle detach offset: local {sadle.m_detachOffset:F4} (mount point lossy scale {attachPoint.transform.lossyScale:F1})");

            // Report Sadle's private field wiring
            FieldInfo nvField = AccessTools.Field(typeof(Sadle), "m_nview");
            FieldInfo chField = AccessTools.Field(typeof(Sadle), "m_character");
            FieldInfo tamField = AccessTools.Field(typeof(Sadle), "m_tambable");
            FieldInfo monsterAIField = AccessTools.Field(typeof(Sadle), "m_monsterAI");
            // These private fields are only read here, to log whether each one is filled; nothing
            // is assigned to Sadle by reflection. A missing field logs as false.
            Debug.Log($"[DragonLord] Sadle wiring: nview={nvField != null && nvField.GetValue(sadle) != null}, char={chField != null && chField.GetValue(sadle) != null}, tamb={tamField != null && tamField.GetValue(sadle) != null}, ai={monsterAIField != null && monsterAIField.GetValue(sadle) != null}");

            // Wire Sadle to Tameable
            if (tameable != null)
            {
                // Links the Tameable to the new Sadle, keeps the saddle from dropping on death,
                // and calls the private SetSaddle(true) by reflection. When that method is not
                // found, only the log line runs.
                tameable.m_saddle = sadle;
                tameable.m_dropSaddleOnDeath = false;
                MethodInfo setSaddleMethod = AccessTools.Method(typeof(Tameable), "SetSaddle");
                if (setSaddleMethod != null)
                    setSaddleMethod.Invoke(tameable, new object[] { true });
                Debug.Log("[DragonLord] Tameable.SetSaddle(true) called");
            }

            // Create visual-only saddle mesh
            saddleVisualTransform = CreateSaddleVisual(saddleGO.transform);
            
            // Add DragonLordMount component to main prefab
            DragonLordMount mountScript = mount.AddComponent<DragonLordMount>();
            // The first Animator found under the mount is used by the mount script;
            // SummonCoroutine later looks it up the same way.
            mountScript.animator = mount.GetComponentInChildren<Animator>();

            // Find neck bones for head aiming
            FindAndAssignNeckBones(mount, mountScript);

            // Apply saved GUI values
            DragonLordGUI.ApplySavedValues(mountScript);
            // ApplySavedValues runs first. ApplyDragonColors reads its tint from
            // DragonLordMount.Instance, not from mountScript, and does nothing when that is null.
            ApplyDragonColors(mount);
            
            // Preload fire-breath prefabs
            mountScript.PreloadFireBreath();
            
            // Configure ground stomp audio from the gathered refs
            if (stompFootSteps != null)
                mountScript.ConfigureGroundStomp(stompFootSteps, stompAnimEvents, stompAudioSources, stompOrigMute, stompOrigVol);

            // Attach breath/melee/brain/combat/commands on top of this mount.
            try
            {
                // Init order matters: combat receives brain and breath, and commands receives
                // brain and combat, so each is created after what it is given. An exception stops
                // the chain at that point and leaves later components unadded, but the mount
                // script and saddle stay in place.
                mountScript.breath = mount.AddComponent<DragonBreath>();
                mountScript.breath.Init(mountScript);
                mountScript.melee = mount.AddComponent<DragonMelee>();
                mountScript.melee.Init(mountScript);
                mountScript.brain = mount.AddComponent<DragonBrain>();
                mountScript.brain.Init(mountScript);
                mountScript.combat = mount.AddComponent<DragonCombat>();
                mountScript.combat.Init(mountScript, mountScript.brain, mountScript.breath);
                mountScript.commands = mount.AddComponent<DragonCommands>();
                mountScript.commands.Init(mountScript, mountScript.brain, mountScript.combat);
            }
            catch (Exception ex)
            {
                Debug.LogError("[DragonLord] v2 component setup failed (the dragon still works as a mount): " + ex);
            }

            // Marks the mount as summoning before the descent starts; SummonCoroutine later calls
            // TransitionToGrounded.
            mountScript.currentState = DragonLordMount.MountState.Summoning;
            isSpawning = false;
            
            // Writes the diagnostic dump only when the plugin's diagnostics setting is on.
            if (DragonLordPlugin.DiagnosticsEnabled.Value)
                LogDiagnostics(mount, mountScript.animator, saddleBone);

            // Glide down to 1 m above the ground (or above the player's height).
            float landingY = hasGround ? groundY + 1f : player.transform.position.y + 1f;
            // Lands at the spawn column's X and Z, 1 m above the ground height found in
            // SummonOrRecall or, lacking one, 1 m above the player's current height. Example:
            // ground at 25 gives a landing height of 26, so a dragon spawned at 85 drops 59 m.
            Vector3 groundPos = new Vector3(spawnPos.x, landingY, spawnPos.z);
            summonCoroutine = StartCoroutine(SummonCoroutine(mount, groundPos));

            Debug.Log("[DragonLord] V3 full creature dragon mount spawned!");
        }

        // ---------------------------------------------------------------
        // Anti-flicker disables
        // ---------------------------------------------------------------
        private static void DisableBossVFX(GameObject mount)
        {
            // ParticleSystems
            foreach (var ps in mount.GetComponentsInChildren<ParticleSystem>(true))
            {
                // Includes inactive children. StopEmittingAndClear also removes particles already
                // alive, and disabling emission keeps a later Play from emitting anything. Below,
                // every AudioSource is muted with volume 0, after the stomp audio's original
                // settings were recorded.
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                var emission = ps.emission;
                emission.enabled = false;
            }
            // Light components
            foreach (var light in mount.GetComponentsInChildren<Light>(true))
                light.enabled = false;
            // AudioSources
            foreach (var audio in mount.GetComponentsInChildren<AudioSource>(true))
            { audio.mute = true; audio.volume = 0f; }
            // LineRenderers
            foreach (var lr in mount.GetComponentsInChildren<LineRenderer>(true))
                lr.enabled = false;
            // TrailRenderers
            foreach (var tr in mount.GetComponentsInChildren<TrailRenderer>(true))
                tr.enabled = false;
        }
        
        // Disable expensive AI/locomotion components on the mount.
        private static void DisableExpensiveComponents(GameObject mount)
        {
            // Counts every component switched off, inactive ones included, for the log. The
            // FootStep and CharacterAnimEvent components disabled here are the same ones later
            // handed to ConfigureGroundStomp.
            int disabled = 0;
            foreach (var evt in mount.GetComponentsInChildren<CharacterAnimEvent>(true))
            { evt.enabled = false; disabled++; }
            foreach (var fs in mount.GetComponentsInChildren<FootStep>(true))
            { fs.enabled = false; disabled++; }
            foreach (var ra in mount.GetComponentsInChildren<RandomAnimation>(true))
            { ra.enabled = false; disabled++; }
            foreach (var lod in mount.GetComponentsInChildren<LODGroup>(true))
            { lod.enabled = false; disabled++; }
            foreach (var agent in mount.GetComponentsInChildren<UnityEngine.AI.NavMeshAgent>(true))
            { agent.enabled = false; disabled++; }
            Debug.Log($"[DragonLord] Disabled {disabled} expensive components");
        }
        
        // Cache audio references for ground stomp, with their original mute/volume.
        private void GatherStompAudioRefs(GameObject mount)
        {
            // Collect FootStep and CharacterAnimEvent from the entire hierarchy
            stompFootSteps = mount.GetComponentsInChildren<FootStep>(true);
            // GetComponentsInChildren returns an empty array rather than null, so after this call
            // both arrays exist and the null check before ConfigureGroundStomp passes.
            stompAnimEvents = mount.GetComponentsInChildren<CharacterAnimEvent>(true);

            // Collect AudioSources on each component's GameObject, parent, and children
            HashSet<AudioSource> audioSet = new HashSet<AudioSource>();
            // The HashSet drops duplicates when several components reach the same AudioSource,
            // such as a FootStep and an AnimEvent on one object.
            for (int i = 0; i < stompFootSteps.Length; i++)
                if (stompFootSteps[i] != null)
                    CollectNearbyAudio(stompFootSteps[i].transform, audioSet);
            for (int i = 0; i < stompAnimEvents.Length; i++)
                if (stompAnimEvents[i] != null)
                    CollectNearbyAudio(stompAnimEvents[i].transform, audioSet);

            // Copies the set into three arrays of equal length in one pass, so index i refers to
            // the same source in each. The mute flag and volume are read now, before
            // DisableBossVFX changes them.
            stompAudioSources = new AudioSource[audioSet.Count];
            stompOrigMute = new bool[audioSet.Count];
            stompOrigVol = new float[audioSet.Count];
            int idx = 0;
            foreach (var src in audioSet)
            {
                stompAudioSources[idx] = src;
                stompOrigMute[idx] = src.mute;
                stompOrigVol[idx] = src.volume;
                idx++;
            }

            Debug.Log($"[DragonLord] Stomp audio gathered: {stompFootSteps.Length} FootStep, " +
                      $"{stompAnimEvents.Length} AnimEvent, {stompAudioSources.Length} AudioSource");
        }

        /// <summary>
        /// Looks one level each way: the transform itself, its direct parent, and its direct
        /// children; deeper descendants are not included.
        /// </summary>
        private static void CollectNearbyAudio(Transform t, HashSet<AudioSource> set)
        {
            foreach (var src in t.GetComponents<AudioSource>())
                set.Add(src);
            if (t.parent != null)
                foreach (var src in t.parent.GetComponents<AudioSource>())
                    set.Add(src);
            for (int j = 0; j < t.childCount; j++)
                foreach (var src in t.GetChild(j).GetComponents<AudioSource>())
                    set.Add(src);
        }

        // Helper: Find Neck -> Neck2 -> Neck3 -> Head -> Jaw bones
        private static void FindAndAssignNeckBones(GameObject mount, DragonLordMount mountScript)
        {
            // Each bone is searched only under the one found before it, so the chain is followed
            // in order, and a missing link leaves the later bones null. FindBoneRecursive looks
            // only at children, so the bone being searched under is never matched itself. Jaw is
            // assigned even when it is not found.
            Transform neck = FindBoneRecursive(mount.transform, "Neck");
            if (neck != null) {
                mountScript.neckBone = neck;
                Transform neck2 = FindBoneRecursive(neck, "Neck2");
                if (neck2 != null) {
                    mountScript.neck2Bone = neck2;
                    Transform neck3 = FindBoneRecursive(neck2, "Neck3");
                    if (neck3 != null) {
                        mountScript.neck3Bone = neck3;
                        // Find Head under Neck3
                        Transform head = FindBoneRecursive(neck3, "Head");
                        if (head != null) {
                            mountScript.headBone = head;
                            Transform jaw = FindBoneRecursive(head, "Jaw");
                            mountScript.jawBone = jaw;
                        }
                    }
                }
                Debug.Log($"[DragonLord] Neck chain: Neck={mountScript.neckBone != null} Neck2={mountScript.neck2Bone != null} Neck3={mountScript.neck3Bone != null} Head={mountScript.headBone != null} Jaw={mountScript.jawBone != null}");
            } else {
                Debug.LogWarning("[DragonLord] No Neck bone found — head aiming disabled");
            }
        }

        // ---------------------------------------------------------------
        // Smooth descent instead of instant teleport
        // ---------------------------------------------------------------

        private Vector3 spawnPos;
        private bool hasGround;
        private float groundY;

        /// <summary>
        /// Moves the mount from its position to groundPos over 4 seconds, plays the landing, waits,
        /// and only then re-enables AI and Sadle. The whole sequence takes at least 8.5 seconds
        /// before summonFinished is set.
        /// </summary>
        private IEnumerator SummonCoroutine(GameObject mount, Vector3 groundPos)
        {
            // Keep the rigidbody kinematic and AI/Sadle disabled while descending.
            Rigidbody rb = mount.GetComponent<Rigidbody>();
            // Kinematic, so gravity and collision responses don't move the body while the
            // transform is set each frame. The prior enabled state of AI and Sadle is recorded, so
            // the restore below returns them to what they were rather than forcing them on.
            if (rb != null) rb.isKinematic = true;
            MonsterAI ai = mount.GetComponent<MonsterAI>();
            Sadle sadle = mount.GetComponentInChildren<Sadle>();
            bool aiWasEnabled = ai != null && ai.enabled;
            bool sadleWasEnabled = sadle != null && sadle.enabled;
            if (ai != null) ai.enabled = false;
            if (sadle != null) sadle.enabled = false;
            Animator anim = mount.GetComponentInChildren<Animator>();

            Debug.Log($"[DragonLord] Summon start: kinematic={(rb != null ? rb.isKinematic.ToString() : "null")}, " +
                      $"AI={(ai != null ? ai.enabled.ToString() : "null")}, " +
                      $"Sadle={(sadle != null ? sadle.enabled.ToString() : "null")}");

            Vector3 startPos = mount.transform.position;
            float duration = 4.0f;
            float elapsed = 0f;

            Debug.Log($"[DragonLord] Summon: descending from ({startPos.x:F1},{startPos.y:F1},{startPos.z:F1}) to ({groundPos.x:F1},{groundPos.y:F1},{groundPos.z:F1})");

            while (elapsed < duration)
            {
                if (mount == null) yield break;

                elapsed += Time.deltaTime;
                // Clamp01 caps t at 1 on the frame that passes the duration. Example: halfway
                // through, t = 0.5 gives ease 0.25, a quarter of the drop; at t = 0.9, 81 % is
                // covered.
                float t = Mathf.Clamp01(elapsed / duration);
                // Ease-in: a steady glide that accelerates as it nears the ground.
                float ease = t * t;  // ease-in
                mount.transform.position = Vector3.Lerp(startPos, groundPos, ease);

                if (anim != null)
                {
                    // Set every frame, and the safe setter skips either parameter if the
                    // controller lacks it.
                    SetAnimatorSafe(anim, "flying", true);
                    SetAnimatorSafe(anim, "forward_speed", 3.0f);
                }

                yield return null;
            }

            // The mount may have been destroyed during the last frame's yield.
            if (mount == null) yield break;

            // SNAP to ground
            mount.transform.position = groundPos;
            // Re-enable rigidbody dynamics after descent
            if (rb != null) rb.isKinematic = false;

            if (anim != null)
            {
                // Fired as a trigger, and only if the controller has a trigger with this name.
                SetAnimatorSafe(anim, "fly_land");
            }

            // Wait a physics frame for rigidbody to settle
            yield return new WaitForFixedUpdate();

            Debug.Log($"[DragonLord] Summon landed: kinematic={(rb != null ? rb.isKinematic.ToString() : "null")}");
            // 1.5 s for the landing animation before the flying flag and speed are cleared.
            yield return new WaitForSeconds(1.5f);
            if (anim != null)
            {
                SetAnimatorSafe(anim, "flying", false);
                SetAnimatorSafe(anim, "forward_speed", 0f);
            }
            // Rechecks the mount after the waits. Without the mount script, the grounded
            // transition and landing effects are skipped, but AI and Sadle are still restored
            // below.
            DragonLordMount mountScript = mount != null ? mount.GetComponent<DragonLordMount>() : null;
            if (mountScript != null)
            {
                mountScript.TransitionToGrounded();
                Debug.Log("[DragonLord] Summon: descent complete, transitioning to Grounded");
                mountScript.LandingThud();
                mountScript.PlayLandingRoar();
            }

            // The Sadle stays disabled until this 3 s wait ends, so the dragon cannot be mounted
            // during the landing roar.
            yield return new WaitForSeconds(3.0f);

            // Re-enable MonsterAI + Sadle after the landing roar.
            if (ai != null) ai.enabled = aiWasEnabled;
            if (sadle != null) sadle.enabled = sadleWasEnabled;
            Debug.Log("[DragonLord] Summon: AI/Sadle re-enabled after landing roar");

            // summonFinished is set only after the full sequence; summonCoroutine is cleared last,
            // so the handle stays stoppable until the end.
            if (mountScript != null) mountScript.summonFinished = true;

            if (Player.m_localPlayer != null)
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, "DragonLord has landed!");

            summonCoroutine = null;
        }


        // ---------------------------------------------------------------
        // Cached Saddle mesh visual (taken from the Asksvin prefab once)
        // ---------------------------------------------------------------
        private static Mesh cachedSaddleMesh;
        private static Material[] cachedSaddleMaterials;

        /// <summary>
        /// Returns a child showing the saddle mesh taken from the "Asksvin" prefab. It returns null
        /// when that prefab, its Sadle or a skinned renderer is missing, or when anything throws.
        /// The mesh and materials are kept in static fields, so later summons skip extraction. A
        /// failed extraction leaves the cache null and is retried on the next call.
        /// </summary>
        private Transform CreateSaddleVisual(Transform parent)
        {
            try
            {
                // Cache the mesh once.
                if (cachedSaddleMesh == null)
                {
                    GameObject sadProto =
                        ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Asksvin") : null;
                    if (sadProto == null) return null;

                    // A temporary instance is spawned at y -500 only to bake the skinned mesh. The
                    // finally block removes it even if baking or filtering throws, using
                    // ZNetView.Destroy when the instance has a ZNetView.
                    GameObject tempGo = UnityEngine.GameObject.Instantiate(
                        sadProto, new Vector3(0, -500, 0), Quaternion.identity);
                    try
                    {
                        Sadle sadleComp = tempGo.GetComponentInChildren<Sadle>(true);
                        SkinnedMeshRenderer rend = sadleComp != null
                            ? sadleComp.GetComponentInChildren<SkinnedMeshRenderer>(true) : null;
                        if (rend != null)
                        {
                            Mesh bakedMesh = new Mesh();
                            rend.BakeMesh(bakedMesh);

                            // Keep only the triangles above the cutoff and within the X limit.
                            cachedSaddleMesh = SplitMeshFiltered(bakedMesh, saddleCutoffY, 0.45f);
                            // sharedMaterials gives the prefab's own material objects, which every
                            // saddle visual then uses.
                            cachedSaddleMaterials = rend.sharedMaterials;
                        }
                    }
                    finally
                    {
                        ZNetView tempNview = tempGo.GetComponent<ZNetView>();
                        if (tempNview != null) tempNview.Destroy();
                        else UnityEngine.Object.Destroy(tempGo);
                    }
                }

                if (cachedSaddleMesh == null) return null;

                GameObject vis = new GameObject("DragonSaddleVisual");
                vis.transform.SetParent(parent);
                vis.transform.localPosition = Vector3.zero;
                vis.transform.localRotation = Quaternion.identity;
                // 0.002 scales the baked mesh into the saddle object's local units. The cached
                // mesh is shared by every visual through sharedMesh, so editing it changes all of
                // them.
                vis.transform.localScale = Vector3.one * 0.002f;

                MeshFilter mf = vis.AddComponent<MeshFilter>();
                mf.sharedMesh = cachedSaddleMesh;

                MeshRenderer mr = vis.AddComponent<MeshRenderer>();
                mr.sharedMaterials = cachedSaddleMaterials;

                return vis.transform;
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[DragonLord] Saddle visual failed: {ex.Message}");
                return null;
            }
        }


        /// <summary>
        /// Builds a new mesh from only the triangles whose three vertices all have y above cutoffY
        /// and |x| below maxX; a triangle with any vertex outside is dropped whole. Example:
        /// vertices at y -1.0, -0.5 and -1.2 with cutoff -1.1 are rejected because of -1.2.
        /// </summary>
        private static Mesh SplitMeshFiltered(Mesh source, float cutoffY, float maxX)
        {
            Vector3[] verts = source.vertices;
            Vector3[] norms = source.normals;
            Vector2[] uvs = source.uv;
            Color[] colors = source.colors;

            // oldToNew maps each kept source vertex to its new index, so a vertex shared by
            // several kept triangles is copied once, and vertices used only by dropped triangles
            // are left out.
            Dictionary<int, int> oldToNew = new Dictionary<int, int>();
            List<Vector3> nV = new List<Vector3>();
            List<Vector3> nN = new List<Vector3>();
            List<Vector2> nU = new List<Vector2>();
            List<Color> nC = new List<Color>();

            int subMeshCount = source.subMeshCount;
            List<List<int>> newSubs = new List<List<int>>();

            for (int s = 0; s < subMeshCount; s++)
            {
                int[] tris = source.GetTriangles(s);
                List<int> ns = new List<int>();

                for (int t = 0; t < tris.Length; t += 3)
                {
                    int i0 = tris[t], i1 = tris[t + 1], i2 = tris[t + 2];
                    if (verts[i0].y > cutoffY && verts[i1].y > cutoffY && verts[i2].y > cutoffY &&
                        Mathf.Abs(verts[i0].x) < maxX && Mathf.Abs(verts[i1].x) < maxX && Mathf.Abs(verts[i2].x) < maxX)
                    {
                        foreach (int idx in new int[] { i0, i1, i2 })
                        {
                            if (!oldToNew.ContainsKey(idx))
                            {
                                oldToNew[idx] = nV.Count;
                                nV.Add(verts[idx]);
                                // An attribute is copied only when its source array covers that
                                // index. Below, each list is assigned only if it ended up as long
                                // as the vertex list, so a missing or short attribute array is
                                // dropped rather than misaligned.
                                if (norms.Length > idx) nN.Add(norms[idx]);
                                if (uvs.Length > idx) nU.Add(uvs[idx]);
                                if (colors.Length > idx) nC.Add(colors[idx]);
                            }
                            ns.Add(oldToNew[idx]);
                        }
                    }
                }
                newSubs.Add(ns);
            }

            Mesh result = new Mesh();
            result.vertices = nV.ToArray();
            if (nN.Count == nV.Count) result.normals = nN.ToArray();
            if (nU.Count == nV.Count) result.uv = nU.ToArray();
            if (nC.Count == nV.Count) result.colors = nC.ToArray();

            // The submesh count is kept even when a submesh loses all its triangles, so submesh i
            // still lines up with material i of the source renderer.
            result.subMeshCount = subMeshCount;
            for (int i = 0; i < subMeshCount; i++)
                result.SetTriangles(newSubs[i].ToArray(), i);

            result.RecalculateBounds();
            return result;
        }

        /// <summary>
        /// Keyed by Animator instance ID and never cleared: the parameter list is read once per
        /// Animator and reused for every later lookup.
        /// </summary>
        private static Dictionary<int, AnimatorControllerParameter[]> animParamCache = new Dictionary<int, AnimatorControllerParameter[]>();

        private static AnimatorControllerParameter[] GetCachedParams(Animator anim)
        {
            int id = anim.GetInstanceID();
            AnimatorControllerParameter[] p;
            if (!animParamCache.TryGetValue(id, out p))
            {
                p = anim.parameters;
                animParamCache[id] = p;
            }
            return p;
        }

        public static void ApplyDragonColors(GameObject mount)
        {
            // Only renderers under "Visual" that are active are coloured, since
            // GetComponentsInChildren is called without including inactive ones.
            if (mount == null || DragonLordMount.Instance == null) return;
            Transform vis = mount.transform.Find("Visual");
            if (vis == null) return;

            DragonLordMount mountScript = DragonLordMount.Instance;
            foreach (var renderer in vis.GetComponentsInChildren<SkinnedMeshRenderer>())
            {
                // Renderers whose lowercased name contains "eye", "glow" or "emissive" keep their
                // original look.
                string rname = renderer.gameObject.name.ToLower();
                if (rname.Contains("eye") || rname.Contains("glow") || rname.Contains("emissive"))
                {
                    Debug.Log($"[DragonLord] Skipping eye/glow renderer: {renderer.gameObject.name}");
                    continue;
                }

                // renderer.material gives this renderer its own material instance, so the tint
                // does not touch the shared material. Each shader property is set only if the
                // material declares it.
                Material mat = renderer.material;
                if (mat.HasProperty("_Color")) mat.SetColor("_Color", mountScript.bodyTintColor);
                if (mat.HasProperty("_Hue")) mat.SetFloat("_Hue", mountScript.hueShift);
                if (mat.HasProperty("_Saturation")) mat.SetFloat("_Saturation", mountScript.saturationShift);
                if (mat.HasProperty("_Value")) mat.SetFloat("_Value", mountScript.valueShift);
            }
            Debug.Log("[DragonLord] Dragon colors applied");
        }

        /// <summary>
        /// Writes a parameter only if the controller has one with this exact name and type, so a
        /// missing or differently typed parameter is skipped silently instead of Animator logging a
        /// warning. The loop stops at the first match.
        /// </summary>
        public static void SetAnimatorSafe(Animator anim, string param, bool value)
        {
            AnimatorControllerParameter[] ps = GetCachedParams(anim);
            for (int i = 0; i < ps.Length; i++)
            {
                if (ps[i].name == param && ps[i].type == AnimatorControllerParameterType.Bool)
                { anim.SetBool(param, value); break; }
            }
        }
        public static void SetAnimatorSafe(Animator anim, string param, float value)
        {
            AnimatorControllerParameter[] ps = GetCachedParams(anim);
            for (int i = 0; i < ps.Length; i++)
            {
                if (ps[i].name == param && ps[i].type == AnimatorControllerParameterType.Float)
                { anim.SetFloat(param, value); break; }
            }
        }
        /// <summary>
        /// Trigger variant: fires only when a Trigger parameter with this name exists; a Bool with
        /// the same name is left alone.
        /// </summary>
        public static void SetAnimatorSafe(Animator anim, string param)
        {
            AnimatorControllerParameter[] ps = GetCachedParams(anim);
            for (int i = 0; i < ps.Length; i++)
            {
                if (ps[i].name == param && ps[i].type == AnimatorControllerParameterType.Trigger)
                { anim.SetTrigger(param); break; }
            }
        }
        /// <summary>
        /// The hash overloads compare nameHash, the Animator.StringToHash value of the parameter
        /// name, with the same type check.
        /// </summary>
        public static void SetAnimatorSafe(Animator anim, int hash, bool value)
        {
            AnimatorControllerParameter[] ps = GetCachedParams(anim);
            for (int i = 0; i < ps.Length; i++)
            {
                if (ps[i].nameHash == hash && ps[i].type == AnimatorControllerParameterType.Bool)
                { anim.SetBool(hash, value); break; }
            }
        }
        public static void SetAnimatorSafe(Animator anim, int hash, float value)
        {
            AnimatorControllerParameter[] ps = GetCachedParams(anim);
            for (int i = 0; i < ps.Length; i++)
            {
                if (ps[i].nameHash == hash && ps[i].type == AnimatorControllerParameterType.Float)
                { anim.SetFloat(hash, value); break; }
            }
        }

        // ---------------------------------------------------------------
        // Helper: Recursive bone finder (name contains)
        // ---------------------------------------------------------------
        private static Transform FindBoneRecursive(Transform parent, string nameContains)
        {
            // Depth-first pre-order search by substring: a child is tested before its own
            // descendants and before later siblings, and the first match wins. The parent itself
            // is never tested.
            foreach (Transform child in parent)
            {
                if (child.name.Contains(nameContains))
                    return child;
                
                Transform found = FindBoneRecursive(child, nameContains);
                if (found != null)
                    return found;
            }
            return null;
        }


        // ---------------------------------------------------------------
        // Helper: Get full bone path for diagnostics
        // ---------------------------------------------------------------
        private static string GetBonePath(Transform bone)
        {
            // Walks up to the scene root, prefixing each ancestor's name. Example: bone C under B
            // under A gives "A/B/C".
            string path = bone.name;
            Transform parent = bone.parent;
            while (parent != null)
            {
                path = parent.name + "/" + path;
                parent = parent.parent;
            }
            return path;
        }

        // ---------------------------------------------------------------
        // Helper: Safe method invoke via reflection
        // ---------------------------------------------------------------
        private static void TryInvokeMethod(object target, string methodName)
        {
            // AccessTools.Method also finds non-public methods. The method is invoked with no
            // arguments, so it has to take none, and a missing name only logs a warning.
            var method = AccessTools.Method(target.GetType(), methodName);
            if (method != null)
            {
                method.Invoke(target, null);
            }
            else
            {
                Debug.LogWarning($"[DragonLord] Method {methodName} not found on {target.GetType().Name}");
            }
        }

        // ---------------------------------------------------------------
        // Diagnostics helpers
        // ---------------------------------------------------------------
        public static void LogBoneHierarchy(Transform root, int depth)
        {
            // Logs the whole subtree in pre-order, indented by two spaces per level of depth.
            string indent = new string(' ', depth * 2);
            Debug.Log($"[DragonLord]   {indent}{root.name}");
            foreach (Transform child in root)
            {
                LogBoneHierarchy(child, depth + 1);
            }
        }

        public static void LogAnimatorParams(Animator anim)
        {
            Debug.Log("[DragonLord] === ANIMATOR PARAMS ===");
            if (anim == null)
            {
                Debug.Log("[DragonLord]   (no animator)");
                return;
            }

            // Values are read live from the Animator; a trigger has no readable value and prints a
            // placeholder.
            Debug.Log($"[DragonLord]   Parameter count: {anim.parameterCount}");

            foreach (var p in GetCachedParams(anim))
            {
                string valStr = "";
                switch (p.type)
                {
                    case AnimatorControllerParameterType.Bool:
                        valStr = anim.GetBool(p.name).ToString();
                        break;
                    case AnimatorControllerParameterType.Float:
                        valStr = anim.GetFloat(p.name).ToString("F2");
                        break;
                    case AnimatorControllerParameterType.Int:
                        valStr = anim.GetInteger(p.name).ToString();
                        break;
                    case AnimatorControllerParameterType.Trigger:
                        valStr = "(trigger)";
                        break;
                }
                Debug.Log($"[DragonLord]   {p.name} ({p.type}) = {valStr}");
            }
        }

        /// <summary>
        /// Logs the root's components, the Visual bone tree, the animator parameters, the saddle
        /// bone's path and position, and the Character's boss flags.
        /// </summary>
        public void LogDiagnostics(GameObject mount, Animator anim, Transform saddleBone)
        {
            Debug.Log("[DragonLord] ============ V3 SPAWN DIAGNOSTICS ============");
            
            // Component list
            Debug.Log("[DragonLord] === COMPONENTS ===");
            foreach (var comp in mount.GetComponents<Component>())
            {
                if (comp != null)
                    Debug.Log($"[DragonLord]   {comp.GetType().Name}");
            }

            // Bone hierarchy in Visual
            Transform visual = mount.transform.Find("Visual");
            if (visual != null)
            {
                Debug.Log("[DragonLord] === BONE HIERARCHY ===");
                LogBoneHierarchy(visual, 0);
            }

            // Animator params
            LogAnimatorParams(anim);

            // Saddle seat
            if (saddleBone != null)
            {
                Debug.Log($"[DragonLord] Saddle bone: {GetBonePath(saddleBone)}");
                Debug.Log($"[DragonLord] Saddle world pos: ({saddleBone.position.x:F1}, {saddleBone.position.y:F1}, {saddleBone.position.z:F1})");
            }

            // Character boss flags
            Character ch = mount.GetComponent<Character>();
            if (ch != null)
            {
                Debug.Log($"[DragonLord] Character: boss={ch.m_boss}, bossEvent='{ch.m_bossEvent}', faction={ch.m_faction}, tamed={ch.IsTamed()}");
            }
            
            Debug.Log("[DragonLord] ============ END DIAGNOSTICS ============");
        }

        // ---------------------------------------------------------------
        // Despawn dragon (proper ZNetView destroy)
        // ---------------------------------------------------------------
        public void DespawnDragon()
        {
            // Order matters: DragonBrain is told first, GUI values are saved while
            // DragonLordMount.Instance still exists, and the rider is force-dismounted before the
            // object carrying the Sadle is destroyed.
            DragonBrain.NoteDismissed();

            // Save slider values before despawn
            if (DragonLordMount.Instance != null)
                DragonLordGUI.SaveValues(DragonLordMount.Instance);

            // Force dismount first if mounted
            if (DragonLordMount.Instance != null && DragonLordMount.IsMounted())
            {
                DragonLordMount.Instance.Dismount(force: true);
            }

            if (DragonLordPlugin.currentMount != null)
            {
                ZNetView nview = DragonLordPlugin.currentMount.GetComponent<ZNetView>();

                // A networked object is destroyed through ZNetView after ClaimOwnership makes the
                // local client its owner, while an object without a ZNetView gets plain
                // Object.Destroy. When a ZNetView exists but ZNet or ZNetScene is missing, neither
                // branch runs, yet the references below are still cleared.
                if (nview != null && ZNet.instance != null && ZNetScene.instance != null)
                {
                    // Destroy through the ZNet system
                    nview.ClaimOwnership();
                    nview.Destroy();
                }
                else if (nview == null)
                {
                    // No ZNetView — safe to Destroy() directly
                    UnityEngine.Object.Destroy(DragonLordPlugin.currentMount);
                }
            }

            // Cleared in every case, so the next SummonOrRecall press starts a fresh summon.
            DragonLordPlugin.currentMount = null;
            mountPointTransform = null;
            saddleVisualTransform = null;
            saddleTransform = null;
        }

        public Transform GetMountPoint()
        {
            // Null until SetupDragonDeferred has built the saddle, and again after DespawnDragon.
            return mountPointTransform;
        }

        public Transform GetSaddleTransform()
        {
            // Returns the cosmetic saddle mesh, not the Sadle object; null before setup, after
            // despawn, or when the visual could not be built.
            return saddleVisualTransform;
        }

        public Transform GetSaddleGO()
        {
            // Returns the object carrying the Sadle component.
            return saddleTransform;
        }
    }
}
