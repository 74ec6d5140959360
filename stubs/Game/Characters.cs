// Stand-in for the game's creatures (global namespace): Character (health kept in its ZDO, faction, boss
// fields, walking/flying/swimming driven by SetMoveDir/SetLookDir/SetRun in the fixed step, damage and
// death), Humanoid, HitData, FootStep, Projectile, ItemDrop and the small helper types around them.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>Something a player can take control of (a saddle): it receives the player's controls.</summary>
public interface IDoodadController
{
    void OnUseStop(Player player);
    void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block);
    bool IsValid();
}

/// <summary>One hit: its damage by type, where and from where it lands, and who dealt it.</summary>
public class HitData
{
    public enum HitType
    {
        Undefined = 0,
        EnemyHit = 1,
        PlayerHit = 2,
        Fall = 3,
        Tree = 13,
        CinderFire = 20
    }

    public enum DamageModifier
    {
        Normal,
        Resistant,
        Weak,
        Immune,
        Ignore,
        VeryResistant,
        VeryWeak
    }

    public struct DamageTypes
    {
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_chop;
        public float m_pickaxe;
        public float m_fire;
        public float m_frost;
        public float m_lightning;
        public float m_poison;
        public float m_spirit;

        /// <summary>The damage a creature takes: chop and pickaxe only work on trees and rocks.</summary>
        public float GetTotalDamage()
        {
            return m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        }
    }

    public DamageTypes m_damage;
    public bool m_dodgeable;
    public bool m_blockable;
    public bool m_ranged;
    public bool m_ignorePVP;
    public int m_toolTier;
    public float m_pushForce;
    public float m_backstabBonus = 1f;
    public float m_staggerMultiplier = 1f;
    public Vector3 m_point = Vector3.zero;
    public Vector3 m_dir = Vector3.zero;
    public int m_statusEffectHash;
    public byte m_itemWorldLevel;
    public HitType m_hitType;
    public int m_weakSpot = -1;
    public Collider m_hitCollider;
    public float m_radius;

    private Character m_attacker;

    public void SetAttacker(Character attacker)
    {
        m_attacker = attacker;
    }

    public Character GetAttacker()
    {
        return m_attacker;
    }

    public float GetTotalDamage()
    {
        return m_damage.GetTotalDamage();
    }
}

/// <summary>
/// A living creature. Health lives in the ZDO ("health"/"max_health") when the object has one. Each fixed
/// step the body walks (turns toward the look direction, velocity toward the move direction), flies or
/// swims; Damage lowers the health and kills it at zero.
/// </summary>
public class Character : MonoBehaviour, IDestructible
{
    public enum Faction
    {
        Players,
        AnimalsVeg,
        ForestMonsters,
        Boss,
        PlayerSpawned,
        TrainingDummy
    }

    public enum GroundTiltType
    {
        None
    }

    // The game's dungeons sit far above the world; a position up there counts as indoors.
    private const float InteriorHeight = 4000f;
    private const float GroundReach = 0.3f;

    private static readonly List<Character> s_characters = new List<Character>();
    private static readonly RaycastHit[] s_groundHits = new RaycastHit[16];
    private static int s_groundMask;

    public string m_name = "";
    public string m_group = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_boss;
    public bool m_dontHideBossHud;
    public string m_bossEvent = "";
    public int m_bossOrder;
    public string m_defeatSetGlobalKey = "";
    public string m_dreamCinematic = "";
    public bool m_killedForAchievements;
    public bool m_aiSkipTarget;
    public bool m_aiCannotTargetOthers;
    public bool m_hideHud;
    public float m_health = 10f;

    public float m_speed = 4f;
    public float m_walkSpeed = 1.6f;
    public float m_runSpeed = 7f;
    public float m_turnSpeed = 300f;
    public float m_runTurnSpeed = 300f;
    public float m_acceleration = 1f;
    public float m_jumpForce = 8f;
    public GroundTiltType m_groundTilt;

    public bool m_flying;
    public float m_flySlowSpeed = 5f;
    public float m_flyFastSpeed = 12f;
    public float m_flyTurnSpeed = 90f;
    public EffectList m_flyingContinuousEffect = new EffectList();

    public bool m_canSwim = true;
    public float m_swimDepth = 1.5f;
    public bool m_tolerateWater = true;
    public bool m_tolerateFire;
    public bool m_tolerateSmoke = true;

    protected ZNetView m_nview;
    protected Rigidbody m_body;
    protected CapsuleCollider m_collider;
    protected BaseAI m_baseAI;

    private Vector3 m_moveDir = Vector3.zero;
    private Vector3 m_lookDir = Vector3.forward;
    private bool m_run;
    private bool m_walk;
    // The walking velocity the body is brought toward, remembered between fixed steps.
    private Vector3 m_currentVel = Vector3.zero;
    // The highest point since the feet last touched the ground: the fall is measured from it.
    protected float m_maxAirAltitude;
    private float m_staggerUntil;
    // When something last steered the look direction: only a steered (or moving) body turns.
    private float m_lookSetTime = -100f;
    private float m_attackUntil;
    private bool m_dead;
    // Without a ZDO (a local-only copy) the values live here.
    private float m_localHealth;
    private float m_localMaxHealth;
    private bool m_localTamed;
    private bool m_healthReady;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_collider = GetComponent<CapsuleCollider>();
        m_baseAI = GetComponent<BaseAI>();
        m_lookDir = transform.forward;
        m_maxAirAltitude = transform.position.y;
        m_localMaxHealth = m_health;
        m_localHealth = m_health;
        if (!s_characters.Contains(this))
        {
            s_characters.Add(this);
        }
        SetupHealth();
    }

    protected virtual void Start()
    {
        SetupHealth();
    }

    protected virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    // A new object starts at its prefab's health; a ZDO that already has a health keeps it.
    private void SetupHealth()
    {
        if (m_healthReady)
        {
            return;
        }
        ZDO zdo = Zdo();
        if (zdo == null)
        {
            return;
        }
        m_healthReady = true;
        if (zdo.GetFloat("max_health", 0f) <= 0f)
        {
            zdo.Set("max_health", m_health);
            zdo.Set("health", m_health);
        }
    }

    private ZDO Zdo()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;
    }

    /// <summary>The live characters of the world (the list itself: copy it before destroying any).</summary>
    public static List<Character> GetAllCharacters()
    {
        s_characters.RemoveAll(c => c == null);
        return s_characters;
    }

    /// <summary>Forgets every character (a new world).</summary>
    internal static void ClearAll()
    {
        s_characters.Clear();
    }

    public static bool InInterior(Vector3 position)
    {
        return position.y > InteriorHeight;
    }

    public bool InInterior()
    {
        return InInterior(transform.position);
    }

    // ---- health, death, damage ----

    public float GetHealth()
    {
        ZDO zdo = Zdo();
        return zdo != null ? zdo.GetFloat("health", GetMaxHealth()) : m_localHealth;
    }

    public void SetHealth(float health)
    {
        health = Mathf.Max(0f, health);
        ZDO zdo = Zdo();
        if (zdo != null)
        {
            zdo.Set("health", health);
        }
        else
        {
            m_localHealth = health;
        }
    }

    public float GetMaxHealth()
    {
        ZDO zdo = Zdo();
        return zdo != null ? zdo.GetFloat("max_health", m_health) : m_localMaxHealth;
    }

    public void SetMaxHealth(float health)
    {
        ZDO zdo = Zdo();
        if (zdo != null)
        {
            zdo.Set("max_health", health);
        }
        else
        {
            m_localMaxHealth = health;
        }
        if (GetHealth() > health)
        {
            SetHealth(health);
        }
    }

    public bool IsDead()
    {
        return m_dead;
    }

    /// <summary>A hit from the world: the AI hears of its attacker, the body is pushed, then the damage applies.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        // Here the hit is applied at once by whoever calls Damage. The game's Character.Damage
        // sends the hit through the object's ZNetView to the object's owner, which applies it.
        if (hit == null || m_dead)
        {
            return;
        }
        Character attacker = hit.GetAttacker();
        if (m_baseAI != null && attacker != null && attacker != this)
        {
            m_baseAI.OnDamaged(attacker);
        }
        if (hit.m_pushForce > 0f && m_body != null && !m_body.isKinematic && hit.m_dir.sqrMagnitude > 0.0001f)
        {
            Vector3 push = hit.m_dir.normalized * (hit.m_pushForce / Mathf.Max(1f, m_body.mass));
            m_body.linearVelocity += push;
            m_currentVel += new Vector3(push.x, 0f, push.z);
        }
        ApplyDamage(hit, true, true);
        if (!m_dead && hit.GetTotalDamage() * hit.m_staggerMultiplier >= GetMaxHealth() * 0.25f)
        {
            Stagger(hit.m_dir);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        if (m_dead || hit == null)
        {
            return;
        }
        float damage = hit.GetTotalDamage() * ModifierFactor(mod);
        if (damage <= 0f)
        {
            return;
        }
        float health = GetHealth() - damage;
        SetHealth(health);
        if (health <= 0f)
        {
            OnDeath();
        }
    }

    private static float ModifierFactor(HitData.DamageModifier mod)
    {
        switch (mod)
        {
            case HitData.DamageModifier.Resistant: return 0.5f;
            case HitData.DamageModifier.VeryResistant: return 0.25f;
            case HitData.DamageModifier.Weak: return 1.5f;
            case HitData.DamageModifier.VeryWeak: return 2f;
            case HitData.DamageModifier.Immune:
            case HitData.DamageModifier.Ignore: return 0f;
            default: return 1f;
        }
    }

    private void OnDeath()
    {
        m_dead = true;
        if (m_baseAI != null && !string.IsNullOrEmpty(m_baseAI.m_deathMessage) && Player.m_localPlayer != null)
        {
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, m_baseAI.m_deathMessage);
        }
        OnDied();
    }

    /// <summary>Dead: the creature leaves the world through its ZNetView.</summary>
    protected virtual void OnDied()
    {
        // Death here only destroys the object. The game's character also plays its death effects
        // before it is removed.
        ZNetScene.instance.Destroy(gameObject);
    }

    public void Stagger(Vector3 forceDirection)
    {
        // The direction is ignored in this stub: staggering only stops CanMove for 0.6 s. The
        // game's character plays its stagger animation.
        m_staggerUntil = Time.time + 0.6f;
    }

    // ---- identity ----

    public virtual bool IsPlayer()
    {
        return false;
    }

    public DestructibleType GetDestructibleType()
    {
        return DestructibleType.Character;
    }

    public bool IsBoss()
    {
        return m_boss;
    }

    public Faction GetFaction()
    {
        return m_faction;
    }

    public string GetGroup()
    {
        return m_group;
    }

    public int GetLevel()
    {
        ZDO zdo = Zdo();
        return zdo != null ? zdo.GetInt("level", 1) : 1;
    }

    public BaseAI GetBaseAI()
    {
        return m_baseAI;
    }

    public bool IsTamed()
    {
        ZDO zdo = Zdo();
        return zdo != null ? zdo.GetBool("tamed", false) : m_localTamed;
    }

    public void SetTamed(bool tamed)
    {
        m_localTamed = tamed;
        ZDO zdo = Zdo();
        if (zdo != null)
        {
            zdo.Set("tamed", tamed);
        }
    }

    /// <summary>The name shown over it: a tame creature's own name when it has one.</summary>
    public string GetHoverName()
    {
        Tameable tameable = GetComponent<Tameable>();
        if (tameable != null)
        {
            return tameable.GetName();
        }
        return Localization.instance != null ? Localization.instance.Localize(m_name) : m_name;
    }

    // ---- body ----

    public CapsuleCollider GetCollider()
    {
        return m_collider;
    }

    public float GetRadius()
    {
        if (m_collider == null)
        {
            return 0.5f;
        }
        Vector3 scale = m_collider.transform.lossyScale;
        return m_collider.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
    }

    public Vector3 GetCenterPoint()
    {
        return m_collider != null ? m_collider.bounds.center : transform.position + Vector3.up;
    }

    public Vector3 GetTopPoint()
    {
        if (m_collider == null)
        {
            return transform.position + Vector3.up * 2f;
        }
        Bounds bounds = m_collider.bounds;
        return new Vector3(bounds.center.x, bounds.max.y, bounds.center.z);
    }

    /// <summary>The feet are within 0.3 m of the terrain or of a collider below.</summary>
    public bool IsOnGround()
    {
        // This stub casts a ray from 0.5 m above the feet to 0.3 m below them. The game's
        // character instead remembers when its body last touched the ground in a collision.
        if (s_groundMask == 0)
        {
            s_groundMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        }
        Vector3 from = transform.position + Vector3.up * 0.5f;
        int count = Physics.RaycastNonAlloc(from, Vector3.down, s_groundHits, 0.5f + GroundReach, s_groundMask, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < count; i++)
        {
            Collider hit = s_groundHits[i].collider;
            if (hit != null && !hit.transform.IsChildOf(transform))
            {
                return true;
            }
        }
        return false;
    }

    public bool IsFlying()
    {
        return m_flying;
    }

    public float GetLiquidLevel()
    {
        // A single flat world water level stands for every liquid here, and it is -10000 when
        // there is no ZoneSystem. The game's character reads the level of the water volume it is
        // in, waves included.
        return ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : -10000f;
    }

    public bool InLiquid()
    {
        return GetLiquidLevel() > transform.position.y;
    }

    public bool InWater()
    {
        // Every liquid counts as water in this stub. The game's InWater also checks which kind of
        // liquid the character is in.
        return InLiquid();
    }

    /// <summary>Deep enough in the water to swim.</summary>
    public bool IsSwimming()
    {
        return m_canSwim && !m_flying && GetLiquidLevel() - transform.position.y > m_swimDepth;
    }

    public virtual bool IsAttached()
    {
        return false;
    }

    public virtual bool InAttack()
    {
        return Time.time < m_attackUntil;
    }

    /// <summary>The AI swings: the creature counts as attacking for that long.</summary>
    internal void StartAttackMotion(float seconds)
    {
        m_attackUntil = Time.time + seconds;
    }

    public bool CanMove()
    {
        return !m_dead && !IsAttached() && Time.time >= m_staggerUntil;
    }

    // ---- controls ----

    public void SetMoveDir(Vector3 dir)
    {
        m_moveDir = dir;
    }

    public Vector3 GetMoveDir()
    {
        return m_moveDir;
    }

    public void SetLookDir(Vector3 dir, float transitionTime = 0f)
    {
        if (dir.sqrMagnitude > 0.0001f)
        {
            m_lookDir = dir.normalized;
            m_lookSetTime = Time.time;
        }
    }

    public Vector3 GetLookDir()
    {
        return m_lookDir;
    }

    public void SetRun(bool run)
    {
        m_run = run;
    }

    public void SetWalk(bool walk)
    {
        m_walk = walk;
    }

    public bool IsRunning()
    {
        return m_run;
    }

    protected void Jump()
    {
        if (m_body != null && !m_body.isKinematic && CanMove() && IsOnGround())
        {
            Vector3 v = m_body.linearVelocity;
            m_body.linearVelocity = new Vector3(v.x, m_jumpForce, v.z);
        }
    }

    // ---- motion, each fixed step ----

    protected virtual void FixedUpdate()
    {
        if (m_dead)
        {
            return;
        }
        UpdateMotion(Time.fixedDeltaTime);
    }

    private void UpdateMotion(float dt)
    {
        // A seated or kinematic body is placed by others; the character does not move it.
        if (IsAttached() || (m_body != null && m_body.isKinematic))
        {
            m_maxAirAltitude = transform.position.y;
            m_currentVel = Vector3.zero;
            return;
        }
        if (m_flying)
        {
            UpdateFlying(dt);
            m_maxAirAltitude = transform.position.y;
            return;
        }
        if (IsSwimming())
        {
            UpdateSwimming(dt);
            m_maxAirAltitude = transform.position.y;
            return;
        }
        UpdateWalking(dt);
        UpdateFall();
    }

    private void UpdateWalking(float dt)
    {
        TurnToward(m_lookDir, m_run ? m_runTurnSpeed : m_turnSpeed, dt, true);
        if (m_body == null)
        {
            return;
        }
        if (m_body.linearVelocity.y > 1f || !IsOnGround())
        {
            // In the air (or leaving the ground: a jump, a throw) the body keeps its momentum.
            Vector3 air = m_body.linearVelocity;
            m_currentVel = new Vector3(air.x, 0f, air.z);
            return;
        }
        Vector3 flat = new Vector3(m_moveDir.x, 0f, m_moveDir.z);
        float speed = m_run ? m_runSpeed : (m_walk ? m_walkSpeed : m_speed);
        Vector3 target = CanMove() ? Vector3.ClampMagnitude(flat, 1f) * speed : Vector3.zero;
        m_currentVel = Vector3.Lerp(m_currentVel, target, Mathf.Clamp01(m_acceleration * 10f * dt));
        Vector3 v = m_body.linearVelocity;
        m_body.linearVelocity = new Vector3(m_currentVel.x, v.y, m_currentVel.z);
    }

    /// <summary>Flight: toward the move direction at the slow or fast flying speed, without gravity.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void UpdateFlying(float dt)
    {
        Vector3 dir = m_moveDir.sqrMagnitude > 0.0001f ? m_moveDir : m_lookDir;
        TurnToward(dir, m_flyTurnSpeed, dt, true);
        if (m_body == null || m_body.isKinematic)
        {
            return;
        }
        float speed = m_run ? m_flyFastSpeed : m_flySlowSpeed;
        Vector3 target = CanMove() ? Vector3.ClampMagnitude(m_moveDir, 1f) * speed : Vector3.zero;
        m_currentVel = Vector3.Lerp(m_currentVel, target, Mathf.Clamp01(m_acceleration * 5f * dt));
        Vector3 v = m_currentVel;
        if (m_body.useGravity)
        {
            // The body adds gravity after this step; taking it off first leaves the flight level.
            v -= Physics.gravity * dt;
        }
        m_body.linearVelocity = v;
    }

    /// <summary>Swimming: the body floats at its swim depth and moves toward the move direction.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void UpdateSwimming(float dt)
    {
        TurnToward(m_lookDir, m_turnSpeed, dt, true);
        if (m_body == null || m_body.isKinematic)
        {
            return;
        }
        Vector3 flat = new Vector3(m_moveDir.x, 0f, m_moveDir.z);
        Vector3 target = CanMove() ? Vector3.ClampMagnitude(flat, 1f) * m_speed * 0.6f : Vector3.zero;
        m_currentVel = Vector3.Lerp(m_currentVel, target, Mathf.Clamp01(m_acceleration * 5f * dt));
        float floatY = GetLiquidLevel() - m_swimDepth;
        float vy = Mathf.Clamp((floatY - transform.position.y) * 2f, -3f, 3f);
        if (m_body.useGravity)
        {
            vy -= Physics.gravity.y * dt;
        }
        m_body.linearVelocity = new Vector3(m_currentVel.x, vy, m_currentVel.z);
    }

    private void TurnToward(Vector3 dir, float degreesPerSecond, float dt, bool flat)
    {
        if (flat)
        {
            dir.y = 0f;
        }
        bool steered = Time.time - m_lookSetTime < 1f || m_moveDir.sqrMagnitude > 0.0001f;
        if (dir.sqrMagnitude < 0.0001f || !CanMove() || !steered)
        {
            return;
        }
        Quaternion target = Quaternion.LookRotation(dir.normalized, Vector3.up);
        Quaternion current = transform.rotation;
        float angle = Quaternion.Angle(current, target);
        if (angle < 0.01f)
        {
            return;
        }
        float step = degreesPerSecond * dt;
        Quaternion next = step >= angle ? target : Quaternion.Slerp(current, target, step / angle);
        transform.rotation = next;
    }

    // A fall of more than 4 m hurts when the feet touch down again.
    private void UpdateFall()
    {
        float y = transform.position.y;
        if (!IsOnGround())
        {
            m_maxAirAltitude = Mathf.Max(m_maxAirAltitude, y);
            return;
        }
        float fall = m_maxAirAltitude - y;
        m_maxAirAltitude = y;
        if (fall > 4f)
        {
            HitData hit = new HitData();
            // A 9 m fall gives (9 - 4) × 8 = 40 blunt damage here, and a 14 m fall gives 80, with
            // no upper limit. The game's character deals untyped damage for a fall instead, which
            // reaches its cap of 100 at a 20 m fall.
            hit.m_damage.m_blunt = (fall - 4f) * 8f;
            hit.m_point = transform.position;
            hit.m_dir = Vector3.down;
            hit.m_hitType = HitData.HitType.Fall;
            Damage(hit);
        }
    }
}

/// <summary>A creature with hands: players and armed monsters.</summary>
public class Humanoid : Character
{
    protected ItemDrop.ItemData m_rightItem;

    protected override void Awake()
    {
        base.Awake();
    }

    /// <summary>The weapon in the right hand (this world hands out no items).</summary>
    public ItemDrop.ItemData GetCurrentWeapon()
    {
        return m_rightItem;
    }
}

/// <summary>Receives the animation's events (footsteps, attack hits); the stand-in plays no animation.</summary>
public class CharacterAnimEvent : MonoBehaviour
{
}

/// <summary>Picks idle animation variants; the stand-in plays no animation.</summary>
public class RandomAnimation : MonoBehaviour
{
}

/// <summary>An item lying in the world, and the description of an item.</summary>
public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public SharedData m_shared = new SharedData();

        public class SharedData
        {
            public string m_name = "";
        }
    }
}

/// <summary>Footstep effects: while the body moves, each stride spawns the effects for its motion at a foot.</summary>
public class FootStep : MonoBehaviour
{
    [Flags]
    public enum MotionType
    {
        Walk = 1,
        Run = 2,
        Land = 32
    }

    [Flags]
    public enum GroundMaterial
    {
        Default = 1,
        Water = 2,
        Everything = 511
    }

    [Serializable]
    public class StepEffect
    {
        public MotionType m_motionType = MotionType.Run;
        public GroundMaterial m_material = GroundMaterial.Default;
        public GameObject[] m_effectPrefabs = new GameObject[0];
    }

    public float m_footstepCullDistance = 20f;
    public Transform[] m_feet = new Transform[0];
    public List<StepEffect> m_effects = new List<StepEffect>();
    // Metres between two steps at scale 1.
    public float m_strideLength = 2f;

    private Rigidbody m_body;
    private Character m_character;
    private float m_travelled;
    private int m_nextFoot;

    private void Awake()
    {
        m_character = GetComponentInParent<Character>();
        m_body = m_character != null ? m_character.GetComponent<Rigidbody>() : GetComponentInParent<Rigidbody>();
    }

    private void Update()
    {
        if (m_body == null || m_feet == null || m_feet.Length == 0)
        {
            return;
        }
        if (m_character != null && (m_character.IsFlying() || m_character.IsSwimming() || !m_character.IsOnGround()))
        {
            return;
        }
        Vector3 v = m_body.linearVelocity;
        float speed = new Vector3(v.x, 0f, v.z).magnitude;
        if (speed < 0.3f)
        {
            return;
        }
        m_travelled += speed * Time.deltaTime;
        float stride = m_strideLength * Mathf.Max(0.1f, transform.lossyScale.x);
        if (m_travelled < stride)
        {
            return;
        }
        m_travelled = 0f;
        bool running = m_character != null ? m_character.IsRunning() : speed > 5f;
        OnFoot(m_feet[m_nextFoot % m_feet.Length], running ? MotionType.Run : MotionType.Walk);
        m_nextFoot++;
    }

    private void OnFoot(Transform foot, MotionType motion)
    {
        if (foot == null)
        {
            return;
        }
        Player viewer = Player.m_localPlayer;
        if (viewer != null && Vector3.Distance(viewer.transform.position, foot.position) > m_footstepCullDistance * Mathf.Max(1f, transform.lossyScale.x))
        {
            return;
        }
        for (int i = 0; i < m_effects.Count; i++)
        {
            StepEffect effect = m_effects[i];
            // Every step counts as being on Default ground in this stub, so effects limited to
            // Water or other materials never play. The game's FootStep picks the material under
            // the foot.
            if (effect == null || (effect.m_motionType & motion) == 0 || (effect.m_material & GroundMaterial.Default) == 0)
            {
                continue;
            }
            for (int j = 0; j < effect.m_effectPrefabs.Length; j++)
            {
                if (effect.m_effectPrefabs[j] != null)
                {
                    GameObject fx = Object.Instantiate(effect.m_effectPrefabs[j], foot.position, Quaternion.identity);
                    if (fx.GetComponent<TimedDestruction>() == null)
                    {
                        Object.Destroy(fx, 3f);
                    }
                }
            }
        }
    }
}

/// <summary>
/// A flying shot: it moves with its velocity (and its own gravity) each fixed step and, on reaching the
/// ground or a character's collider, deals its damage (to every character within m_aoe when it has an
/// area) and is removed.
/// </summary>
public class Projectile : MonoBehaviour
{
    private static readonly RaycastHit[] s_hits = new RaycastHit[32];
    private static int s_hitMask;

    public HitData.DamageTypes m_damage;
    public float m_aoe;
    public float m_gravity;
    public float m_ttl = 4f;
    public float m_hitNoise = 50f;
    public HitData.HitType m_hitType = HitData.HitType.Undefined;

    private Character m_owner;
    private Vector3 m_vel = Vector3.zero;
    private HitData m_originalHitData;
    private ItemDrop.ItemData m_weapon;
    private ItemDrop.ItemData m_ammo;
    private bool m_didHit;
    private float m_age;

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
        if (hitNoise >= 0f)
        {
            m_hitNoise = hitNoise;
        }
        m_originalHitData = hitData;
        m_weapon = item;
        m_ammo = ammo;
        if (velocity.sqrMagnitude > 0.0001f)
        {
            transform.rotation = Quaternion.LookRotation(velocity.normalized);
        }
    }

    private void FixedUpdate()
    {
        if (m_didHit)
        {
            return;
        }
        float dt = Time.fixedDeltaTime;
        m_age += dt;
        if (m_age > m_ttl)
        {
            Remove();
            return;
        }
        m_vel += Vector3.down * m_gravity * dt;
        Vector3 from = transform.position;
        Vector3 step = m_vel * dt;
        float length = step.magnitude;
        if (length > 0f && CheckHit(from, step / length, length))
        {
            return;
        }
        Vector3 to = from + step;
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(to, out float ground) && to.y <= ground)
        {
            to.y = ground;
            transform.position = to;
            OnHit(null, to, Vector3.up);
            return;
        }
        transform.position = to;
        if (m_vel.sqrMagnitude > 0.0001f)
        {
            transform.rotation = Quaternion.LookRotation(m_vel.normalized);
        }
    }

    private bool CheckHit(Vector3 from, Vector3 dir, float length)
    {
        if (s_hitMask == 0)
        {
            s_hitMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "character", "character_net", "hitbox", "vehicle");
        }
        int count = Physics.RaycastNonAlloc(from, dir, s_hits, length, s_hitMask, QueryTriggerInteraction.Ignore);
        int best = -1;
        for (int i = 0; i < count; i++)
        {
            Collider c = s_hits[i].collider;
            if (c == null || c.transform.IsChildOf(transform) || IsOwnBody(c))
            {
                continue;
            }
            if (best < 0 || s_hits[i].distance < s_hits[best].distance)
            {
                best = i;
            }
        }
        if (best < 0)
        {
            return false;
        }
        RaycastHit hit = s_hits[best];
        transform.position = hit.point;
        OnHit(hit.collider, hit.point, hit.normal);
        return true;
    }

    // The shooter, and what the shooter rides, are never hit by its own shot.
    private bool IsOwnBody(Collider c)
    {
        Character ridden = OwnerMount();
        return m_owner != null && (c.transform.IsChildOf(m_owner.transform) || (ridden != null && c.transform.IsChildOf(ridden.transform)));
    }

    private Character OwnerMount()
    {
        Player rider = m_owner as Player;
        MonoBehaviour mount = rider != null ? rider.GetDoodadController() as MonoBehaviour : null;
        return mount != null ? mount.GetComponentInParent<Character>() : null;
    }

    private void OnHit(Collider collider, Vector3 point, Vector3 normal)
    {
        m_didHit = true;
        if (m_aoe > 0f)
        {
            List<Character> all = new List<Character>(Character.GetAllCharacters());
            for (int i = 0; i < all.Count; i++)
            {
                Character c = all[i];
                if (c == null || c == m_owner || c.IsDead() || c == OwnerMount())
                {
                    continue;
                }
                if (Vector3.Distance(c.GetCenterPoint(), point) <= m_aoe + c.GetRadius())
                {
                    c.Damage(MakeHit(c.GetCenterPoint(), c.GetCenterPoint() - point));
                }
            }
            DamageObjectsAround(point);
        }
        else if (collider != null)
        {
            Character c = collider.GetComponentInParent<Character>();
            if (c != null)
            {
                c.Damage(MakeHit(point, m_vel));
            }
            else
            {
                IDestructible destructible = collider.GetComponentInParent<IDestructible>();
                if (destructible != null)
                {
                    HitData hit = MakeHit(point, m_vel);
                    hit.m_hitCollider = collider;
                    destructible.Damage(hit);
                }
            }
        }
        Remove();
    }

    private static readonly Collider[] s_around = new Collider[64];

    private void DamageObjectsAround(Vector3 point)
    {
        int count = Physics.OverlapSphereNonAlloc(point, m_aoe, s_around, LayerMask.GetMask("Default", "static_solid", "Default_small", "piece"), QueryTriggerInteraction.Ignore);
        HashSet<IDestructible> done = new HashSet<IDestructible>();
        for (int i = 0; i < count; i++)
        {
            IDestructible destructible = s_around[i] != null ? s_around[i].GetComponentInParent<IDestructible>() : null;
            if (destructible == null || destructible is Character || !done.Add(destructible))
            {
                continue;
            }
            HitData hit = MakeHit(s_around[i].bounds.center, s_around[i].bounds.center - point);
            hit.m_hitCollider = s_around[i];
            destructible.Damage(hit);
        }
    }

    private HitData MakeHit(Vector3 point, Vector3 dir)
    {
        HitData hit = new HitData();
        hit.m_damage = m_damage;
        hit.m_point = point;
        hit.m_dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : transform.forward;
        hit.m_ranged = true;
        hit.m_pushForce = m_originalHitData != null ? m_originalHitData.m_pushForce : 0f;
        hit.m_toolTier = m_originalHitData != null ? m_originalHitData.m_toolTier : 0;
        hit.m_hitType = m_hitType != HitData.HitType.Undefined ? m_hitType
            : (m_owner is Player ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit);
        hit.SetAttacker(m_owner);
        return hit;
    }

    private void Remove()
    {
        m_didHit = true;
        ZNetScene.instance.Destroy(gameObject);
    }
}
