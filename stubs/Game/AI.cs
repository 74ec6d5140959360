// Stand-in for the game's creature minds and taming (global namespace): BaseAI (who is an enemy of whom,
// alertness), MonsterAI (a hostile one hunts the nearest enemy in view and strikes it in reach; a tame one
// follows its follow target; a ridden one takes its rider's controls from the saddle), Tameable (tame
// name, follow/stay command, rename, saddle) and Sadle (the saddle a player rides).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>The base of creature minds: perception ranges, alertness, and the enemy test.</summary>
public class BaseAI : MonoBehaviour
{
    public string m_spawnMessage = "";
    public string m_alertedMessage = "";
    public string m_deathMessage = "";
    public float m_viewRange = 30f;
    public float m_hearRange = 20f;
    public bool m_aggravatable;
    public bool m_avoidFire;
    public bool m_afraidOfFire;
    public bool m_avoidWater = true;
    public bool m_randomFly;

    protected Character m_character;
    protected ZNetView m_nview;
    private Tameable m_tamable;
    private bool m_alerted;

    protected virtual void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
        m_tamable = GetComponent<Tameable>();
    }

    protected virtual void Start()
    {
        if (!string.IsNullOrEmpty(m_spawnMessage) && Player.m_localPlayer != null)
        {
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, m_spawnMessage);
        }
    }

    /// <summary>The taming part of this creature (set when it is added later).</summary>
    protected Tameable GetTameable()
    {
        if (m_tamable == null)
        {
            m_tamable = GetComponent<Tameable>();
        }
        return m_tamable;
    }

    /// <summary>
    /// Enemies by faction: players (and tame creatures, which side with them) against every other
    /// faction; monster factions against each other; a faction never against itself; bosses and
    /// animals only against players.
    /// </summary>
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b)
        {
            return false;
        }
        Character.Faction fa = a.IsTamed() ? Character.Faction.Players : a.GetFaction();
        Character.Faction fb = b.IsTamed() ? Character.Faction.Players : b.GetFaction();
        if (fa == fb)
        {
            return false;
        }
        bool aPlayers = fa == Character.Faction.Players || fa == Character.Faction.PlayerSpawned;
        bool bPlayers = fb == Character.Faction.Players || fb == Character.Faction.PlayerSpawned;
        if (aPlayers && bPlayers)
        {
            return false;
        }
        if (aPlayers || bPlayers)
        {
            return true;
        }
        if (fa == Character.Faction.Boss || fb == Character.Faction.Boss
            || fa == Character.Faction.AnimalsVeg || fb == Character.Faction.AnimalsVeg
            || fa == Character.Faction.TrainingDummy || fb == Character.Faction.TrainingDummy)
        {
            return false;
        }
        return true;
    }

    public virtual bool IsSleeping()
    {
        return false;
    }

    public virtual Character GetTargetCreature()
    {
        return null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsAlerted()
    {
        return m_alerted;
    }

    protected void SetAlerted(bool alerted)
    {
        if (alerted && !m_alerted && !string.IsNullOrEmpty(m_alertedMessage) && Player.m_localPlayer != null)
        {
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, m_alertedMessage);
        }
        m_alerted = alerted;
    }

    /// <summary>The creature was hit by someone.</summary>
    internal virtual void OnDamaged(Character attacker)
    {
    }

    private void FixedUpdate()
    {
        if (m_character == null || m_character.IsDead())
        {
            return;
        }
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner())
        {
            return;
        }
        UpdateAIInternal(Time.fixedDeltaTime);
    }

    /// <summary>One step of thinking; a plain BaseAI has no behaviour of its own.</summary>
    protected virtual void UpdateAIInternal(float dt)
    {
    }

    protected void MoveTowards(Vector3 point, bool run)
    {
        Vector3 dir = point - transform.position;
        if (!m_character.m_flying)
        {
            dir.y = 0f;
        }
        if (dir.sqrMagnitude < 0.0001f)
        {
            StopMoving();
            return;
        }
        dir.Normalize();
        m_character.SetMoveDir(dir);
        m_character.SetLookDir(dir);
        m_character.SetRun(run);
        m_character.SetWalk(false);
    }

    protected void LookAt(Vector3 point)
    {
        Vector3 dir = point - transform.position;
        dir.y = 0f;
        if (dir.sqrMagnitude > 0.0001f)
        {
            m_character.SetLookDir(dir.normalized);
        }
    }

    protected void StopMoving()
    {
        m_character.SetMoveDir(Vector3.zero);
        m_character.SetRun(false);
    }
}

/// <summary>
/// A monster's mind: asleep it waits for an enemy to come near; awake and hostile it takes the nearest
/// enemy in view as its target, runs to it and strikes it in reach; tame, it follows its follow target;
/// ridden, it moves as the saddle's rider steers.
/// </summary>
public class MonsterAI : BaseAI
{
    private const float AttackReach = 1.5f;
    private const float AttackInterval = 1.5f;
    private const float AttackDamage = 10f;
    private const float FollowDistance = 3f;

    public float m_alertRange = 9999f;
    public bool m_fleeIfNotAlerted;
    public float m_fleeIfLowHealth;
    public bool m_sleeping;
    public float m_fallAsleepDistance = 50f;

    private Character m_targetCreature;
    private GameObject m_follow;
    private float m_nextAttack;

    protected override void Awake()
    {
        base.Awake();
    }

    public override bool IsSleeping()
    {
        return m_sleeping;
    }

    public override Character GetTargetCreature()
    {
        return m_targetCreature;
    }

    public bool HaveTarget()
    {
        return m_targetCreature != null;
    }

    public GameObject GetFollowTarget()
    {
        return m_follow;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetFollowTarget(GameObject go)
    {
        m_follow = go;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetTarget(Character attacker)
    {
        if (attacker == null || attacker == m_character || attacker.IsDead())
        {
            return;
        }
        m_targetCreature = attacker;
        m_sleeping = false;
        SetAlerted(true);
    }

    /// <summary>Tamed: on the players' side from now on, so it no longer hunts them.</summary>
    public void MakeTame()
    {
        m_character.SetTamed(true);
        if (m_targetCreature != null && !IsEnemy(m_character, m_targetCreature))
        {
            m_targetCreature = null;
        }
        SetAlerted(false);
    }

    internal override void OnDamaged(Character attacker)
    {
        if (IsEnemy(m_character, attacker))
        {
            SetTarget(attacker);
        }
    }

    protected override void UpdateAIInternal(float dt)
    {
        UpdateAI(dt);
    }

    /// <summary>One step of the monster's mind; true when it ran.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UpdateAI(float dt)
    {
        if (m_character == null || m_character.IsDead())
        {
            return false;
        }
        Tameable tame = GetTameable();
        if (tame != null && tame.m_saddle != null && tame.HaveRider())
        {
            tame.m_saddle.UpdateRiding(dt);
            return true;
        }
        if (m_sleeping)
        {
            Character near = FindEnemy(m_hearRange);
            if (near == null)
            {
                StopMoving();
                return true;
            }
            m_sleeping = false;
        }
        if (m_targetCreature != null && (m_targetCreature.IsDead() || !IsEnemy(m_character, m_targetCreature)
            || Vector3.Distance(m_targetCreature.transform.position, transform.position) > Mathf.Max(m_viewRange, m_hearRange) * 1.5f + 10f))
        {
            m_targetCreature = null;
            SetAlerted(false);
        }
        if (m_targetCreature == null)
        {
            Character enemy = FindEnemy(m_viewRange);
            if (enemy != null)
            {
                SetTarget(enemy);
            }
        }
        if (m_targetCreature != null)
        {
            Hunt(m_targetCreature);
            return true;
        }
        if (m_follow != null)
        {
            float distance = Vector3.Distance(m_follow.transform.position, transform.position);
            if (distance > FollowDistance + m_character.GetRadius())
            {
                MoveTowards(m_follow.transform.position, distance > 10f);
            }
            else
            {
                StopMoving();
                LookAt(m_follow.transform.position);
            }
            return true;
        }
        StopMoving();
        // A wild creature left alone by every player dozes off again.
        if (m_fallAsleepDistance > 0f && !m_character.IsTamed() && !PlayerWithin(m_fallAsleepDistance))
        {
            m_sleeping = true;
            SetAlerted(false);
        }
        return true;
    }

    private bool PlayerWithin(float range)
    {
        foreach (Player player in Player.GetAllPlayers())
        {
            if (!player.IsDead() && Vector3.Distance(player.transform.position, transform.position) <= range)
            {
                return true;
            }
        }
        return false;
    }

    private Character FindEnemy(float range)
    {
        if (range <= 0f)
        {
            return null;
        }
        Character best = null;
        float bestDistance = range;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == m_character || c.IsDead() || c.m_aiSkipTarget || !IsEnemy(m_character, c))
            {
                continue;
            }
            float distance = Vector3.Distance(c.transform.position, transform.position);
            if (distance <= bestDistance)
            {
                best = c;
                bestDistance = distance;
            }
        }
        return best;
    }

    private void Hunt(Character target)
    {
        Vector3 to = target.transform.position - transform.position;
        float gap = to.magnitude - target.GetRadius() - m_character.GetRadius();
        if (gap > AttackReach)
        {
            MoveTowards(target.transform.position, true);
            return;
        }
        StopMoving();
        LookAt(target.transform.position);
        if (Time.time < m_nextAttack || !m_character.CanMove())
        {
            return;
        }
        m_nextAttack = Time.time + AttackInterval;
        m_character.StartAttackMotion(0.5f);
        // Each strike deals a fixed 10 slash damage, at most once every 1.5 seconds, whenever the
        // gap between the two bodies is within reach. In the game, MonsterAI attacks with the
        // creature's own weapon items and their attacks.
        HitData hit = new HitData();
        hit.m_damage.m_slash = AttackDamage;
        hit.m_point = target.GetCenterPoint();
        hit.m_dir = to.sqrMagnitude > 0.0001f ? to.normalized : transform.forward;
        hit.m_pushForce = 20f;
        hit.m_dodgeable = true;
        hit.m_blockable = true;
        hit.m_hitType = HitData.HitType.EnemyHit;
        hit.SetAttacker(m_character);
        target.Damage(hit);
    }
}

/// <summary>The text a rename dialog edits.</summary>
public interface TextReceiver
{
    string GetText();
    void SetText(string text);
}

/// <summary>Taming: a tame creature has a name, follows or stays on command and can carry a saddle.</summary>
public class Tameable : MonoBehaviour, TextReceiver
{
    public Sadle m_saddle;
    public ItemDrop m_saddleItem;
    public bool m_commandable;
    public bool m_dropSaddleOnDeath = true;
    public float m_fedDuration = 30f;
    public float m_tamingTime = 1800f;

    private MonsterAI m_monsterAI;
    private Character m_character;
    private ZNetView m_nview;
    private string m_localName = "";
    private bool m_localSaddle;

    private void Awake()
    {
        m_character = GetComponent<Character>();
        m_monsterAI = GetComponent<MonsterAI>();
        m_nview = GetComponent<ZNetView>();
        if (m_saddle != null)
        {
            m_saddle.gameObject.SetActive(HaveSaddle());
        }
    }

    private ZDO Zdo()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;
    }

    public bool IsTamed()
    {
        return m_character != null && m_character.IsTamed();
    }

    /// <summary>The stand-in world has no feeding: a tame creature is never hungry.</summary>
    public bool IsHungry()
    {
        return false;
    }

    public bool HaveSaddle()
    {
        ZDO zdo = Zdo();
        return zdo != null ? zdo.GetBool("HaveSaddle", false) : m_localSaddle;
    }

    public bool HaveRider()
    {
        return m_saddle != null && m_saddle.HaveValidUser();
    }

    private void SetSaddle(bool enabled)
    {
        m_localSaddle = enabled;
        ZDO zdo = Zdo();
        if (zdo != null)
        {
            zdo.Set("HaveSaddle", enabled);
        }
        if (m_saddle != null)
        {
            m_saddle.gameObject.SetActive(enabled);
        }
    }

    /// <summary>Use: a plain use makes it follow or stay; alt-use opens the rename dialog.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !IsTamed())
        {
            return false;
        }
        if (alt)
        {
            if (TextInput.instance == null)
            {
                return false;
            }
            TextInput.instance.RequestText(this, "Rename " + GetName(), 15);
            return true;
        }
        if (!m_commandable)
        {
            return false;
        }
        Command(user, true);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        if (!IsTamed())
        {
            return GetName();
        }
        bool following = m_monsterAI != null && m_monsterAI.GetFollowTarget() != null;
        // The hover text here is fixed English. In the game, Tameable builds it from localization
        // tokens.
        string text = GetName() + " ( Tame )";
        if (m_commandable)
        {
            text += "\n[E] " + (following ? "Stay" : "Follow");
        }
        return text + "\n[Shift + E] Rename";
    }

    /// <summary>The follow/stay order: follow the user, or stop following.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Command(Humanoid user, bool message)
    {
        if (m_monsterAI == null || user == null)
        {
            return;
        }
        bool follow = m_monsterAI.GetFollowTarget() != user.gameObject;
        m_monsterAI.SetFollowTarget(follow ? user.gameObject : null);
        Player player = user as Player;
        if (message && player != null)
        {
            player.Message(MessageHud.MessageType.Center, GetName() + (follow ? " follows you" : " stays"));
        }
    }

    public string GetText()
    {
        ZDO zdo = Zdo();
        return zdo != null ? zdo.GetString("TamedName", "") : m_localName;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetText(string text)
    {
        m_localName = text ?? "";
        ZDO zdo = Zdo();
        if (zdo != null)
        {
            zdo.Set("TamedName", m_localName);
        }
    }

    /// <summary>Its own name when it has one, else its kind's name.</summary>
    public string GetName()
    {
        string name = GetText();
        if (!string.IsNullOrEmpty(name))
        {
            return name;
        }
        string kind = m_character != null ? m_character.m_name : gameObject.name;
        return Localization.instance != null ? Localization.instance.Localize(kind) : kind;
    }
}

/// <summary>
/// The saddle on a tame creature: using it seats the player (ZDO "user" = the player's id) on the
/// attach point and makes it the player's controller; the rider's controls then steer the creature.
/// </summary>
public class Sadle : MonoBehaviour, IDoodadController
{
    public Transform m_attachPoint;
    public Vector3 m_detachOffset = new Vector3(0f, 0.5f, 0f);
    public string m_attachAnimation = "attach_lox";
    public string m_hoverText = "Saddle";
    public float m_maxUseRange = 10f;
    public float m_maxStamina = 100f;
    public float m_runStaminaDrain = 10f;
    public float m_swimStaminaDrain = 10f;
    public float m_staminaRegen = 10f;
    public float m_staminaRegenHungry = 10f;

    private ZNetView m_nview;
    private Character m_character;
    private Tameable m_tambable;
    private MonsterAI m_monsterAI;
    private float m_stamina = -1f;
    private long m_localUser;
    private Vector3 m_controlDir = Vector3.zero;
    private bool m_controlRun;
    private float m_lastControlTime = -100f;

    private void Awake()
    {
        m_character = GetComponentInParent<Character>();
        m_nview = m_character != null ? m_character.GetComponent<ZNetView>() : GetComponentInParent<ZNetView>();
        m_tambable = GetComponentInParent<Tameable>();
        m_monsterAI = GetComponentInParent<MonsterAI>();
    }

    private ZDO Zdo()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;
    }

    private long GetUser()
    {
        ZDO zdo = Zdo();
        return zdo != null ? zdo.GetLong("user", 0L) : m_localUser;
    }

    private void SetUser(long user)
    {
        m_localUser = user;
        ZDO zdo = Zdo();
        if (zdo != null)
        {
            zdo.Set("user", user);
        }
    }

    public Character GetCharacter()
    {
        return m_character;
    }

    public bool IsValid()
    {
        return this != null && gameObject.activeInHierarchy;
    }

    /// <summary>Somebody sits on it: a user is set and that player is still attached here.</summary>
    public bool HaveValidUser()
    {
        long user = GetUser();
        if (user == 0L)
        {
            return false;
        }
        Player player = Player.GetPlayer(user);
        return player != null && player.IsAttached() && player.GetAttachPoint() == m_attachPoint;
    }

    private bool InUseDistance(Humanoid human)
    {
        Vector3 seat = m_attachPoint != null ? m_attachPoint.position : transform.position;
        return Vector3.Distance(human.transform.position, seat) <= m_maxUseRange;
    }

    /// <summary>A plain use seats the player as the rider.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || alt || !isActiveAndEnabled || m_attachPoint == null)
        {
            return false;
        }
        Player player = character as Player;
        if (player == null || player.IsAttached() || !InUseDistance(player))
        {
            return false;
        }
        if (m_character != null && m_character.IsDead())
        {
            return false;
        }
        if (HaveValidUser())
        {
            player.Message(MessageHud.MessageType.Center, "In use");
            return false;
        }
        SetUser(player.GetPlayerID());
        player.StartDoodadControl(this);
        player.AttachStart(m_attachPoint, m_attachAnimation, m_detachOffset);
        return true;
    }

    public string GetHoverText()
    {
        Player player = Player.m_localPlayer;
        if (player == null || !InUseDistance(player))
        {
            return "";
        }
        return m_hoverText + "\n[E] Ride";
    }

    /// <summary>The rider let go.</summary>
    public void OnUseStop(Player player)
    {
        if (player != null && GetUser() == player.GetPlayerID())
        {
            SetUser(0L);
        }
        m_controlDir = Vector3.zero;
        m_controlRun = false;
    }

    public void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block)
    {
        m_controlDir = moveDir;
        m_controlRun = run || autoRun;
        m_lastControlTime = Time.time;
    }

    /// <summary>The mind of the ridden creature asks the saddle where to go: the rider's last controls.</summary>
    public void UpdateRiding(float dt)
    {
        if (m_character == null)
        {
            return;
        }
        bool fresh = Time.time - m_lastControlTime < 0.5f;
        Vector3 dir = fresh ? m_controlDir : Vector3.zero;
        dir.y = 0f;
        bool run = fresh && m_controlRun && m_stamina > 0f;
        m_character.SetMoveDir(dir);
        m_character.SetRun(run);
        m_character.SetWalk(false);
        if (dir.sqrMagnitude > 0.0001f)
        {
            m_character.SetLookDir(dir.normalized);
        }
        if (m_stamina < 0f)
        {
            m_stamina = m_maxStamina;
        }
        float drain = run ? m_runStaminaDrain : 0f;
        if (m_character.IsSwimming())
        {
            drain += m_swimStaminaDrain;
        }
        // Regeneration here always uses m_staminaRegen, since IsHungry is always false, so
        // m_staminaRegenHungry never applies. In the game, the hungry rate is used while the mount
        // is hungry.
        m_stamina = drain > 0f
            ? Mathf.Max(0f, m_stamina - drain * dt)
            : Mathf.Min(GetMaxStamina(), m_stamina + m_staminaRegen * dt);
    }

    public float GetStamina()
    {
        return m_stamina < 0f ? m_maxStamina : m_stamina;
    }

    public float GetMaxStamina()
    {
        return m_maxStamina;
    }

    /// <summary>The rider's riding skill (0..1); the stand-in has no skills, so every rider is a beginner.</summary>
    public float GetRiderSkill()
    {
        return 0f;
    }
}
