// Stand-in for the game's player character (global namespace): the local player reads the keyboard and
// mouse each frame like the game (W/A/S/D relative to the camera, Space, Shift, the mouse buttons, E to
// get off a saddle) and passes them through SetControls, which moves the body or, while the player sits
// on a saddle, hands them to that saddle. On-screen messages are printed as "[Center] ..."/"[TopLeft] ...".
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Player : Humanoid
{
    public static Player m_localPlayer;

    private static readonly List<Player> s_players = new List<Player>();

    public Transform m_eye;
    public float m_maxInteractDistance = 5f;

    private IDoodadController m_doodadController;
    private long m_playerID;
    private string m_playerName = "";
    private bool m_attached;
    private Transform m_attachPoint;
    private Vector3 m_detachOffset;
    private string m_attachAnimation = "";
    private bool m_attachWasKinematic;
    private bool m_crouching;
    private float m_punchReadyAt;
    // The floor of the dungeon the player stands in (a door above 4000 m leads into one); none outside.
    private float m_dungeonFloor = float.NegativeInfinity;

    protected override void Awake()
    {
        base.Awake();
        if (m_eye == null)
        {
            m_eye = transform.Find("EyePos");
        }
        if (!s_players.Contains(this))
        {
            s_players.Add(this);
        }
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this)
        {
            m_localPlayer = null;
        }
    }

    /// <summary>The players of the world.</summary>
    public static List<Player> GetAllPlayers()
    {
        s_players.RemoveAll(p => p == null);
        return s_players;
    }

    internal static void ClearAll()
    {
        s_players.Clear();
        m_localPlayer = null;
    }

    public static Player GetPlayer(long playerID)
    {
        foreach (Player player in GetAllPlayers())
        {
            if (player.GetPlayerID() == playerID)
            {
                return player;
            }
        }
        return null;
    }

    public override bool IsPlayer()
    {
        return true;
    }

    // ---- identity ----

    public void SetPlayerID(long playerID, string name)
    {
        m_playerID = playerID;
        m_playerName = name;
    }

    public long GetPlayerID()
    {
        return m_playerID;
    }

    public string GetPlayerName()
    {
        return m_playerName;
    }

    public ZDOID GetZDOID()
    {
        ZDO zdo = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;
        return zdo != null ? zdo.m_uid : ZDOID.None;
    }

    /// <summary>The game calls this once the player stands in the world.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned(bool spawnValkyrie)
    {
        m_localPlayer = this;
        SetLookDir(transform.forward);
        if (m_eye != null)
        {
            m_eye.rotation = transform.rotation;
        }
    }

    /// <summary>A portal or a dungeon door (dungeons are 5000 m up): the player stands at once at the spot,
    /// and no fall counts from the old one.</summary>
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        transform.SetPositionAndRotation(pos, rot);
        if (m_body != null)
        {
            m_body.linearVelocity = Vector3.zero;
        }
        m_maxAirAltitude = pos.y;
        m_dungeonFloor = InInterior(pos) ? pos.y : float.NegativeInfinity;
        return true;
    }

    // ---- states the stand-in world never enters (no ships, roofs, build mode, cutscenes or portals) ----

    public MonoBehaviour GetControlledShip()
    {
        return null;
    }

    public MonoBehaviour GetStandingOnShip()
    {
        return null;
    }

    public bool IsAttachedToShip()
    {
        return false;
    }

    public bool InShelter()
    {
        return false;
    }

    public bool InPlaceMode()
    {
        return false;
    }

    public bool InCutscene()
    {
        return false;
    }

    public bool IsTeleporting()
    {
        return false;
    }

    public bool IsCrouching()
    {
        return m_crouching;
    }

    // ---- messages ----

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Object icon = null, bool alwaysShow = false)
    {
        string text = amount > 1 ? msg + " x" + amount : msg;
        System.Console.WriteLine("[" + type + "] " + text);
    }

    protected override void OnDied()
    {
        // The player stays in the world, dead: the stand-in has no respawn.
        if (IsAttached())
        {
            StopDoodadControl();
        }
        System.Console.WriteLine("[Center] You died");
    }

    // ---- attaching (a saddle seat) ----

    public override bool IsAttached()
    {
        return m_attached;
    }

    public Transform GetAttachPoint()
    {
        return m_attachPoint;
    }

    /// <summary>Sits down on an attach point: the body follows it until AttachStop.</summary>
    public void AttachStart(Transform attachPoint, string animation, Vector3 detachOffset)
    {
        if (attachPoint == null)
        {
            return;
        }
        m_attached = true;
        m_attachPoint = attachPoint;
        m_detachOffset = detachOffset;
        m_attachAnimation = animation ?? "";
        if (m_body != null)
        {
            m_attachWasKinematic = m_body.isKinematic;
            m_body.linearVelocity = Vector3.zero;
            m_body.isKinematic = true;
        }
        SetAttachAnimation(true);
        FollowAttachPoint();
    }

    /// <summary>Gets up: the body is put at the attach point's detach offset.</summary>
    public void AttachStop()
    {
        if (!m_attached)
        {
            return;
        }
        if (m_attachPoint != null)
        {
            transform.position = m_attachPoint.TransformPoint(m_detachOffset);
            Vector3 forward = m_attachPoint.forward;
            forward.y = 0f;
            if (forward.sqrMagnitude > 0.0001f)
            {
                transform.rotation = Quaternion.LookRotation(forward.normalized);
            }
        }
        SetAttachAnimation(false);
        m_attached = false;
        m_attachPoint = null;
        if (m_body != null)
        {
            m_body.isKinematic = m_attachWasKinematic;
            m_body.position = transform.position;
            m_body.linearVelocity = Vector3.zero;
        }
    }

    private void SetAttachAnimation(bool on)
    {
        if (string.IsNullOrEmpty(m_attachAnimation))
        {
            return;
        }
        Animator animator = GetComponentInChildren<Animator>();
        if (animator == null)
        {
            return;
        }
        foreach (AnimatorControllerParameter parameter in animator.parameters)
        {
            if (parameter.name == m_attachAnimation && parameter.type == AnimatorControllerParameterType.Bool)
            {
                animator.SetBool(m_attachAnimation, on);
            }
        }
    }

    private void FollowAttachPoint()
    {
        if (!m_attached || m_attachPoint == null)
        {
            return;
        }
        transform.position = m_attachPoint.position;
        transform.rotation = m_attachPoint.rotation;
        if (m_body != null)
        {
            m_body.position = transform.position;
        }
    }

    // ---- doodads (controllable things: a saddle) ----

    public void StartDoodadControl(IDoodadController controller)
    {
        m_doodadController = controller;
    }

    public IDoodadController GetDoodadController()
    {
        return m_doodadController;
    }

    /// <summary>Riding: sitting on the saddle the player controls.</summary>
    public bool IsRiding()
    {
        return m_doodadController is Sadle && m_attached;
    }

    /// <summary>Lets go of the controlled thing and gets up.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StopDoodadControl()
    {
        IDoodadController controller = m_doodadController;
        m_doodadController = null;
        if (controller != null && controller.IsValid())
        {
            controller.OnUseStop(this);
        }
        AttachStop();
    }

    // ---- controls ----

    private void Update()
    {
        if (this != m_localPlayer || IsDead())
        {
            return;
        }
        UpdateDoodadControls();
        if (!IsAttached())
        {
            // The mouse steers the body: it keeps turning toward where the player looks.
            SetLookDir(GetLookDir());
            // The eye (a child of the body) looks where the player looks, however far the body turned in
            // this frame's fixed steps: the camera reads it in its LateUpdate.
            if (m_eye != null)
            {
                m_eye.rotation = Quaternion.LookRotation(GetLookDir(), Vector3.up);
            }
        }
        bool typing = (Chat.instance != null && Chat.instance.HasFocus()) || TextInput.IsVisible() || Console.IsVisible();
        Vector3 movedir = Vector3.zero;
        bool attack = false, attackHold = false, secondaryAttack = false, secondaryAttackHold = false;
        bool block = false, blockHold = false, jump = false, crouch = false, run = false, dodge = false;
        if (!typing)
        {
            Vector3 input = Vector3.zero;
            if (Input.GetKey(KeyCode.W)) input.z += 1f;
            if (Input.GetKey(KeyCode.S)) input.z -= 1f;
            if (Input.GetKey(KeyCode.D)) input.x += 1f;
            if (Input.GetKey(KeyCode.A)) input.x -= 1f;
            Vector3 forward = GameCamera.instance != null ? GameCamera.instance.transform.forward : GetLookDir();
            forward.y = 0f;
            forward = forward.sqrMagnitude > 0.0001f ? forward.normalized : transform.forward;
            Vector3 right = Vector3.Cross(Vector3.up, forward);
            movedir = forward * input.z + right * input.x;
            if (movedir.sqrMagnitude > 1f)
            {
                movedir.Normalize();
            }
            attack = Input.GetMouseButtonDown(0);
            attackHold = Input.GetMouseButton(0);
            block = Input.GetMouseButtonDown(1);
            blockHold = Input.GetMouseButton(1);
            secondaryAttack = Input.GetMouseButtonDown(2);
            secondaryAttackHold = Input.GetMouseButton(2);
            jump = Input.GetKeyDown(KeyCode.Space);
            crouch = Input.GetKey(KeyCode.LeftControl);
            run = Input.GetKey(KeyCode.LeftShift);
            if (IsAttached() && m_doodadController != null && Input.GetKeyDown(KeyCode.E))
            {
                StopDoodadControl();
            }
        }
        SetControls(movedir, attack, attackHold, secondaryAttack, secondaryAttackHold, block, blockHold, jump, crouch, run, false, dodge);
    }

    // A controller that is gone, or farther than the interact distance, is let go.
    private void UpdateDoodadControls()
    {
        if (m_doodadController == null)
        {
            return;
        }
        MonoBehaviour behaviour = m_doodadController as MonoBehaviour;
        bool gone = !m_doodadController.IsValid() || behaviour == null;
        if (gone || Vector3.Distance(behaviour.transform.position, transform.position) > m_maxInteractDistance)
        {
            StopDoodadControl();
        }
    }

    /// <summary>The frame's controls: they move the player, or go to the saddle the player sits on.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        if (IsAttached())
        {
            if (m_doodadController != null && m_doodadController.IsValid())
            {
                m_doodadController.ApplyControlls(movedir, GetLookDir(), run, autoRun, blockHold);
            }
            return;
        }
        m_crouching = crouch;
        SetMoveDir(movedir);
        SetRun(run && !crouch);
        SetWalk(crouch);
        if (jump)
        {
            Jump();
        }
        if (attack)
        {
            Punch();
        }
    }

    // Bare hands: a short blow at the nearest enemy in front.
    private void Punch()
    {
        if (Time.time < m_punchReadyAt)
        {
            return;
        }
        m_punchReadyAt = Time.time + 0.8f;
        StartAttackMotion(0.4f);
        Character best = null;
        float bestDistance = 2f;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == this || c.IsDead() || !BaseAI.IsEnemy(this, c))
            {
                continue;
            }
            Vector3 to = c.transform.position - transform.position;
            float distance = to.magnitude - c.GetRadius();
            if (distance < bestDistance && Vector3.Dot(to.normalized, transform.forward) > 0.5f)
            {
                best = c;
                bestDistance = distance;
            }
        }
        if (best != null)
        {
            HitData hit = new HitData();
            hit.m_damage.m_blunt = 6f;
            hit.m_point = best.GetCenterPoint();
            hit.m_dir = (best.transform.position - transform.position).normalized;
            hit.m_pushForce = 10f;
            hit.m_hitType = HitData.HitType.PlayerHit;
            hit.SetAttacker(this);
            best.Damage(hit);
        }
    }

    protected override void FixedUpdate()
    {
        FollowAttachPoint();
        base.FixedUpdate();
        // The body rests on the terrain by itself; a dungeon floor holds the player up here.
        if (transform.position.y < m_dungeonFloor && m_body != null)
        {
            transform.position = new Vector3(transform.position.x, m_dungeonFloor, transform.position.z);
            m_body.linearVelocity = new Vector3(m_body.linearVelocity.x, 0f, m_body.linearVelocity.z);
        }
    }

    private void LateUpdate()
    {
        FollowAttachPoint();
        if (m_eye != null)
        {
            m_eye.rotation = Quaternion.LookRotation(GetLookDir(), Vector3.up);
        }
    }
}
