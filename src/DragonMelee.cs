/*
 * Gives a mounted dragon a delayed claw or bite strike and a swoop grab that carries a creature
 * and drops it for fall damage. Strike and SwoopHit go through BeginStrike, which starts the
 * cooldown, plays the animation and start sound, and locks the creatures in reach. Tick runs from
 * LateUpdate and lands the pending strike through LandStrike, which damages each locked target
 * with one reused HitData. A grab ignores collisions between prey and dragon, pins the prey under
 * the dragon in both FixedUpdate and Tick, and Release hands it to WatchDrop, which deals blunt
 * damage once it lands. Init must run first, and all tuning fields are static, so every instance
 * shares them.
 */
using UnityEngine;

namespace DragonLord
{
    public class DragonMelee : MonoBehaviour
    {
        private const string Tag = "[DragonLord][Melee] ";
        private const string SfxStartName = "sfx_dragon_melee_start";
        private const string SfxHitName = "sfx_dragon_melee_hit";
        private const string VfxHitName = "vfx_HitSparks";
        /// <summary>
        /// Seconds between BeginStrike and LandStrike for a standing strike, so the damage lands
        /// partway into the animation.
        /// </summary>
        private const float HitDelay = 0.38f;
        /// <summary>
        /// A swoop is already on its target, so its strike lands almost at once.
        /// </summary>
        private const float SwoopHitDelay = 0.05f;
        /// <summary>
        /// Tick releases the prey after this many seconds of carrying, even while still airborne.
        /// </summary>
        private const float CarryTimeout = 16f;
        /// <summary>
        /// If the dropped creature has neither landed nor started swimming this many seconds after
        /// release, WatchDrop stops watching it and deals no damage.
        /// </summary>
        private const float DropWatchTimeout = 12f;
        /// <summary>
        /// Prey and dragon colliders stay mutually ignored this long after a drop, so the falling
        /// body is not knocked aside by the dragon it just left.
        /// </summary>
        private const float CollisionRestoreDelay = 1.5f;
        /// <summary>
        /// Caps the hit-spark effects spawned by a single strike, however many targets it hits.
        /// </summary>
        private const int MaxSparks = 4;

        /// <summary>
        /// Shared tuning for all dragons. Several of these are clamped where they are used: damage
        /// and knockback at no less than 0, reach and the swoop factor at no less than 1.
        /// </summary>
        public static bool Enabled = true;
        public static float clawDamage = 280f;
        public static float clawKnockback = 150f;
        public static float clawReach = 6.5f;
        public static float clawCooldown = 1.3f;
        public static float swoopDamageFactor = 1.75f;
        public static float swoopLaunchSpeed = 9f;
        public static bool grabEnabled = true;
        /// <summary>
        /// Compared against Random.value on each swoop that meets a grabbable target.
        /// </summary>
        public static float grabChance = 0.5f;
        /// <summary>
        /// Upper limit on the target's GetRadius. Larger creatures are struck instead of grabbed.
        /// </summary>
        public static float grabMaxRadius = 1.1f;
        public static float dropHeight = 30f;
        public static float dropDamagePerMeter = 45f;

        private DragonLordMount mount;
        private Character self;
        private Transform tf;
        private Transform visual;
        private HitData hit;

        /// <summary>
        /// Starts far enough in the past that the first strike passes the cooldown check at once.
        /// </summary>
        private float lastStrikeTime = -10f;
        /// <summary>
        /// Targets found when the swing starts. LandStrike re-checks each one, because any of them
        /// may have died or changed sides during the delay.
        /// </summary>
        private readonly System.Collections.Generic.List<Character> locked = new System.Collections.Generic.List<Character>(8);
        /// <summary>
        /// pending stays set from BeginStrike until LandStrike. While it is set, CanStrike is
        /// false, so strikes never overlap.
        /// </summary>
        private bool pending;
        private float pendingAt;
        private bool pendingSwoop;
        private Vector3 pendingDir;
        private float pendingReach;
        /// <summary>
        /// Alternates the left and right claw animations between strikes and grabs.
        /// </summary>
        private bool leftNext;

        /// <summary>
        /// The carry state is valid only while carried is set. Release moves the colliders into
        /// restoreColliders and the creature into dropped.
        /// </summary>
        private Character carried;
        private Rigidbody carriedBody;
        private Collider[] carriedColliders;
        private Collider[] ownColliders;
        private float carriedSince;
        private float carriedFromY;
        private float nextStagger;
        /// <summary>
        /// Colliders of the last dropped prey, waiting for restoreAt before they collide with the
        /// dragon again.
        /// </summary>
        private Collider[] restoreColliders;
        private float restoreAt = -1f;
        /// <summary>
        /// The creature being watched after a drop. dropStartY and dropTime let WatchDrop measure
        /// the fall height and the settle time.
        /// </summary>
        private Character dropped;
        private float dropStartY;
        private float dropTime;

        /// <summary>
        /// These effect prefabs are cached statically for all instances. nextPrefabLookup throttles
        /// retries while any of them is still missing.
        /// </summary>
        private static GameObject sfxStart;
        private static GameObject sfxHit;
        private static GameObject vfxHit;
        private static float nextPrefabLookup;

        /// <summary>
        /// Scale() reads the child named "Visual". Without that child the dragon counts as scale 1.
        /// </summary>
        public void Init(DragonLordMount owner)
        {
            mount = owner;
            tf = transform;
            self = owner != null ? owner.DragonCharacter : null;
            visual = tf.Find("Visual");
            hit = new HitData();
        }

        public bool IsCarrying { get { return carried != null; } }
        /// <summary>
        /// The Unity equality check reports a destroyed creature as null, so callers never receive
        /// a dead reference.
        /// </summary>
        public Character Carried { get { return carried != null ? carried : null; } }
        public float CarriedFromY { get { return carriedFromY; } }

        /// <summary>
        /// Strikes are blocked while one is pending or a creature is carried, and until
        /// clawCooldown seconds have passed since the last strike or grab.
        /// </summary>
        public bool CanStrike
        {
            get
            {
                return Enabled
                    && mount != null
                    && self != null
                    && !pending
                    && carried == null
                    && Time.time - lastStrikeTime >= clawCooldown;
            }
        }

        /// <summary>
        /// A standing strike aimed along the dragon's facing.
        /// </summary>
        public bool Strike()
        {
            return BeginStrike(false, tf != null ? tf.forward : Vector3.forward);
        }

        // A glide that ends on a target. Returns whether the attack went off; grabbed says a
        // creature was taken instead of struck.
        public bool SwoopHit(Character target, Vector3 travelDir, out bool grabbed)
        {
            grabbed = false;
            if (!CanStrike)
            {
                return false;
            }
            try
            {
                // The grab is tried before any strike. A failed roll, or a target that fails
                // CanGrab, falls through to a normal swoop strike.
                if (target != null && CanGrab(target) && Random.value < grabChance)
                {
                    Grab(target);
                    // Grab can leave carried unset only if it failed partway, so the result is
                    // read back from carried rather than assumed.
                    grabbed = carried != null;
                    if (grabbed)
                    {
                        // No claw damage this pass.
                        return true;
                    }
                }
                return BeginStrike(true, travelDir);
            }
            catch (System.Exception ex)
            {
                ReportError("SwoopHit", ex);
                return false;
            }
        }

        /// <summary>
        /// CanStrike is checked again here because Strike calls this method directly, without the
        /// check SwoopHit does.
        /// </summary>
        private bool BeginStrike(bool swoop, Vector3 travelDir)
        {
            if (!CanStrike)
            {
                return false;
            }
            lastStrikeTime = Time.time;

            bool airborne = mount.IsAirborne;
            // A bite is possible only on the ground, about a third of the time. Every other strike
            // uses the alternating claws, and the toggle flips in either case.
            string animation = !airborne && Random.value < 0.34f
                ? "attack_bite"
                : (leftNext ? "attack_claw_left" : "attack_claw_right");
            leftNext = !leftNext;
            if (mount.animator != null)
            {
                DragonLordSpawner.SetAnimatorSafe(mount.animator, animation);
            }

            EnsurePrefabs();
            SpawnFx(sfxStart, tf.position + Vector3.up * 3f);

            pending = true;
            pendingSwoop = swoop;
            pendingAt = Time.time + (swoop ? SwoopHitDelay : HitDelay);
            pendingDir = travelDir;
            // Worked example: a clawReach of 6.5 at scale 2 on a swoop gives 6.5 × 2 × 1.25 =
            // 16.25 m of reach.
            pendingReach = Mathf.Max(1f, clawReach) * Scale() * (swoop ? 1.25f : 1f);

            // Targets are locked now, so the delayed hit lands on what was in reach when the swing
            // began.
            CollectTargets(pendingReach);

            Debug.Log(Tag + (swoop ? "swoop strike" : "strike") + " (" + animation + ", "
                + (airborne ? "in the air" : "on the ground") + "): " + locked.Count
                + " in reach (" + pendingReach.ToString("F1") + " m)");
            return true;
        }

        /// <summary>
        /// The visual's world X scale stands for the dragon's size. It is clamped to 0.2–6 so odd
        /// scales cannot blow up reach or offsets.
        /// </summary>
        private float Scale()
        {
            return visual != null ? Mathf.Clamp(visual.lossyScale.x, 0.2f, 6f) : 1f;
        }

        /// <summary>
        /// The point that reach is measured from. In the air it sits just ahead of and below the
        /// body; on the ground it is 6 m ahead and 2 m up at scale 1.
        /// </summary>
        private Vector3 StrikeCenter()
        {
            float scale = Scale();
            if (mount.IsAirborne)
            {
                return tf.position + tf.forward * (2.5f * scale) + Vector3.down * (0.5f * scale);
            }
            return tf.position + tf.forward * (6f * scale) + Vector3.up * (2f * scale);
        }

        /// <summary>
        /// Players, the dragon itself, dead, tamed and skip-flagged creatures, and anything in the
        /// Players faction are excluded before the game's own enemy test.
        /// </summary>
        private bool IsPrey(Character c)
        {
            if (c == null || c == self || c.IsPlayer() || c.IsDead() || c.IsTamed()
                || c.m_aiSkipTarget)
            {
                return false;
            }
            if (c.GetFaction() == Character.Faction.Players)
            {
                return false;
            }
            return BaseAI.IsEnemy(self, c);
        }

        private void CollectTargets(float reach)
        {
            locked.Clear();
            Vector3 center = StrikeCenter();

            var all = Character.GetAllCharacters();
            for (int i = 0; i < all.Count; i++)
            {
                Character c = all[i];
                if (!IsPrey(c))
                {
                    continue;
                }
                // Reach is measured to the creature's surface, approximated by its clamped radius.
                // A centre 7 m away with a radius of 1 is 6 m off, so it falls inside a reach of
                // 6.5.
                float distance = Vector3.Distance(center, c.GetCenterPoint())
                                 - Mathf.Clamp(c.GetRadius(), 0.3f, 6f);
                if (distance <= reach)
                {
                    locked.Add(c);
                }
            }
        }

        /// <summary>
        /// Runs once the hit delay has passed. If the swing started with nothing in reach, the area
        /// is scanned once more before giving up.
        /// </summary>
        private void LandStrike()
        {
            pending = false;
            if (locked.Count == 0)
            {
                CollectTargets(pendingReach);
            }
            if (locked.Count == 0)
            {
                return;
            }

            // When the rider aims, the local player becomes the attacker, so the hit is credited
            // as a player hit and not an enemy hit.
            Character attacker = self;
            Player player = Player.m_localPlayer;
            if (mount.RiderAims && player != null)
            {
                attacker = player;
            }
            HitData.HitType hitType = attacker is Player
                ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit;

            // Worked example: a swoop deals 280 × 1.75 = 490 slash with 150 × 1.5 = 225 push. A
            // standing strike deals 280 slash with 150 push.
            float damage = Mathf.Max(0f, clawDamage) * (pendingSwoop ? Mathf.Max(1f, swoopDamageFactor) : 1f);
            float push = Mathf.Max(0f, clawKnockback) * (pendingSwoop ? 1.5f : 1f);
            // The travel direction is flattened to the horizontal. If it is nearly zero, the
            // dragon's facing is used instead.
            Vector3 forward = new Vector3(pendingDir.x, 0f, pendingDir.z);
            forward = forward.sqrMagnitude > 0.0001f ? forward.normalized : tf.forward;

            int sparks = 0;
            int landed = 0;
            for (int i = 0; i < locked.Count; i++)
            {
                Character c = locked[i];
                if (!IsPrey(c))
                {
                    continue;
                }

                Vector3 center = c.GetCenterPoint();
                Vector3 away = center - tf.position;
                away.y = 0f;
                // A swoop knocks every target along the line of travel. A standing strike pushes
                // each target straight out from the dragon.
                Vector3 hitDir = pendingSwoop ? forward
                    : (away.sqrMagnitude > 0.0001f ? away.normalized : tf.forward);

                PrepareHit(attacker, hitType);
                hit.m_damage.m_slash = damage;
                hit.m_pushForce = push;
                hit.m_staggerMultiplier = 2.5f;
                hit.m_point = center;
                hit.m_dir = hitDir;
                c.Damage(hit);
                landed++;

                // Only creatures that survived the hit and have a radius of 1.6 or less are tossed
                // upward.
                if (pendingSwoop && swoopLaunchSpeed > 0.1f && c.GetRadius() <= 1.6f && !c.IsDead())
                {
                    Launch(c, hitDir);
                }

                if (sparks < MaxSparks)
                {
                    sparks++;
                    SpawnFx(vfxHit, center);
                }
            }

            if (landed > 0)
            {
                SpawnFx(sfxHit, StrikeCenter());
            }
            Debug.Log(Tag + (pendingSwoop ? "swoop strike" : "strike") + " landed on " + landed
                + " target(s), " + damage.ToString("F0") + " slash, push " + push.ToString("F0"));
            locked.Clear();
        }

        /// <summary>
        /// The force is applied only on the network owner of a non-kinematic body. VelocityChange
        /// ignores mass, so a speed of 9 adds 9 m/s upward and 4.5 m/s along dir.
        /// </summary>
        private static void Launch(Character c, Vector3 dir)
        {
            var nv = c.GetComponent<ZNetView>();
            var body = c.GetComponent<Rigidbody>();
            if (nv == null || !nv.IsValid() || !nv.IsOwner() || body == null || body.isKinematic)
            {
                return;
            }
            body.AddForce(Vector3.up * swoopLaunchSpeed + dir * (swoopLaunchSpeed * 0.5f),
                ForceMode.VelocityChange);
        }

        // One hit object, reset each time: the game reads attacker, damage, knockback, stagger,
        // point and direction from it for every target in the sweep.
        private void PrepareHit(Character attacker, HitData.HitType hitType)
        {
            HitData h = hit;
            // A fresh DamageTypes is used so that slash from a strike never leaks into a later
            // drop's blunt hit, or the reverse.
            h.m_damage = new HitData.DamageTypes();
            h.m_dodgeable = false;
            h.m_blockable = false;
            h.m_ranged = false;
            h.m_ignorePVP = true;
            h.m_toolTier = 0;
            h.m_pushForce = 0f;
            h.m_backstabBonus = 1f;
            h.m_staggerMultiplier = 1f;
            h.m_point = Vector3.zero;
            h.m_dir = Vector3.zero;
            h.m_statusEffectHash = 0;
            h.m_itemWorldLevel = 0;
            h.m_hitType = hitType;
            h.m_weakSpot = -1;
            h.m_hitCollider = null;
            h.SetAttacker(attacker);
        }

        // ------------------------------------------------------------------
        // The end of a swoop: something right below us becomes the claws' prey
        // ------------------------------------------------------------------

        public bool CanGrab(Character c)
        {
            if (!Enabled || !grabEnabled || carried != null || !IsPrey(c) || c.IsBoss()
                || c.IsFlying())
            {
                return false;
            }
            if (c.GetRadius() > grabMaxRadius)
            {
                return false;
            }
            var nv = c.GetComponent<ZNetView>();
            return nv != null && nv.IsValid() && nv.IsOwner() && c.GetComponent<Rigidbody>() != null;
        }

        /// <summary>
        /// Setting lastStrikeTime puts a grab under the same cooldown as a strike.
        /// </summary>
        private void Grab(Character c)
        {
            lastStrikeTime = Time.time;
            carried = c;
            carriedBody = c.GetComponent<Rigidbody>();
            carriedSince = Time.time;
            carriedFromY = c.transform.position.y;
            nextStagger = 0f;
            carriedColliders = c.GetComponentsInChildren<Collider>();
            // The dragon's own colliders are gathered once, at the first grab, and reused
            // afterwards.
            if (ownColliders == null)
            {
                ownColliders = tf.GetComponentsInChildren<Collider>();
            }
            // An earlier prey whose restore is still pending gets its collisions back now.
            SetCollisions(restoreColliders, false);
            restoreColliders = null;
            // The prey is held inside the dragon's bounds, so its colliders must ignore the
            // dragon's or physics would push the two apart.
            SetCollisions(carriedColliders, true);

            if (mount.animator != null)
            {
                DragonLordSpawner.SetAnimatorSafe(mount.animator, leftNext ? "attack_claw_left" : "attack_claw_right");
            }
            leftNext = !leftNext;

            EnsurePrefabs();
            SpawnFx(sfxStart, tf.position + Vector3.up * 3f);
            SpawnFx(sfxHit, c.GetCenterPoint());

            // The prey is snapped to the claws at once rather than waiting for the next update.
            HoldPrey();
            Debug.Log(Tag + "seized " + c.name + " (radius " + c.GetRadius().ToString("F1")
                + " m) at y=" + carriedFromY.ToString("F0"));
        }

        /// <summary>
        /// The cast to object lets a creature that Unity has already destroyed still pass through
        /// the cleanup below.
        /// </summary>
        public void Release(string why)
        {
            if ((object)carried == null)
            {
                return;
            }
            Character c = carried;
            Rigidbody body = carriedBody;
            carried = null;
            carriedBody = null;

            restoreColliders = carriedColliders;
            // Collisions are not restored here. Tick restores them after the delay, or CleanUp
            // does so immediately.
            restoreAt = Time.time + CollisionRestoreDelay;
            carriedColliders = null;

            if (c != null && !c.IsDead())
            {
                dropped = c;
                dropStartY = c.transform.position.y;
                dropTime = Time.time;
                // The prey inherits 40% of the dragon's velocity with any upward part removed. A
                // dragon moving at (10, 5, 0) releases it at (4, 0, 0).
                if (body != null && mount != null && mount.Body != null && !body.isKinematic)
                {
                    Vector3 v = mount.Body.linearVelocity * 0.4f;
                    v.y = Mathf.Min(v.y, 0f);
                    body.linearVelocity = v;
                }
                Debug.Log(Tag + "dropped " + c.name + " from "
                    + (dropStartY - carriedFromY).ToString("F0") + " m up (" + why + ")");
            }
            else
            {
                Debug.Log(Tag + "prey gone before the drop (" + why + ")");
            }
        }

        /// <summary>
        /// The prey is placed so that its top point hangs just below and ahead of the dragon,
        /// scaled by size.
        /// </summary>
        private void HoldPrey()
        {
            Character c = carried;
            if (c == null)
            {
                return;
            }
            float scale = Scale();
            Vector3 hookTarget = tf.position + Vector3.down * (0.4f * scale) + tf.forward * (0.8f * scale);
            // Subtracting the top point's offset from the transform turns the hook point into a
            // transform position, which keeps taller creatures hanging from their top.
            Vector3 centerTarget = hookTarget - (c.GetTopPoint() - c.transform.position);
            c.transform.position = centerTarget;
            if (carriedBody != null && !carriedBody.isKinematic)
            {
                carriedBody.position = centerTarget;
                // The body's velocity matches the dragon's so it does not drift between pins, and
                // its spin is cleared.
                carriedBody.linearVelocity = mount != null && mount.Body != null ? mount.Body.linearVelocity : Vector3.zero;
                carriedBody.angularVelocity = Vector3.zero;
            }
        }

        /// <summary>
        /// Every one of their colliders is paired with every one of the dragon's. Entries that are
        /// null or destroyed are skipped.
        /// </summary>
        private void SetCollisions(Collider[] theirs, bool ignore)
        {
            if (theirs == null || ownColliders == null)
            {
                return;
            }
            for (int i = 0; i < theirs.Length; i++)
            {
                Collider a = theirs[i];
                if (a == null)
                {
                    continue;
                }
                for (int j = 0; j < ownColliders.Length; j++)
                {
                    Collider b = ownColliders[j];
                    if (b != null)
                    {
                        Physics.IgnoreCollision(a, b, ignore);
                    }
                }
            }
        }

        /// <summary>
        /// The prey is pinned on every physics step. If pinning throws, the prey is dropped so a
        /// broken carry cannot go on.
        /// </summary>
        private void FixedUpdate()
        {
            if (carried == null)
            {
                return;
            }
            try
            {
                HoldPrey();
            }
            catch (System.Exception ex)
            {
                ReportError("FixedUpdate", ex);
                SafeLetGo();
            }
        }

        /// <summary>
        /// If a tick throws, the pending strike is cancelled and any prey is let go, leaving the
        /// component in an idle state.
        /// </summary>
        private void LateUpdate()
        {
            try
            {
                Tick();
            }
            catch (System.Exception ex)
            {
                ReportError("LateUpdate", ex);
                pending = false;
                locked.Clear();
                SafeLetGo();
            }
        }

        /// <summary>
        /// Order: land a due strike, check and hold the carry, restore collisions that are due,
        /// then watch any drop.
        /// </summary>
        private void Tick()
        {
            float now = Time.time;

            if (pending && now >= pendingAt)
            {
                LandStrike();
            }

            if ((object)carried != null)
            {
                // The object cast above found a reference, so a null here means the creature was
                // destroyed.
                if (carried == null || carried.IsDead())
                {
                    Release("the prey died in the claws");
                }
                else if (mount == null || !mount.IsAirborne)
                {
                    Release("the dragon is on the ground");
                }
                else if (now - carriedSince > CarryTimeout)
                {
                    Release("held too long");
                }
                else
                {
                    if (now >= nextStagger)
                    {
                        // The held creature is staggered once per second for as long as it is
                        // carried.
                        nextStagger = now + 1f;
                        carried.Stagger(Vector3.up);
                    }
                    HoldPrey();
                }
            }

            if (restoreColliders != null && now >= restoreAt)
            {
                SetCollisions(restoreColliders, false);
                restoreColliders = null;
            }

            if ((object)dropped != null)
            {
                WatchDrop(now);
            }
        }

        /// <summary>
        /// After a drop, this waits for the creature to land or start swimming before it decides on
        /// damage.
        /// </summary>
        private void WatchDrop(float now)
        {
            Character c = dropped;
            if (c == null || c.IsDead())
            {
                dropped = null;
                return;
            }
            float fall = dropStartY - c.transform.position.y;
            // Ground contact counts only once 0.35 s have passed since the release.
            bool landed = now - dropTime > 0.35f && (c.IsOnGround() || c.IsSwimming());
            if (!landed && now - dropTime <= DropWatchTimeout)
            {
                return;
            }
            dropped = null;

            // Damage scales with the fall; a swim or a short drop lands clean.
            if (!landed || c.IsSwimming() || fall < 3f || self == null)
            {
                return;
            }
            Character attacker = self;
            Player player = Player.m_localPlayer;
            if (mount != null && mount.RiderAims && player != null)
            {
                attacker = player;
            }
            float blunt = Mathf.Max(0f, dropDamagePerMeter) * fall;
            PrepareHit(attacker, attacker is Player ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit);
            hit.m_damage.m_blunt = blunt;
            hit.m_staggerMultiplier = 3f;
            hit.m_point = c.GetCenterPoint();
            hit.m_dir = Vector3.down;
            c.Damage(hit);

            EnsurePrefabs();
            SpawnFx(sfxHit, c.transform.position);
            SpawnFx(vfxHit, c.GetCenterPoint());
            Debug.Log(Tag + c.name + " hit the ground after " + fall.ToString("F0") + " m: "
                + blunt.ToString("F0") + " blunt");
        }

        /// <summary>
        /// If Release itself throws, the carry is still cleared so that FixedUpdate stops pinning
        /// the prey.
        /// </summary>
        private void SafeLetGo()
        {
            try
            {
                Release("error");
            }
            catch (System.Exception)
            {
                carried = null;
                carriedBody = null;
            }
        }

        private void OnDisable()
        {
            CleanUp();
        }

        private void OnDestroy()
        {
            CleanUp();
        }

        /// <summary>
        /// Used on both disable and destroy. Tick will no longer run, so the queued collision
        /// restore is applied here straight away.
        /// </summary>
        private void CleanUp()
        {
            try
            {
                if (carried != null)
                {
                    Release("the dragon is leaving");
                }
                if (restoreColliders != null)
                {
                    SetCollisions(restoreColliders, false);
                    restoreColliders = null;
                }
            }
            catch (System.Exception)
            {
            }
            carried = null;
            carriedBody = null;
            pending = false;
        }

        // ------------------------------------------------------------------
        // FX
        // ------------------------------------------------------------------

        private static void EnsurePrefabs()
        {
            if (sfxStart != null && sfxHit != null && vfxHit != null)
            {
                return;
            }
            if (Time.unscaledTime < nextPrefabLookup)
            {
                return;
            }
            nextPrefabLookup = Time.unscaledTime + 10f;

            if (sfxStart == null) sfxStart = DragonFx.FindPrefab(SfxStartName);
            if (sfxHit == null) sfxHit = DragonFx.FindPrefab(SfxHitName);
            if (vfxHit == null) vfxHit = DragonFx.FindPrefab(VfxHitName);
        }

        /// <summary>
        /// Does nothing for a missing prefab. An instance without its own TimedDestruction is
        /// destroyed after 6 s.
        /// </summary>
        private static void SpawnFx(GameObject prefab, Vector3 position)
        {
            if (prefab == null)
            {
                return;
            }
            GameObject instance = DragonFx.SpawnLocal(prefab, position, Quaternion.identity, null);
            if (instance != null && instance.GetComponent<TimedDestruction>() == null)
            {
                Destroy(instance, 6f);
            }
        }

        /// <summary>
        /// Shared by all instances, so the error throttle applies across every dragon.
        /// </summary>
        private static float lastErrorTime = -100f;

        /// <summary>
        /// Logs at most one error per 5 s of real time, to keep a per-frame exception from flooding
        /// the log.
        /// </summary>
        private static void ReportError(string where, System.Exception ex)
        {
            float now = Time.realtimeSinceStartup;
            if (now - lastErrorTime < 5f)
            {
                return;
            }
            lastErrorTime = now;
            Debug.LogError(Tag + where + " threw (further errors suppressed for 5 s): " + ex);
        }
    }
}
