/*
 * Writes diagnostic reports about the mounted dragon, its prefabs and the surrounding game systems
 * to the Unity log, one line per fact, so a session can be reconstructed from the log alone. There
 * are three report kinds: a state dump of a live mount, a prefab dump and an environment report.
 * Each runs its parts through Section, so an exception ends only that part and is logged in its
 * place. All three draw their report number from one shared counter, and every line carries that
 * numbered label so interleaved reports can be told apart. OnWorldReady starts a coroutine on the
 * plugin once. It runs the environment report and installs the quaternion error watch when
 * diagnostics are enabled, then every half second flushes that watch and ticks the lifecycle
 * watch. The small formatters all use the invariant culture, so the logs read the same on every
 * locale.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace DragonLord
{
    // Live-game diagnostics for the Dragon Lord mod.
    //
    // Writes [DragonLord][Diag] lines to the game log: state dumps, prefab
    // introspection, a preflight with version/key/config checks, and a 0.5 s
    // watcher that flushes the quaternion-error watch and ticks the lifecycle watch.
    //
    // Every state dump section is wrapped independently, so one exception in a
    // section cannot take out the rest of the report.
    public static class DragonDiagnostics
    {
        /// <summary>
        /// Prefix for every line written here; Write and the coroutine warnings spell the same text
        /// out literally rather than reading this constant.
        /// </summary>
        public const string Tag = "[DragonLord][Diag]";

        /// <summary>
        /// Shared by the state, prefab and environment reports, so their numbers interleave: a
        /// state dump that follows two prefab dumps is labelled STATE#3. It is pre-incremented, so
        /// the first report is #1.
        /// </summary>
        private static int dumpCounter;
        /// <summary>
        /// Set only once OnWorldReady has actually started the coroutine; nothing in this class
        /// clears it, so the preflight and watcher loop start at most once.
        /// </summary>
        private static bool preflightScheduled = false;

        /// <summary>
        /// Produces lines such as "[DragonLord][Diag] STATE#4 rigidbody kinematic=False ...":
        /// prefix, kind label, then the message.
        /// </summary>
        private static void Write(string kind, string message)
        {
            UnityEngine.Debug.Log("[DragonLord][Diag] " + kind + " " + message);
        }

        // Very long values are split because BepInEx trims log lines.
        private static void WriteLong(string kind, string message)
        {
            // Worked example: a 2000-character message becomes three lines, "(part 1)" with
            // characters 0 to 899, "(part 2)" with 900 to 1799 and "(part 3)" with the last 200. A
            // message of exactly 900 characters goes out once, with no part prefix.
            const int max = 900;
            if (message.Length <= max) { Write(kind, message); return; }
            int part = 1;
            // The offset and the part number advance together. Math.Min trims the last slice so
            // Substring never runs past the end.
            for (int i = 0; i < message.Length; i += max, part++)
                Write(kind, "(part " + part + ") " + message.Substring(i, Math.Min(max, message.Length - i)));
        }

        /// <summary>
        /// Runs one report part and turns any exception into a single "section=... ERROR Type:
        /// message" line; no stack trace is logged. Lines the body wrote before the throw stay in
        /// the log, so a part can appear half-written and then followed by its error line.
        /// </summary>
        private static void Section(string kind, string section, Action body)
        {
            try { body(); }
            catch (Exception e) { Write(kind, "section=" + section + " ERROR " + e.GetType().Name + ": " + e.Message); }
        }

        private static string F(float v)
        {
            // Gives at most three decimals with trailing zeros dropped, for example 2f becomes
            // "2", 1.5f becomes "1.5" and 0.12345f becomes "0.123". The invariant culture always
            // uses '.' as the decimal point, which keeps the commas inside V and Col unambiguous.
            return v.ToString("0.###", CultureInfo.InvariantCulture);
        }

        private static string V(Vector3 v)
        {
            // Formats a vector as "(x,y,z)", each component passed through F.
            return "(" + F(v.x) + "," + F(v.y) + "," + F(v.z) + ")";
        }

        private static float QNormSq(Quaternion q)
        {
            // Squared length of the four components; a unit quaternion gives 1, and skipping the
            // square root keeps the tolerance check cheap.
            return q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w;
        }

        private static bool QBad(Quaternion q)
        {
            float n = QNormSq(q);
            // The NaN test is needed because any comparison with NaN is false, so Abs(NaN - 1) >
            // 0.001 alone would let a NaN rotation pass. The tolerance applies to the squared
            // length: 1.0008 passes, while 0.998 or 1.002 is flagged.
            return float.IsNaN(n) || float.IsInfinity(n) || Mathf.Abs(n - 1f) > 0.001f;
        }

        private static string Q(Quaternion q)
        {
            // Always prints the Euler angles and the squared length to five decimals, so even
            // rotations that pass the check show how close to 1 they are.
            string s = "euler" + V(q.eulerAngles) + " |q|^2=" + QNormSq(q).ToString("0.00000", CultureInfo.InvariantCulture);
            // The marker is appended only when QBad fails, which makes flagged rotations easy to
            // search for in the log.
            if (QBad(q))
                s += " !!NOT-UNIT";
            return s;
        }

        private static string B(bool v)
        {
            return v ? "True" : "False";
        }

        private static string N(UnityEngine.Object o)
        {
            // Unity's overloaded == also treats destroyed objects as null, so a destroyed
            // reference prints "null" here instead of throwing when its name is read.
            return o == null ? "null" : o.name;
        }

        /// <summary>
        /// Builds a slash path from t upward, stopping below stopAt. With stopAt set to the mount
        /// root, a jaw under root/Visual/head gives "Visual/head/jaw". With stopAt null, or an
        /// ancestor that is not in t's chain, the path runs up to the scene root.
        /// </summary>
        private static string PathOf(Transform t, Transform stopAt)
        {
            if (t == null) return "null";
            StringBuilder sb = new StringBuilder(t.name);
            Transform p = t.parent;
            // The walk stops before stopAt is reached, so its name never appears in the path. That
            // is why prefab callers pass root.transform.parent: they want the root's own name
            // included.
            while (p != null && p != stopAt)
            {
                sb.Insert(0, p.name + "/");
                p = p.parent;
            }
            return sb.ToString();
        }

        private static string Curve(ParticleSystem.MinMaxCurve c)
        {
            // Constant modes print their values, and curve modes print only the multiplier,
            // because the curve keys are not dumped. The default branch covers the two-curve mode.
            switch (c.mode)
            {
                case ParticleSystemCurveMode.Constant: return F(c.constant);
                case ParticleSystemCurveMode.TwoConstants: return F(c.constantMin) + ".." + F(c.constantMax);
                case ParticleSystemCurveMode.Curve: return "curve(x" + F(c.curveMultiplier) + ")";
                default: return "curves(x" + F(c.curveMultiplier) + ")";
            }
        }

        private static string Col(Color c)
        {
            // Formats a color as "rgba(r,g,b,a)" using F, so values are 0 to 1 floats with at most
            // three decimals.
            return "rgba(" + F(c.r) + "," + F(c.g) + "," + F(c.b) + "," + F(c.a) + ")";
        }

        private static string Grad(ParticleSystem.MinMaxGradient g)
        {
            // Only the color modes print actual colors. Gradient modes print a bare word, and any
            // other mode prints its enum name.
            switch (g.mode)
            {
                case ParticleSystemGradientMode.Color: return Col(g.color);
                case ParticleSystemGradientMode.TwoColors: return Col(g.colorMin) + ".." + Col(g.colorMax);
                case ParticleSystemGradientMode.Gradient: return "gradient";
                case ParticleSystemGradientMode.TwoGradients: return "gradients";
                default: return g.mode.ToString();
            }
        }

        // Full Valheim dump: identity, health, boss and dream fields, motion flags, every speed value.
        public static void DumpState(DragonLordMount mount)
        {
            // The counter is taken once at the start, so every line of this dump shares the same
            // STATE# label, even if other reports run later.
            int c = ++dumpCounter;
            string k = "STATE#" + c;
            Write(k, "begin ============================================================");
            // The meta part runs even when mount is null, and it prints NULL in that case. Parts
            // that dereference the mount run only inside the null check below.
            Section(k, "meta", delegate { StateMeta(k, mount); });
            if (mount != null)
            {
                Section(k, "mod-state", delegate { StateMod(k, mount); });
                Section(k, "siblings", delegate { StateSiblings(k, mount); });
                Section(k, "rigidbody", delegate { StateRigidbody(k, mount); });
                Section(k, "character", delegate { StateCharacter(k, mount); });
                Section(k, "ai", delegate { StateAi(k, mount); });
                Section(k, "tameable-sadle", delegate { StateSaddle(k, mount); });
                Section(k, "saddle-chain", delegate { StateSaddleChain(k, mount); });
                Section(k, "rotation-sanity", delegate { StateRotations(k, mount); });
                Section(k, "player-attach", delegate { StatePlayerAttach(k, mount); });
                Section(k, "zdo", delegate { StateZdo(k, mount); });
                Section(k, "animator", delegate { StateAnimator(k, mount); });
                Section(k, "bones", delegate { StateBones(k, mount); });
                Section(k, "components", delegate { StateComponents(k, mount); });
            }
            // These parts run whatever the mount is: the world scan takes a possibly null mount,
            // and the rest read only global singletons.
            Section(k, "world-dragons", delegate { StateWorldDragons(k, mount); });
            Section(k, "boss-systems", delegate { StateBossSystems(k); });
            Section(k, "camera", delegate { StateCamera(k); });
            Section(k, "input-ui", delegate { StateInputUi(k); });
            Section(k, "quat-watch", delegate { StateQuatWatch(k); });
            Write(k, "end ==============================================================");
        }

        private static void StateMeta(string k, DragonLordMount mount)
        {
            // The fps estimate is 1 / smoothDeltaTime, with the denominator clamped to 0.0001, so
            // a zero delta reads as 10000 rather than infinity.
            Write(k, "meta game=" + Version.GetVersionString(false) + " unity=" + Application.unityVersion + " plugin=2.1.0"
                + " t=" + F(Time.realtimeSinceStartup) + "s frame=" + Time.frameCount + " fixedDt=" + F(Time.fixedDeltaTime)
                + " timeScale=" + F(Time.timeScale) + " fps~" + F(1f / Mathf.Max(Time.smoothDeltaTime, 0.0001f)));
            // mountIsCurrent compares the plugin's current mount GameObject with this mount's
            // GameObject, and staticInstanceIsMount checks the static Instance. Together they show
            // whether the dumped component is the one the rest of the mod is driving.
            Write(k, "meta mount=" + (mount == null ? "NULL" : mount.name)
                + " currentMount=" + (DragonLordPlugin.currentMount == null ? "null" : DragonLordPlugin.currentMount.name)
                + " mountIsCurrent=" + B(mount != null && DragonLordPlugin.currentMount == mount.gameObject)
                + " staticInstanceIsMount=" + B(mount != null && DragonLordMount.Instance == mount)
                + " spawnerPresent=" + B(DragonLordSpawner.Instance != null));
            if (mount != null)
            {
                // Yaw is the Y Euler angle of the root transform in degrees, in Unity's 0 to 360
                // range.
                Write(k, "meta position=" + V(mount.transform.position) + " yaw=" + F(mount.transform.eulerAngles.y));
            }
        }

        // Basic mod flags: riding, airborne, current state.
        private static void StateMod(string k, DragonLordMount m)
        {
            // Mixes instance flags of this mount with the static predicates on DragonLordMount, so
            // a mismatch between the two views shows up side by side in one line.
            Write(k, "mod state=" + m.currentState + " summonFinished=" + B(m.summonFinished) + " hasRider=" + B(m.HasRider)
                + " airborne=" + B(m.IsAirborne) + " brainActive=" + B(m.BrainActive)
                + " ownsFlight=" + B(DragonLordMount.OwnsFlight()) + " ownsMotion=" + B(DragonLordMount.OwnsMotion())
                + " isMounted=" + B(DragonLordMount.IsMounted()) + " isFlying=" + B(DragonLordMount.IsFlying())
                + " landingMounted=" + B(DragonLordMount.IsLandingMounted()));
            Write(k, "mod groundClearance=" + F(m.GroundClearance) + " flightVel=" + V(m.FlightVelocity) + " |flightVel|=" + F(m.FlightVelocity.magnitude)
                + " aimDir=" + V(m.GetAimDirection()) + " isAiming=" + B(m.isAiming));
            // The config-backed entries are null-checked because they can be read before the
            // plugin has bound its config; a missing entry reads as False.
            Write(k, "mod features GroundController=" + B(DragonLordPlugin.GroundControllerEnabled != null && DragonLordPlugin.GroundControllerEnabled.Value)
                + " FlameBreath=" + B(DragonBreath.Enabled) + " CompanionAI=" + B(DragonBrain.Enabled)
                + " DiagnosticsEnabled=" + B(DragonLordPlugin.DiagnosticsEnabled != null && DragonLordPlugin.DiagnosticsEnabled.Value)
                + " flightTelemetry=" + B(m.flightTelemetry));
            // A plain snapshot of the flight and camera tunables on the mount, useful for
            // comparing against what the tuning window shows.
            Write(k, "mod flightTunables thrust=" + F(m.thrustSpeed) + " sprintMul=" + F(m.sprintMultiplier) + " turnRate=" + F(m.turnRate)
                + " verticalForce=" + F(m.verticalForce) + " accel=" + F(m.accelTime) + " decel=" + F(m.decelTime) + " brake=" + F(m.brakeTime)
                + " maxPitch=" + F(m.maxPitchAngle) + " maxBank=" + F(m.maxBankAngle) + " animFwd=" + F(m.animSmoothForward)
                + " animBank=" + F(m.animSmoothBank) + " animPitch=" + F(m.animSmoothPitch) + " hoverAmp=" + F(m.hoverAmplitude)
                + " hoverFreq=" + F(m.hoverFrequency) + " camDist=" + F(m.mountCameraDistance) + " followSpeed=" + F(m.followSpeed)
                + " hoverHeight=" + F(m.hoverHeight));
            Write(k, "mod weaponTunables fireball(dmg=" + F(m.fireballDamage) + " speed=" + F(m.fireballSpeed) + " aoe=" + F(m.fireballAOE)
                + " cd=" + F(m.fireballCooldown) + ") jawOpen=" + F(m.jawOpenAngle) + " flame(offset=" + V(m.flameOffset)
                + " scale=" + F(m.flameScale) + " mode=" + m.flameMode + ")");
            Write(k, "mod tint color=" + Col(m.bodyTintColor) + " hue=" + F(m.hueShift) + " sat=" + F(m.saturationShift) + " val=" + F(m.valueShift));
        }

        private static void StateSiblings(string k, DragonLordMount m)
        {
            // Each sibling component is reported as present=False when its reference is missing,
            // so the line for that part never throws.
            if (m.breath == null) Write(k, "breath present=False");
            else Write(k, "breath present=True enabled=" + B(DragonBreath.Enabled) + " firing=" + B(m.breath.IsFiring)
                + " range=" + F(m.breath.Range) + " origin=" + V(m.breath.Origin) + " refreshTimeout=" + F(0.25f));
            if (m.brain == null) Write(k, "brain present=False");
            else Write(k, "brain present=True enabled=" + B(DragonBrain.Enabled) + " order=" + m.brain.Order
                + " status='" + m.brain.StatusText + "' engageTarget=" + (m.brain.EngageTarget == null ? "null" : m.brain.EngageTarget.name)
                + " inFiringPosition=" + B(m.brain.InFiringPosition));
            if (m.combat == null) Write(k, "combat present=False");
            else Write(k, "combat present=True autoEngage=" + B(m.combat.AutoEngage) + " currentTarget=" + (m.combat.CurrentTarget == null ? "null" : m.combat.CurrentTarget.name));
            // Only the presence of the commands component is reported; none of its state is read.
            Write(k, "commands present=" + B(m.commands != null));
        }

        private static void StateRigidbody(string k, DragonLordMount m)
        {
            // The body reference comes from the mount; when it is missing, the rest of this part
            // is skipped after a single line.
            Rigidbody b = m.Body;
            if (b == null) { Write(k, "rigidbody present=False"); return; }
            Write(k, "rigidbody kinematic=" + B(b.isKinematic) + " useGravity=" + B(b.useGravity) + " mass=" + F(b.mass)
                + " linearDamping=" + F(b.linearDamping) + " angularDamping=" + F(b.angularDamping)
                + " interpolation=" + b.interpolation + " collisionMode=" + b.collisionDetectionMode
                + " constraints=" + b.constraints + " sleeping=" + B(b.IsSleeping()));
            // The rotation goes through Q, so a non-unit rigidbody rotation is tagged !!NOT-UNIT
            // right in this line.
            Write(k, "rigidbody linearVelocity=" + V(b.linearVelocity) + " |v|=" + F(b.linearVelocity.magnitude)
                + " angularVelocity=" + V(b.angularVelocity) + " position=" + V(b.position) + " rotation " + Q(b.rotation));
        }

        private static void StateCharacter(string k, DragonLordMount m)
        {
            Character c = m.DragonCharacter;
            if (c == null) { Write(k, "character present=False"); return; }
            // Identity and health of the dragon's Character, read through its getters rather than
            // raw fields.
            Write(k, "character name='" + c.m_name + "' group='" + c.GetGroup() + "' faction=" + c.GetFaction()
                + " level=" + c.GetLevel() + " tamed=" + B(c.IsTamed()) + " dead=" + B(c.IsDead())
                + " health=" + F(c.GetHealth()) + "/" + F(c.GetMaxHealth()));
            // Boss and dream fields, plus the HUD and AI targeting switches.
            Write(k, "character BOSS m_boss=" + B(c.m_boss) + " IsBoss()=" + B(c.IsBoss()) + " m_bossEvent='" + c.m_bossEvent
                + "' m_defeatSetGlobalKey='" + c.m_defeatSetGlobalKey + "' m_bossOrder=" + c.m_bossOrder
                + " m_dontHideBossHud=" + B(c.m_dontHideBossHud) + " m_dreamCinematic='" + c.m_dreamCinematic
                + "' m_killedForAchievements=" + c.m_killedForAchievements + " m_hideHud=" + B(c.m_hideHud)
                + " m_aiSkipTarget=" + B(c.m_aiSkipTarget) + " m_aiCannotTargetOthers=" + B(c.m_aiCannotTargetOthers));
            // Flags and fields side by side, for example m_flying next to IsFlying(), so a stored
            // setting can be compared with the live answer.
            Write(k, "character motion m_flying=" + B(c.m_flying) + " IsFlying=" + B(c.IsFlying()) + " IsOnGround=" + B(c.IsOnGround())
                + " IsSwimming=" + B(c.IsSwimming()) + " InWater=" + B(c.InWater()) + " InLiquid=" + B(c.InLiquid())
                + " liquidLevel=" + F(c.GetLiquidLevel()) + " canSwim=" + B(c.m_canSwim) + " swimDepth=" + F(c.m_swimDepth)
                + " groundTilt=" + c.m_groundTilt + " IsAttached=" + B(c.IsAttached()) + " InAttack=" + B(c.InAttack()));
            Write(k, "character speeds m_speed=" + F(c.m_speed) + " m_walkSpeed=" + F(c.m_walkSpeed) + " m_runSpeed=" + F(c.m_runSpeed)
                + " m_turnSpeed=" + F(c.m_turnSpeed) + " m_runTurnSpeed=" + F(c.m_runTurnSpeed) + " m_acceleration=" + F(c.m_acceleration)
                + " m_flySlowSpeed=" + F(c.m_flySlowSpeed) + " m_flyFastSpeed=" + F(c.m_flyFastSpeed)
                + " m_flyTurnSpeed=" + F(c.m_flyTurnSpeed) + " m_jumpForce=" + F(c.m_jumpForce));
            // The effect count is -1 when the effect list or its prefab array is null, which tells
            // a missing list apart from an empty one that reports 0.
            Write(k, "character tolerate water=" + B(c.m_tolerateWater) + " fire=" + B(c.m_tolerateFire)
                + " smoke=" + B(c.m_tolerateSmoke) + " flyingContinuousEffectCount="
                + (c.m_flyingContinuousEffect != null && c.m_flyingContinuousEffect.m_effectPrefabs != null ? c.m_flyingContinuousEffect.m_effectPrefabs.Length : -1));
            // When the Character has no capsule, the capsule line is simply not written.
            CapsuleCollider cap = c.GetCollider();
            if (cap != null)
                Write(k, "character capsule center=" + V(cap.center) + " radius=" + F(cap.radius) + " height=" + F(cap.height)
                    + " direction=" + cap.direction + " enabled=" + B(cap.enabled)
                    + " layer=" + LayerMask.LayerToName(cap.gameObject.layer) + " lossyScale=" + V(cap.transform.lossyScale));
        }

        private static void StateAi(string k, DragonLordMount m)
        {
            // Only a MonsterAI on the mount's own GameObject is checked, not one on its children.
            MonsterAI ai = m.GetComponent<MonsterAI>();
            if (ai == null) { Write(k, "ai MonsterAI present=False"); return; }
            GameObject f = ai.GetFollowTarget();
            Write(k, "ai MonsterAI enabled=" + B(ai.enabled) + " followTarget=" + (f == null ? "null" : f.name)
                + " randomFly=" + B(ai.m_randomFly) + " viewRange=" + F(ai.m_viewRange) + " hearRange=" + F(ai.m_hearRange)
                + " aggravatable=" + B(ai.m_aggravatable) + " alerted=" + B(ai.IsAlerted()) + " haveTarget=" + B(ai.HaveTarget())
                + " alertRange=" + F(ai.m_alertRange) + " fleeIfNotAlerted=" + B(ai.m_fleeIfNotAlerted)
                + " fleeIfLowHealth=" + F(ai.m_fleeIfLowHealth) + " avoidFire=" + B(ai.m_avoidFire)
                + " afraidOfFire=" + B(ai.m_afraidOfFire) + " avoidWater=" + B(ai.m_avoidWater));
        }

        private static void StateSaddle(string k, DragonLordMount m)
        {
            Tameable t = m.GetComponent<Tameable>();
            // When no saddle item is set, the tameable line carries an extra warning that the
            // remove-saddle interaction on this dragon throws.
            if (t == null) { Write(k, "tameable present=False"); }
            else Write(k, "tameable present=True tamed=" + B(t.IsTamed()) + " commandable=" + B(t.m_commandable)
                + " hungry=" + B(t.IsHungry()) + " fedDuration=" + F(t.m_fedDuration)
                + " saddleSet=" + B(t.m_saddle != null) + " m_saddleItem=" + N(t.m_saddleItem)
                + " dropSaddleOnDeath=" + B(t.m_dropSaddleOnDeath) + " haveRider=" + B(t.HaveRider())
                + (t.m_saddleItem == null ? " (m_saddleItem is null: Shift+E 'remove saddle' on the dragon throws, see audit F-08)" : ""));

            // Passing true includes inactive children, so a disabled saddle object is still found
            // and reported.
            Sadle s = m.GetComponentInChildren<Sadle>(true);
            if (s == null) { Write(k, "sadle present=False"); return; }
            Write(k, "sadle present=True enabled=" + B(s.enabled) + " activeInHierarchy=" + B(s.gameObject.activeInHierarchy)
                + " haveValidUser=" + B(s.HaveValidUser()) + " maxUseRange=" + F(s.m_maxUseRange)
                + " attachAnimation='" + s.m_attachAnimation + "' stamina=" + F(s.GetStamina()) + "/" + F(s.GetMaxStamina())
                + " riderSkill=" + F(s.GetRiderSkill()) + " hoverText='" + s.m_hoverText + "'");
            ZNetView nv = m.GetComponent<ZNetView>();
            // A missing ZNetView or ZDO prints n/a rather than failing the whole saddle part.
            ZDO zdo = nv != null ? nv.GetZDO() : null;
            Player lp = Player.m_localPlayer;
            // Compares the user id stored in the saddle ZDO under "user" (0 when unset) with the
            // local player's ZDO user id, showing whether the saddle thinks this player is riding.
            Write(k, "sadle user(ZDO 'user')=" + (zdo == null ? "n/a" : zdo.GetLong("user", 0).ToString(CultureInfo.InvariantCulture))
                + " localPlayerUserId=" + (lp == null ? "n/a" : lp.GetZDOID().UserID.ToString(CultureInfo.InvariantCulture)));
            Write(k, "sadle detachOffset=" + V(s.m_detachOffset) + " attachPoint=" + (s.m_attachPoint == null ? "null" : PathOf(s.m_attachPoint, m.transform)));
            if (s.m_attachPoint != null)
            {
                // The detach point is computed with TransformPoint, so it includes the attach
                // point's rotation and its lossy scale. For example, an offset of (0,0,-2) under a
                // lossy scale of 4 lands 8 m away and is flagged, because it is beyond the 6 m
                // threshold.
                Vector3 attachWorld = s.m_attachPoint.position;
                Vector3 detachWorld = s.m_attachPoint.TransformPoint(s.m_detachOffset);
                float d = Vector3.Distance(attachWorld, detachWorld);
                Write(k, "sadle DISMOUNT-POINT attachWorld=" + V(attachWorld) + " detachWorld=" + V(detachWorld) + " distance=" + F(d)
                    + (d > 6f ? " !!FAR (Player.AttachStop uses TransformPoint(m_detachOffset): the offset is scaled by the mount point's lossyScale)" : " (ok: within 6 m)")
                    + " mountPointLossyScale=" + V(s.m_attachPoint.lossyScale));
            }
        }

        private static void StateSaddleChain(string k, DragonLordMount m)
        {
            Sadle s = m.GetComponentInChildren<Sadle>(true);
            // The walk starts at the attach point when there is one, otherwise at the saddle's own
            // transform; with no saddle, nothing is printed except "chain none".
            Transform t = (s != null && s.m_attachPoint != null) ? s.m_attachPoint : (s != null ? s.transform : null);
            if (t == null) { Write(k, "chain none"); return; }
            int depth = 0;
            // Each transform is printed, then its parent. The loop ends after printing the mount
            // root, or at the scene root if the start point is not under the mount.
            while (t != null)
            {
                Write(k, "chain[" + depth + "] " + t.name + " localPos=" + V(t.localPosition) + " localScale=" + V(t.localScale)
                    + " lossyScale=" + V(t.lossyScale) + " localRot " + Q(t.localRotation) + " worldRot " + Q(t.rotation));
                // The check comes after the Write, so the mount root's own line is always included
                // when it is reached.
                if (t == m.transform) break;
                t = t.parent;
                depth++;
            }
        }

        private static void StateRotations(string k, DragonLordMount m)
        {
            // Collects only the rotations that fail QBad; healthy ones produce no line.
            List<string> bad = new List<string>();
            // Each add call both tests and formats, so one call per transform is all a new check
            // needs.
            Action<string, Quaternion> add = delegate (string label, Quaternion q) { if (QBad(q)) bad.Add(label + " " + Q(q)); };
            add("dragon.root", m.transform.rotation);
            if (m.Body != null) add("dragon.rigidbody", m.Body.rotation);

            // Transform.Find with a plain name looks only at direct children of the root.
            Transform visual = m.transform.Find("Visual");
            if (visual != null) { add("dragon.Visual.local", visual.localRotation); add("dragon.Visual.world", visual.rotation); }

            // The two arrays are index-aligned, so bn[i] labels bones[i]; bones that are not
            // assigned are skipped.
            Transform[] bones = { m.neckBone, m.neck2Bone, m.neck3Bone, m.headBone, m.jawBone };
            string[] bn = { "neck", "neck2", "neck3", "head", "jaw" };
            for (int i = 0; i < bones.Length; i++)
                if (bones[i] != null) { add("bone." + bn[i] + ".local", bones[i].localRotation); add("bone." + bn[i] + ".world", bones[i].rotation); }

            Sadle s = m.GetComponentInChildren<Sadle>(true);
            if (s != null)
            {
                add("saddle.world", s.transform.rotation);
                if (s.m_attachPoint != null) add("attachPoint.world", s.m_attachPoint.rotation);
            }

            Player lp = Player.m_localPlayer;
            if (lp != null)
            {
                add("player.root", lp.transform.rotation);
                Rigidbody prb = lp.GetComponent<Rigidbody>();
                if (prb != null) add("player.rigidbody", prb.rotation);
                if (lp.GetCollider() != null) add("player.capsule", lp.GetCollider().transform.rotation);
            }

            CapsuleCollider cc = m.DragonCharacter != null ? m.DragonCharacter.GetCollider() : null;
            if (cc != null) add("dragon.capsule", cc.transform.rotation);

            // Writes the count of failing rotations, followed by one "!!" line for each of them.
            Write(k, "rotation-sanity checked-transforms-with-problems=" + bad.Count + (bad.Count == 0 ? " (all unit length)" : ""));
            for (int i = 0; i < bad.Count; i++) Write(k, "rotation-sanity !! " + bad[i]);
        }

        private static void StatePlayerAttach(string k, DragonLordMount m)
        {
            Player player = Player.m_localPlayer;
            if (player == null) { Write(k, "player none"); return; }
            // Reads the attach point and doodad controller the player currently holds; either can
            // be null when the player is not attached.
            Transform ap = player.GetAttachPoint();
            IDoodadController dd = player.GetDoodadController();
            Write(k, "player name='" + player.GetPlayerName() + "' attached=" + B(player.IsAttached()) + " riding=" + B(player.IsRiding())
                + " doodad=" + (dd == null ? "null" : dd.GetType().Name) + " attachPoint=" + (ap == null ? "null" : PathOf(ap, null))
                + " dead=" + B(player.IsDead()) + " teleporting=" + B(player.IsTeleporting()) + " cutscene=" + B(player.InCutscene())
                + " placeMode=" + B(player.InPlaceMode()) + " crouching=" + B(player.IsCrouching()) + " swimming=" + B(player.IsSwimming())
                + " health=" + F(player.GetHealth()) + "/" + F(player.GetMaxHealth()) + " position=" + V(player.transform.position));
            // Written only when the player has an attach point; it shows the distance next to the
            // player's maximum interact distance.
            if (ap != null) Write(k, "player distanceToAttachPoint=" + F(Vector3.Distance(player.transform.position, ap.position))
                + " (Player.UpdateDoodadControls dismounts at > " + F(player.m_maxInteractDistance) + ")");
            // The immunity flag printed here is simply the IsMounted result; no damage state is
            // read.
            Write(k, "player damageImmunityActive=" + B(DragonLordMount.IsMounted())
                + " (Character_Damage_Patch covers Character.Damage only: not RPC_Damage, not SE_Burning/SE_Poison/SE_Smoke ticks)");

            Sadle s = m.GetComponentInChildren<Sadle>(true);
            // When no saddle is found, the parameter name falls back to the literal name shown
            // here.
            string attachParam = s != null ? s.m_attachAnimation : "attach_asksvin";
            Animator pa = player.GetComponentInChildren<Animator>();
            if (pa == null) Write(k, "player animator none");
            else
            {
                bool has = false;
                AnimatorControllerParameter[] ps = pa.parameters;
                for (int i = 0; i < ps.Length; i++)
                    if (ps[i].name == attachParam && ps[i].type == AnimatorControllerParameterType.Bool) { has = true; break; }
                Write(k, "player animator attachParam='" + attachParam + "' " + (has ? "present value=" + B(pa.GetBool(attachParam)) : "MISSING (the rider will not take the seated pose)")
                    + " params=" + ps.Length);
            }
        }

        private static void StateZdo(string k, DragonLordMount m)
        {
            ZNetView nv = m.GetComponent<ZNetView>();
            if (nv == null) { Write(k, "zdo ZNetView present=False"); return; }
            ZDO zdo = nv.GetZDO();
            if (zdo == null) { Write(k, "zdo ZNetView present=True zdo=NULL (no ZDO: object is not networked)"); return; }
            Write(k, "zdo uid=" + zdo.m_uid + " valid=" + B(nv.IsValid()) + " owner=" + B(nv.IsOwner()) + " ownerId=" + zdo.GetOwner()
                + " ZNetView.m_persistent(field)=" + B(nv.m_persistent) + " ZDO.Persistent=" + B(zdo.Persistent)
                + (zdo.Persistent ? " !!PERSISTENT (the world save keeps this dragon; the field was set after ZNetView.Awake copied it)" : " (non-persistent: ok)")
                + " Distant=" + B(zdo.Distant) + " Type=" + zdo.Type);
            Write(k, "zdo tamed=" + B(zdo.GetBool("tamed", false)) + " HaveSaddle=" + B(zdo.GetBool("HaveSaddle", false))
                + " TamedName='" + zdo.GetString("TamedName", "") + "' TameLastFeeding=" + zdo.GetLong("TameLastFeeding", 0)
                + " DragonLord_OwnerUID=" + zdo.GetLong("DragonLord_OwnerUID", 0)
                + " follow='" + zdo.GetString("follow", "") + "' (must stay empty: Tameable.Update re-applies a saved follow target)"
                + " health=" + F(zdo.GetFloat("health", -1f)) + " max_health=" + F(zdo.GetFloat("max_health", -1f)));
            Player lp = Player.m_localPlayer;
            if (lp != null)
                Write(k, "zdo localPlayerID=" + lp.GetPlayerID() + " sameOwnerUID=" + B(zdo.GetLong("DragonLord_OwnerUID", 0) == lp.GetPlayerID()));
        }

        private static void StateAnimator(string k, DragonLordMount m)
        {
            // Uses the animator reference held by the mount, not a fresh component lookup.
            Animator a = m.animator;
            if (a == null) { Write(k, "animator present=False"); return; }
            Write(k, "animator controller=" + (a.runtimeAnimatorController == null ? "null" : a.runtimeAnimatorController.name)
                + " enabled=" + B(a.enabled) + " speed=" + F(a.speed) + " applyRootMotion=" + B(a.applyRootMotion)
                + " layers=" + a.layerCount + " params=" + a.parameterCount + " cullingMode=" + a.cullingMode);
            AnimatorControllerParameter[] ps = a.parameters;
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < ps.Length; i++)
            {
                string v;
                switch (ps[i].type)
                {
                    // Values are read by name hash, which avoids a string lookup for each
                    // parameter.
                    case AnimatorControllerParameterType.Bool: v = B(a.GetBool(ps[i].nameHash)); break;
                    case AnimatorControllerParameterType.Float: v = F(a.GetFloat(ps[i].nameHash)); break;
                    case AnimatorControllerParameterType.Int: v = a.GetInteger(ps[i].nameHash).ToString(CultureInfo.InvariantCulture); break;
                    // Triggers have no readable value here, so only the word "trigger" is printed.
                    default: v = "trigger"; break;
                }
                // The type tag is the first letter of the enum name, so entries look like
                // "flying(B)=True" or "forward_speed(F)=0.5".
                sb.Append(ps[i].name).Append('(').Append(ps[i].type.ToString()[0]).Append(")=").Append(v).Append(' ');
            }
            WriteLong(k, "animator params " + sb);
            // Names the code drives with SetAnimatorSafe (which ignores missing parameters silently).
            string[] needed = { "flying", "forward_speed", "sideway_speed", "turn_speed", "fly_takeoff", "fly_land", "alert", "sleeping", "dead", "onGround", "inWater" };
            StringBuilder miss = new StringBuilder();
            for (int n = 0; n < needed.Length; n++)
            {
                bool has = false;
                for (int i = 0; i < ps.Length; i++) if (ps[i].name == needed[n]) { has = true; break; }
                miss.Append(needed[n]).Append('=').Append(has ? "present" : "MISSING").Append(' ');
            }
            Write(k, "animator needed " + miss + "(SetAnimatorSafe ignores a missing parameter silently)");
            // Only layer 0 is reported: its state hash, normalized time and whether a transition
            // is running.
            AnimatorStateInfo cs = a.GetCurrentAnimatorStateInfo(0);
            Write(k, "animator layer0 shortNameHash=" + cs.shortNameHash + " normalizedTime=" + F(cs.normalizedTime) + " inTransition=" + B(a.IsInTransition(0)));
        }

        private static void StateBones(string k, DragonLordMount m)
        {
            // Bone paths are relative to the mount root; an unassigned bone prints "null".
            Write(k, "bones neck=" + PathOf(m.neckBone, m.transform) + " neck2=" + PathOf(m.neck2Bone, m.transform)
                + " neck3=" + PathOf(m.neck3Bone, m.transform) + " head=" + PathOf(m.headBone, m.transform) + " jaw=" + PathOf(m.jawBone, m.transform));
            // The origin is read from the breath component; the parenthesis records its fallback
            // order from jaw to head to root.
            if (m.breath != null) Write(k, "bones mouthOrigin=" + V(m.breath.Origin) + " (jaw if present, else head, else root)");
        }

        // The component census: type counts, disabled behaviours, particle systems/lights/audio sources.
        private static void StateComponents(string k, DragonLordMount m)
        {
            // Passing true includes inactive children; entries can be null, for example for
            // missing scripts, and those are skipped below.
            Component[] comps = m.GetComponentsInChildren<Component>(true);
            SortedDictionary<string, int> census = new SortedDictionary<string, int>();
            int ps = 0, psPlaying = 0, lights = 0, lightsOn = 0, src = 0, srcMuted = 0;
            List<string> disabled = new List<string>();
            for (int i = 0; i < comps.Length; i++)
            {
                if (comps[i] == null) continue;
                string n = comps[i].GetType().Name;
                int v;
                // TryGetValue leaves v at 0 when the type is new, so the first sighting of a type
                // stores 1.
                census.TryGetValue(n, out v);
                census[n] = v + 1;
                Behaviour beh = comps[i] as Behaviour;
                // Only disabled MonoBehaviours are listed. Disabled Lights, Animators and other
                // built-in Behaviours are counted in the census but not named.
                if (beh != null && !beh.enabled && comps[i] is MonoBehaviour)
                    disabled.Add(n + "@" + PathOf(comps[i].transform, m.transform));
                ParticleSystem p = comps[i] as ParticleSystem;
                if (p != null) { ps++; if (p.isPlaying) psPlaying++; }
                Light l = comps[i] as Light;
                if (l != null) { lights++; if (l.enabled) lightsOn++; }
                AudioSource a = comps[i] as AudioSource;
                if (a != null) { src++; if (a.mute) srcMuted++; }
            }
            StringBuilder cb = new StringBuilder();
            // The sorted dictionary keeps the census in alphabetical order, so two dumps can be
            // compared line by line.
            foreach (KeyValuePair<string, int> kv in census) cb.Append(kv.Key).Append(" x").Append(kv.Value).Append(", ");
            // The total counts every array entry, including null ones, so it can exceed the sum of
            // the census counts.
            WriteLong(k, "components (" + comps.Length + " total) " + cb);
            Write(k, "components particleSystems=" + ps + " playing=" + psPlaying + " lights=" + lights + " enabled=" + lightsOn
                + " audioSources=" + src + " muted=" + srcMuted
                + " (DisableBossVFX stops/mutes all of these at summon)");
            WriteLong(k, "components disabledBehaviours(" + disabled.Count + ") " + string.Join(", ", disabled.ToArray()));
        }

        private static void StateWorldDragons(string k, DragonLordMount mount)
        {
            // Scans every Character the game tracks, not only the ones near the player.
            List<Character> all = Character.GetAllCharacters();
            int dragons = 0;
            Player lp = Player.m_localPlayer;
            for (int i = 0; i < all.Count; i++)
            {
                Character ch = all[i];
                if (ch == null) continue;
                // Strips the "(Clone)" suffix so spawned instances match. The match is exact, so
                // characters with any other name are not counted.
                string nm = ch.gameObject.name.Replace("(Clone)", "").Trim();
                if (nm != "Dragon") continue;
                dragons++;
                ZNetView nv = ch.GetComponent<ZNetView>();
                ZDO zdo = nv != null ? nv.GetZDO() : null;
                // The current mount is identified by GameObject identity, not by name.
                bool isOurs = DragonLordPlugin.currentMount != null && ch.gameObject == DragonLordPlugin.currentMount;
                // A dragon is marked LEFTOVER only when it is not the current mount, has no
                // DragonLordMount component, has a ZDO, and carries a nonzero DragonLord owner UID
                // in it.
                Write(k, "world-dragon #" + dragons + " ours=" + B(isOurs) + " m_boss=" + B(ch.m_boss) + " faction=" + ch.GetFaction()
                    + " tamed=" + B(ch.IsTamed()) + " hasTameable=" + B(ch.GetComponent<Tameable>() != null)
                    + " hasMount=" + B(ch.GetComponent<DragonLordMount>() != null)
                    + " zdoPersistent=" + (zdo == null ? "n/a" : B(zdo.Persistent))
                    + " ownerUID=" + (zdo == null ? 0L : zdo.GetLong("DragonLord_OwnerUID", 0))
                    + " distanceToPlayer=" + (lp == null ? "n/a" : F(Vector3.Distance(lp.transform.position, ch.transform.position)))
                    + (isOurs || ch.GetComponent<DragonLordMount>() != null || zdo == null || zdo.GetLong("DragonLord_OwnerUID", 0) == 0
                        ? ""
                        : " !!LEFTOVER (a persisted DragonLord dragon re-created from the save as a plain, un-neutralized Moder)"));
            }
            // The instance count prints -1 when ZNetScene does not exist yet.
            Write(k, "world-dragons count=" + dragons + " (characters in the scene=" + all.Count
                + ", ZNetScene instances=" + (ZNetScene.instance == null ? -1 : ZNetScene.instance.NrOfInstances()) + ")");
        }

        private static void StateBossSystems(string k)
        {
            // Each of these game systems is null-checked on its own, so the part works in menus or
            // while the world is still loading.
            Character activeBoss = EnemyHud.instance == null ? null : EnemyHud.instance.GetActiveBoss();
            string bossEvent = RandEventSystem.instance == null ? null : RandEventSystem.instance.GetBossEvent();
            float keyActive = 0f;
            // GetGlobalKey returns whether the key exists and writes its value into keyActive; an
            // absent key prints "unset".
            bool keySet = ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.activeBosses, out keyActive);
            bool defeated = ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey("defeated_dragon");
            Write(k, "boss-systems EnemyHud.GetActiveBoss=" + (activeBoss == null ? "null" : activeBoss.name)
                + " RandEventSystem.GetBossEvent=" + (bossEvent == null ? "null" : bossEvent)
                + " globalKey.activeBosses=" + (keySet ? F(keyActive) : "unset")
                + " globalKey.defeated_dragon=" + B(defeated)
                + " (all of these should be null/unset/False from the dragon's side)");
            Write(k, "boss-systems enemyHudShowingBossHud=" + B(EnemyHud.instance != null && EnemyHud.instance.ShowingBossHud()));
        }

        private static void StateCamera(string k)
        {
            GameCamera cam = GameCamera.instance;
            if (cam == null) { Write(k, "camera none"); return; }
            float dist = -1f;
            // The camera distance field is private, so it is read through Harmony's AccessTools. A
            // missing field prints FIELD-MISSING, and a field of another type throws on the float
            // cast; that throw is caught by Section.
            FieldInfo fi = AccessTools.Field(typeof(GameCamera), "m_distance");
            if (fi != null) dist = (float)fi.GetValue(cam);
            Write(k, "camera maxDistance=" + F(cam.m_maxDistance) + " maxDistanceBoat=" + F(cam.m_maxDistanceBoat)
                + " minDistance=" + F(cam.m_minDistance) + " m_distance(private)=" + (fi == null ? "FIELD-MISSING" : F(dist))
                + " position=" + V(cam.transform.position));
        }

        // The pre-audit IsGuiOpen ignored the radial/emote wheel, the build search field, text viewer,
        // free-fly camera, barber and unified popup; the second line reports those states.
        private static void StateInputUi(string k)
        {
            // Each UI check is guarded only where the code can see a missing instance, such as
            // Chat; the static IsVisible calls are made directly.
            Write(k, "input IsGuiOpen=" + B(DragonLordPlugin.IsGuiOpen()) + " tuningWindow=" + B(DragonLordGUI.IsOpen)
                + " chatFocus=" + B(Chat.instance != null && Chat.instance.HasFocus()) + " console=" + B(Console.IsVisible())
                + " inventory=" + B(InventoryGui.IsVisible()) + " store=" + B(StoreGui.IsVisible()) + " menu=" + B(Menu.IsVisible())
                + " map=" + B(Minimap.IsOpen()) + " textInput=" + B(TextInput.IsVisible()));
            Write(k, "input extra-ui-states (the pre-audit IsGuiOpen ignored these) radial/emote(Hud.InRadial)=" + B(Hud.InRadial())
                + " buildPieceSelection=" + B(Hud.IsPieceSelectionVisible())
                + " buildSearchFocused=" + B(Hud.instance != null && Hud.instance.m_buildUi != null && Hud.instance.m_buildUi.SearchFieldFocused)
                + " textViewer=" + B(TextViewer.instance != null && TextViewer.instance.IsVisible())
                + " freeFlyCamera=" + B(GameCamera.InFreeFly()) + " barber=" + B(PlayerCustomizaton.IsBarberGuiVisible())
                + " unifiedPopup=" + B(UnifiedPopup.IsVisible()));
            // A missing config entry reads as KeyCode.None, which SameKey never treats as a
            // conflict.
            KeyCode summon = DragonLordPlugin.SummonKey != null ? DragonLordPlugin.SummonKey.Value : KeyCode.None;
            string openRadial = ZInput.instance != null ? ZInput.instance.GetBoundKeyString("OpenRadial", true) : "(no ZInput)";
            string openEmote = ZInput.instance != null ? ZInput.instance.GetBoundKeyString("OpenEmote", true) : "(no ZInput)";
            bool ok = false;
            bool keyHeld = false;
            // The legacy UnityEngine.Input API throws when the project has it disabled, so ok
            // records whether the call came back at all, separately from whether the key is held.
            try { keyHeld = UnityEngine.Input.GetKey(summon); ok = true; }
            catch (Exception) { ok = false; }
            Write(k, "input SummonKey=" + summon + " legacyInputWorks=" + B(ok) + " summonKeyHeldNow=" + B(keyHeld)
                + " vanilla OpenRadial='" + openRadial + "' OpenEmote='" + openEmote + "'"
                + (SameKey(summon, openRadial) || SameKey(summon, openEmote)
                    ? " !!CONFLICT (the game opens its radial/emote wheel on the same key press)"
                    : " (no conflict with the radial/emote keys)"));
        }

        // Compares a KeyCode with a ZInput bound-key string, ignoring case.
        private static bool SameKey(KeyCode key, string boundKeyString)
        {
            // A key of None, or a missing or empty binding, never counts as a conflict.
            if (key == KeyCode.None || string.IsNullOrEmpty(boundKeyString)) return false;
            // Compares the enum name with the binding text, ignoring case, so KeyCode.Tab matches
            // a binding of "tab".
            return string.Equals(key.ToString(), boundKeyString, StringComparison.OrdinalIgnoreCase);
        }

        private static void StateQuatWatch(string k)
        {
            // Reports the watch's install flag and its two counters as they stand at the moment of
            // the dump.
            Write(k, "quat-watch installed=" + B(QuatErrorWatch.Installed) + " errorsSeen=" + QuatErrorWatch.Seen
                + " stacksCaptured=" + QuatErrorWatch.Captured + " (error text: 'Rotation quaternions must be unit length.')");
        }

        // Prefab name sets for the live prefab dump (root, every node, particle systems, renderers,
        // lights/audio, plus MonoBehaviour fields).
        public static readonly string[] PresetPrefabNames =
            { "fx_fader_firebreath", "Fader_Flamebreath_AOE", "vfx_dragon_coldbreath",
              "sfx_fader_firebreath_in", "sfx_fader_firebreath_out", "staff_fireball_projectile",
              "sfx_fader_charredsummon_roar", "sfx_fader_taunt", "Dragon", "Asksvin" };

        /// <summary>
        /// A subset of the preset names: only the flame and breath effect prefabs and their fade-in
        /// and fade-out sounds.
        /// </summary>
        public static readonly string[] FlamePrefabNames =
            { "fx_fader_firebreath", "Fader_Flamebreath_AOE", "vfx_dragon_coldbreath",
              "sfx_fader_firebreath_in", "sfx_fader_firebreath_out" };

        public static void DumpPrefabs(string[] names)
        {
            // Each name becomes a separate report with its own PREFAB# number.
            for (int i = 0; i < names.Length; i++) DumpPrefab(names[i]);
        }

        public static void DumpPrefab(string name)
        {
            int c = ++dumpCounter;
            // The prefab name is part of the label, so every line of this report can be found by
            // searching for the name.
            string k = "PREFAB#" + c + "[" + name + "]";
            Write(k, "begin ============================================================");
            // Assigned inside the lookup delegate. If the lookup throws, it stays null and every
            // other part of this report is skipped.
            GameObject prefab = null;
            Section(k, "lookup", delegate
            {
                prefab = DragonFx.FindPrefab(name);
                if (prefab == null)
                {
                    Write(k, "lookup MISSING in ZNetScene (ZNetScene ready=" + B(ZNetScene.instance != null) + ")");
                    if (ZNetScene.instance != null)
                    {
                        List<string> similar = new List<string>();
                        List<string> all = ZNetScene.instance.GetPrefabNames();
                        string lo = name.ToLowerInvariant();
                        // The fallback search term is the first six characters in lowercase:
                        // "Fader_Flamebreath_AOE" becomes "fader_", which matches any prefab whose
                        // lowercase name contains that text. Names of six characters or fewer are
                        // used whole.
                        string[] words = lo.Length > 6 ? new string[] { lo.Substring(0, 6) } : new string[] { lo };
                        // The search stops after 25 matches, so a very short name cannot flood the
                        // log.
                        for (int i = 0; i < all.Count && similar.Count < 25; i++)
                        {
                            string a = all[i].ToLowerInvariant();
                            if (a.Contains(lo) || a.Contains(words[0])) similar.Add(all[i]);
                        }
                        WriteLong(k, "lookup similar names in ZNetScene (" + similar.Count + "): " + string.Join(", ", similar.ToArray()));
                    }
                }
            });
            if (prefab != null)
            {
                // A local reference that the part delegates below capture.
                GameObject root = prefab;
                Section(k, "root", delegate { PrefabRoot(k, root); });
                Section(k, "nodes", delegate { PrefabNodes(k, root); });
                Section(k, "particles", delegate { PrefabParticles(k, root); });
                Section(k, "renderers", delegate { PrefabRenderers(k, root); });
                Section(k, "lights-audio", delegate { PrefabLightsAudio(k, root); });
                Section(k, "components", delegate { PrefabComponentFields(k, root); });
            }
            Write(k, "end ==============================================================");
        }

        private static void PrefabRoot(string k, GameObject root)
        {
            ZNetView nv = root.GetComponent<ZNetView>();
            // A root with no ZNetView is reported as a purely local object; otherwise its network
            // flags are printed.
            Write(k, "root name=" + root.name + " activeSelf=" + B(root.activeSelf) + " layer=" + LayerMask.LayerToName(root.layer)
                + " childCount=" + root.transform.childCount + " localScale=" + V(root.transform.localScale)
                + " ZNetView=" + (nv == null ? "none (purely local object)" : "present m_persistent=" + B(nv.m_persistent) + " m_distant=" + B(nv.m_distant)
                + " m_type=" + nv.m_type + " m_syncInitialScale=" + B(nv.m_syncInitialScale)));
            Component[] cs = root.GetComponents<Component>();
            StringBuilder sb = new StringBuilder();
            // Only the root object's own components are listed here; children are covered by the
            // nodes part.
            for (int i = 0; i < cs.Length; i++) if (cs[i] != null) sb.Append(cs[i].GetType().Name).Append(", ");
            Write(k, "root components " + sb);
        }

        // local pos, local euler, local scale and the non-Transform component names.
        private static void PrefabNodes(string k, GameObject root)
        {
            // Passing true includes inactive children, and the root itself is the first transform
            // returned.
            Transform[] ts = root.GetComponentsInChildren<Transform>(true);
            int printed = 0, skipped = 0;
            for (int i = 0; i < ts.Length; i++)
            {
                Transform t = ts[i];
                Component[] cs = t.GetComponents<Component>();
                StringBuilder sb = new StringBuilder();
                int named = 0;
                for (int j = 0; j < cs.Length; j++)
                {
                    if (cs[j] == null || cs[j] is Transform) continue;
                    sb.Append(cs[j].GetType().Name).Append(' ');
                    named++;
                }
                // A node whose only component is its Transform is skipped, except for the root,
                // which is always printed.
                if (named == 0 && t != root.transform) { skipped++; continue; }
                // At most 300 node lines are printed; nodes over the cap are added to the same
                // skipped count as bare nodes.
                if (printed >= 300) { skipped++; continue; }
                printed++;
                // The path is relative to the root's parent, so it starts with the root's name.
                Write(k, "node " + PathOf(t, root.transform.parent) + " active=" + B(t.gameObject.activeSelf)
                    + " layer=" + LayerMask.LayerToName(t.gameObject.layer) + " localPos=" + V(t.localPosition)
                    + " localEuler=" + V(t.localEulerAngles) + " localScale=" + V(t.localScale) + " comps=[" + sb.ToString().Trim() + "]");
            }
            // The summary lets printed plus skipped be checked against the total number of
            // transforms.
            Write(k, "nodes printed=" + printed + " skippedWithoutComponentsOrOverCap=" + skipped + " totalTransforms=" + ts.Length);
        }

        private static void PrefabParticles(string k, GameObject root)
        {
            ParticleSystem[] pss = root.GetComponentsInChildren<ParticleSystem>(true);
            Write(k, "particleSystems count=" + pss.Length);
            for (int i = 0; i < pss.Length; i++)
            {
                ParticleSystem ps = pss[i];
                // The label joins an index and a path, so two systems at the same path can still
                // be told apart.
                string label = "ps[" + i + "] " + PathOf(ps.transform, root.transform.parent);
                // Each particle system gets its own Section, so one that throws leaves the others
                // reported, and its error line carries the label.
                Section(k, label, delegate { OneParticleSystem(k, label, ps); });
            }
        }

        private static void OneParticleSystem(string k, string label, ParticleSystem ps)
        {
            ParticleSystem.MainModule main = ps.main;
            Write(k, label + " MAIN duration=" + F(main.duration) + " loop=" + B(main.loop) + " prewarm=" + B(main.prewarm)
                + " startDelay=" + Curve(main.startDelay) + " startLifetime=" + Curve(main.startLifetime)
                + " startSpeed=" + Curve(main.startSpeed) + " startSize=" + Curve(main.startSize)
                + " startColor=" + Grad(main.startColor) + " gravity=" + Curve(main.gravityModifier)
                + " simSpace=" + main.simulationSpace + " simSpeed=" + F(main.simulationSpeed) + " scalingMode=" + main.scalingMode
                + " playOnAwake=" + B(main.playOnAwake) + " maxParticles=" + main.maxParticles + " stopAction=" + main.stopAction
                + " emitterVelocityMode=" + main.emitterVelocityMode);
            ParticleSystem.EmissionModule em = ps.emission;
            StringBuilder bursts = new StringBuilder();
            // nb still reports the full burst count, while only the first 8 bursts are described.
            int nb = em.burstCount;
            for (int b = 0; b < nb && b < 8; b++) { ParticleSystem.Burst br = em.GetBurst(b); bursts.Append("[t=").Append(Curve(br.time)).Append(" count=").Append(Curve(br.count)).Append(" cycles=").Append(br.cycleCount).Append("] "); }
            Write(k, label + " EMISSION enabled=" + B(em.enabled) + " rateOverTime=" + Curve(em.rateOverTime) + " rateOverDistance=" + Curve(em.rateOverDistance) + " bursts=" + nb + " " + bursts);
            ParticleSystem.ShapeModule sh = ps.shape;
            Write(k, label + " SHAPE enabled=" + B(sh.enabled) + " type=" + sh.shapeType + " angle=" + F(sh.angle) + " radius=" + F(sh.radius)
                + " arc=" + F(sh.arc) + " scale=" + V(sh.scale) + " position=" + V(sh.position) + " rotation=" + V(sh.rotation));
            // Collects the names of the enabled optional modules; disabled ones are left out of
            // the list.
            StringBuilder mods = new StringBuilder();
            if (ps.velocityOverLifetime.enabled) mods.Append("velocityOverLifetime ");
            if (ps.limitVelocityOverLifetime.enabled) mods.Append("limitVelocityOverLifetime ");
            if (ps.inheritVelocity.enabled) mods.Append("inheritVelocity ");
            if (ps.forceOverLifetime.enabled) mods.Append("forceOverLifetime ");
            if (ps.colorOverLifetime.enabled) mods.Append("colorOverLifetime ");
            if (ps.colorBySpeed.enabled) mods.Append("colorBySpeed ");
            if (ps.sizeOverLifetime.enabled) mods.Append("sizeOverLifetime ");
            if (ps.sizeBySpeed.enabled) mods.Append("sizeBySpeed ");
            if (ps.rotationOverLifetime.enabled) mods.Append("rotationOverLifetime ");
            if (ps.noise.enabled) mods.Append("noise ");
            if (ps.collision.enabled) mods.Append("collision ");
            if (ps.trigger.enabled) mods.Append("trigger ");
            if (ps.subEmitters.enabled) mods.Append("subEmitters ");
            if (ps.textureSheetAnimation.enabled) mods.Append("textureSheetAnimation ");
            if (ps.lights.enabled) mods.Append("lights ");
            if (ps.trails.enabled) mods.Append("trails ");
            if (ps.externalForces.enabled) mods.Append("externalForces ");
            Write(k, label + " MODULES-ON [" + mods.ToString().Trim() + "]");
            // The renderer sits on the same GameObject as the system; when there is none, the
            // renderer line is not written.
            ParticleSystemRenderer r = ps.GetComponent<ParticleSystemRenderer>();
            if (r != null)
            {
                Material rm = r.sharedMaterial;
                Write(k, label + " RENDERER enabled=" + B(r.enabled) + " mode=" + r.renderMode + " material=" + N(rm) + " shader=" + (rm != null && rm.shader != null ? rm.shader.name : "null")
                    + " trailMaterial=" + N(r.trailMaterial) + " mesh=" + N(r.mesh) + " alignment=" + r.alignment + " sortingFudge=" + F(r.sortingFudge)
                    + " maxParticleSize=" + F(r.maxParticleSize) + " lengthScale=" + F(r.lengthScale) + " velocityScale=" + F(r.velocityScale));
            }
        }

        private static void PrefabRenderers(string k, GameObject root)
        {
            Renderer[] rs = root.GetComponentsInChildren<Renderer>(true);
            int nonPs = 0;
            for (int i = 0; i < rs.Length; i++)
            {
                // Particle renderers are already covered by the particles part, so only other
                // renderers are counted and printed here.
                if (rs[i] is ParticleSystemRenderer) continue;
                nonPs++;
                Material[] ms = rs[i].sharedMaterials;
                StringBuilder sb = new StringBuilder();
                for (int j = 0; j < ms.Length; j++)
                {
                    Material m = ms[j];
                    sb.Append("{mat=").Append(N(m)).Append(" shader=").Append(m != null && m.shader != null ? m.shader.name : "null");
                    if (m != null)
                    {
                        // Each color property is read only when the material declares it, so
                        // shaders without it produce no entry.
                        if (m.HasProperty("_Color")) sb.Append(" _Color=").Append(Col(m.GetColor("_Color")));
                        if (m.HasProperty("_TintColor")) sb.Append(" _TintColor=").Append(Col(m.GetColor("_TintColor")));
                        if (m.HasProperty("_EmissionColor")) sb.Append(" _EmissionColor=").Append(Col(m.GetColor("_EmissionColor")));
                    }
                    sb.Append("} ");
                }
                Write(k, "renderer " + rs[i].GetType().Name + " " + PathOf(rs[i].transform, root.transform.parent) + " enabled=" + B(rs[i].enabled) + " materials=" + sb);
            }
            Write(k, "renderers (non-particle) count=" + nonPs);
        }

        private static void PrefabLightsAudio(string k, GameObject root)
        {
            Light[] ls = root.GetComponentsInChildren<Light>(true);
            for (int i = 0; i < ls.Length; i++)
                Write(k, "light " + PathOf(ls[i].transform, root.transform.parent) + " type=" + ls[i].type + " color=" + Col(ls[i].color)
                    + " intensity=" + F(ls[i].intensity) + " range=" + F(ls[i].range) + " shadows=" + ls[i].shadows + " enabled=" + B(ls[i].enabled));
            AudioSource[] audio = root.GetComponentsInChildren<AudioSource>(true);
            for (int i = 0; i < audio.Length; i++)
                Write(k, "audio " + PathOf(audio[i].transform, root.transform.parent) + " clip=" + N(audio[i].clip) + " loop=" + B(audio[i].loop)
                    + " volume=" + F(audio[i].volume) + " spatialBlend=" + F(audio[i].spatialBlend) + " minDistance=" + F(audio[i].minDistance)
                    + " maxDistance=" + F(audio[i].maxDistance) + " playOnAwake=" + B(audio[i].playOnAwake));
            Write(k, "lights=" + ls.Length + " audioSources=" + audio.Length);
        }

        private static void PrefabComponentFields(string k, GameObject root)
        {
            // Passing true includes inactive children; entries can be null and are skipped.
            MonoBehaviour[] mbs = root.GetComponentsInChildren<MonoBehaviour>(true);
            int dumped = 0;
            for (int i = 0; i < mbs.Length; i++)
            {
                MonoBehaviour mb = mbs[i];
                if (mb == null) continue;
                Type t = mb.GetType();
                // Types declared in a namespace, such as Unity's own components, are skipped; only
                // global-namespace types get their fields dumped.
                if (!string.IsNullOrEmpty(t.Namespace)) continue;
                dumped++;
                WriteLong(k, "fields " + t.Name + " @" + PathOf(mb.transform, root.transform.parent) + ": " + DescribeFields(mb));
            }
            Write(k, "component field dumps=" + dumped);
        }

        private static string DescribeFields(object target)
        {
            StringBuilder sb = new StringBuilder();
            // Public instance fields only; default-valued ones are omitted.
            FieldInfo[] fis = target.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance);
            // Each field goes through DescribeValue, and a field that returns null there is left
            // out of the line.
            for (int i = 0; i < fis.Length; i++)
            {
                FieldInfo f = fis[i];
                object val;
                // A field whose read throws is skipped, so one bad field does not stop the rest.
                try { val = f.GetValue(target); }
                catch (Exception) { continue; }
                string s = DescribeValue(val, 0);
                if (s == null) continue;
                sb.Append(f.Name).Append('=').Append(s).Append("; ");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns null for anything it treats as a default or empty value, which DescribeFields
        /// then omits. The order of the checks matters: bool and the integer types come before the
        /// enum and struct cases.
        /// </summary>
        private static string DescribeValue(object v, int depth)
        {
            if (v == null) return null;
            Type t = v.GetType();
            // False is treated as the default and omitted, so only True booleans appear.
            if (v is bool) return (bool)v ? "True" : null;
            // For example, a field holding 0 is omitted, while 42 prints as "42".
            if (v is int || v is short || v is byte || v is long || v is uint) return Convert.ToInt64(v, CultureInfo.InvariantCulture) == 0L ? null : Convert.ToString(v, CultureInfo.InvariantCulture);
            // Floats within Mathf.Approximately of zero count as zero and are omitted.
            if (v is float) return Mathf.Approximately((float)v, 0f) ? null : F((float)v);
            if (v is string) return ((string)v).Length == 0 ? null : "'" + (string)v + "'";
            // An enum whose underlying value is 0 is omitted, even when that value has a name.
            if (t.IsEnum) return Convert.ToInt64(v, CultureInfo.InvariantCulture) == 0L ? null : v.ToString();
            if (v is Vector3) { Vector3 vv = (Vector3)v; return vv == Vector3.zero ? null : V(vv); }
            // Colors are always printed, including black and fully transparent ones.
            if (v is Color) return Col((Color)v);
            UnityEngine.Object o = v as UnityEngine.Object;
            // The overloaded != on Unity objects means a destroyed reference is not treated as an
            // object here; it falls through and ends up omitted.
            if (o != null) return o.name;
            if (v is EffectList)
            {
                EffectList el = (EffectList)v;
                // An effect list with no prefabs is omitted; otherwise its prefab names are
                // listed, with "null" for empty slots.
                if (el.m_effectPrefabs == null || el.m_effectPrefabs.Length == 0) return null;
                StringBuilder sb = new StringBuilder("effects[");
                for (int i = 0; i < el.m_effectPrefabs.Length; i++)
                {
                    EffectList.EffectData ed = el.m_effectPrefabs[i];
                    sb.Append(ed != null && ed.m_prefab != null ? ed.m_prefab.name : "null");
                    if (i + 1 < el.m_effectPrefabs.Length) sb.Append(',');
                }
                return sb.Append(']').ToString();
            }
            // Arrays report only their length, and an empty array is omitted.
            if (v is Array)
            {
                Array a = (Array)v;
                if (a.Length == 0) return null;
                return "[" + a.Length + "]";
            }
            IList il = v as IList;
            // Other lists, such as List<T>, report only their count.
            if (il != null) return il.Count == 0 ? null : "[" + il.Count + "]";
            // Non-primitive structs are opened one level deep. A struct nested inside a struct is
            // at depth 1 and returns null, so it is left out of its parent.
            if (t.IsValueType && !t.IsPrimitive && depth < 1)
            {
                StringBuilder sb = new StringBuilder("{");
                FieldInfo[] fs = t.GetFields(BindingFlags.Public | BindingFlags.Instance);
                bool any = false;
                for (int i = 0; i < fs.Length; i++)
                {
                    // Each member value is read from the boxed struct and described with the same
                    // rules at depth + 1.
                    string s = DescribeValue(fs[i].GetValue(v), depth + 1);
                    if (s == null) continue;
                    sb.Append(fs[i].Name).Append('=').Append(s).Append(' ');
                    any = true;
                }
                // A struct whose members are all defaults is itself omitted.
                return any ? sb.Append('}').ToString() : null;
            }
            return null;
        }

        // ====================================================================
        // Environment report: versions, configs, keybinds vs the Valheim keys,
        // prefab availability, Dragon prefab.
        // ====================================================================

        public static void DumpEnvironment()
        {
            // Takes its number from the same shared counter as the other two report kinds.
            int c = ++dumpCounter;
            string k = "ENV#" + c;
            Write(k, "begin ============================================================");
            Section(k, "versions", delegate { EnvVersions(k); });
            Section(k, "plugins", delegate { EnvPlugins(k); });
            Section(k, "config", delegate { EnvConfig(k); });
            Section(k, "keys", delegate { EnvKeys(k); });
            Section(k, "prefab-check", delegate { EnvPrefabCheck(k); });
            Section(k, "dragon-prefab", delegate { EnvDragonPrefab(k); });
            Write(k, "end ==============================================================");
        }

        private static void EnvVersions(string k)
        {
            // The BepInEx version is read from the assembly that defines BaseUnityPlugin, and the
            // runtime version from Environment.Version.
            Write(k, "versions valheim=" + Version.GetVersionString(false) + " network=40"
                + " unity=" + Application.unityVersion + " bepinex=" + typeof(BepInEx.BaseUnityPlugin).Assembly.GetName().Version
                + " dragonlord=2.1.0 dotnet=" + Environment.Version
                + " server=" + B(ZNet.instance != null && ZNet.instance.IsServer())
                + " dedicated=" + B(ZNet.instance != null && ZNet.instance.IsDedicated()));
        }

        private static void EnvPlugins(string k)
        {
            StringBuilder sb = new StringBuilder();
            // Lists each loaded plugin by name and version, followed by its dictionary key in
            // parentheses.
            foreach (KeyValuePair<string, BepInEx.PluginInfo> kv in BepInEx.Bootstrap.Chainloader.PluginInfos)
                sb.Append(kv.Value.Metadata.Name).Append(' ').Append(kv.Value.Metadata.Version).Append(" (").Append(kv.Key).Append("); ");
            WriteLong(k, "plugins loaded=" + BepInEx.Bootstrap.Chainloader.PluginInfos.Count + " " + sb);
        }

        private static void EnvConfig(string k)
        {
            // Each config entry is null-checked and printed as "null" when unbound, so this works
            // before the plugin config has been set up.
            Write(k, "config SummonKey=" + (DragonLordPlugin.SummonKey == null ? "null" : DragonLordPlugin.SummonKey.Value.ToString())
                + " TuningWindowKey=" + (DragonLordPlugin.TuningWindowKey == null ? "null" : DragonLordPlugin.TuningWindowKey.Value.ToString())
                + " ShoutCommands=" + (DragonLordPlugin.ShoutCommandsEnabled == null ? "null" : B(DragonLordPlugin.ShoutCommandsEnabled.Value))
                + " DragonName='" + DragonShouts.DragonName + "'"
                + " GroundController=" + (DragonLordPlugin.GroundControllerEnabled == null ? "null" : B(DragonLordPlugin.GroundControllerEnabled.Value))
                + " FlameBreath=" + (DragonLordPlugin.FlameBreathEnabled == null ? "null" : B(DragonLordPlugin.FlameBreathEnabled.Value))
                + " CompanionAI=" + (DragonLordPlugin.CompanionEnabled == null ? "null" : B(DragonLordPlugin.CompanionEnabled.Value))
                + " SpawnDistance=" + (DragonLordPlugin.SpawnDistance == null ? "null" : F(DragonLordPlugin.SpawnDistance.Value))
                + " DragonScale=" + (DragonLordPlugin.DragonScale == null ? "null" : F(DragonLordPlugin.DragonScale.Value))
                + " DiagnosticsEnabled=" + (DragonLordPlugin.DiagnosticsEnabled == null ? "null" : B(DragonLordPlugin.DiagnosticsEnabled.Value)));
        }

        private static void EnvKeys(string k)
        {
            // Key bindings cannot be read without ZInput, so this part stops after a single line.
            if (ZInput.instance == null) { Write(k, "keys ZInput not ready"); return; }
            KeyCode summon = DragonLordPlugin.SummonKey != null ? DragonLordPlugin.SummonKey.Value : KeyCode.None;
            StringBuilder sb = new StringBuilder();
            List<string> conflicts = new List<string>();
            // Each vanilla action's bound key is logged, and it is recorded as a conflict when it
            // matches the summon key through SameKey.
            for (int i = 0; i < VanillaButtons.Length; i++)
            {
                string bound = ZInput.instance.GetBoundKeyString(VanillaButtons[i], true);
                sb.Append(VanillaButtons[i]).Append('=').Append(bound).Append(' ');
                if (SameKey(summon, bound)) conflicts.Add(VanillaButtons[i]);
            }
            WriteLong(k, "keys vanilla " + sb);
            Write(k, "keys SummonKey=" + summon + " conflictsWithVanilla=[" + string.Join(", ", conflicts.ToArray()) + "]"
                + (conflicts.Count > 0 ? " !!CONFLICT: pressing the summon key also triggers those game actions" : " (none)")
                + " hardcodedDebugKeysIfDebugModeOn=Z,B,K,L (Player.cs) F1/F2/F3/F9/F11 N(+Shift) J(menu)");
            // ok becomes true only when GetKey returns normally; a throw is logged with its type
            // and message and leaves ok false.
            bool ok = false;
            try { UnityEngine.Input.GetKey(summon); ok = true; }
            catch (Exception e) { Write(k, "keys legacy UnityEngine.Input FAILED: " + e.GetType().Name + " " + e.Message); }
            Write(k, "keys legacyInputWorks=" + B(ok));
        }

        /// <summary>
        /// Action names passed to ZInput.GetBoundKeyString; their order here is the order they
        /// appear in the keys line.
        /// </summary>
        private static readonly string[] VanillaButtons = new string[]
        {
            "Use", "Hide", "Jump", "Crouch", "Run", "ToggleWalk", "AutoRun", "Sit", "GP", "AltPlace",
            "Forward", "Left", "Backward", "Right", "Inventory", "Map", "MapZoomOut", "MapZoomIn",
            "TabLeft", "TabRight", "AutoPickup", "Console", "OpenRadial", "OpenEmote", "Chat",
            "Hotbar1", "Hotbar2", "Hotbar3", "Hotbar4", "Hotbar5", "Hotbar6", "Hotbar7", "Hotbar8"
        };

        /// <summary>
        /// Holds the same ten names as PresetPrefabNames, in a different order.
        /// </summary>
        private static readonly string[] NeededPrefabs = new string[]
        {
            "Dragon", "Asksvin", "staff_fireball_projectile", "sfx_fader_charredsummon_roar", "sfx_fader_taunt",
            "sfx_fader_firebreath_in", "sfx_fader_firebreath_out", "fx_fader_firebreath", "Fader_Flamebreath_AOE",
            "vfx_dragon_coldbreath"
        };

        private static void EnvPrefabCheck(string k)
        {
            // FindPrefab needs the scene registry, so the check is skipped until ZNetScene exists.
            if (ZNetScene.instance == null) { Write(k, "prefab-check ZNetScene not ready"); return; }
            for (int i = 0; i < NeededPrefabs.Length; i++)
            {
                GameObject p = DragonFx.FindPrefab(NeededPrefabs[i]);
                // A missing prefab gets a !!MISSING line and the loop moves on to the next name.
                if (p == null) { Write(k, "prefab-check " + NeededPrefabs[i] + " found=False !!MISSING (ZNetScene.GetPrefab returned null)"); continue; }
                ZNetView nv = p.GetComponent<ZNetView>();
                // Counts include inactive children of the prefab.
                int ps = p.GetComponentsInChildren<ParticleSystem>(true).Length;
                int src = p.GetComponentsInChildren<AudioSource>(true).Length;
                Write(k, "prefab-check " + NeededPrefabs[i] + " found=True ZNetView=" + (nv == null ? "none" : "yes(persistent=" + B(nv.m_persistent) + ")")
                    + " particleSystems=" + ps + " audioSources=" + src
                    + " hasTimedDestruction=" + B(p.GetComponentInChildren<TimedDestruction>(true) != null)
                    + " hasAoe=" + B(p.GetComponentInChildren<Aoe>(true) != null));
            }
        }

        private static void EnvDragonPrefab(string k)
        {
            // Inspects the registered Dragon prefab itself, not any spawned instance, so its
            // values show what a fresh spawn starts with.
            GameObject d = DragonFx.FindPrefab("Dragon");
            if (d == null) { Write(k, "dragon-prefab MISSING"); return; }
            ZNetView nv = d.GetComponent<ZNetView>();
            Character ch = d.GetComponent<Character>();
            MonsterAI ai = d.GetComponent<MonsterAI>();
            // The persistence note depends only on the prefab's m_persistent field; both n/a
            // entries appear when the prefab has no ZNetView.
            Write(k, "dragon-prefab ZNetView.m_persistent=" + (nv == null ? "n/a" : B(nv.m_persistent)) + " m_distant=" + (nv == null ? "n/a" : B(nv.m_distant))
                + (nv != null && nv.m_persistent ? " => the spawned ZDO is PERSISTENT unless the mod sets ZDO.Persistent=false (setting the ZNetView field after Awake does nothing)" : " => non-persistent ZDO"));
            // The boss, faction and movement fields are read from the prefab's Character, if it
            // has one.
            if (ch != null)
                Write(k, "dragon-prefab Character type=" + ch.GetType().Name + " m_boss=" + B(ch.m_boss) + " m_bossEvent='" + ch.m_bossEvent
                    + "' m_defeatSetGlobalKey='" + ch.m_defeatSetGlobalKey + "' m_bossOrder=" + ch.m_bossOrder + " m_dontHideBossHud=" + B(ch.m_dontHideBossHud)
                    + " m_dreamCinematic='" + ch.m_dreamCinematic + "' m_killedForAchievements=" + ch.m_killedForAchievements
                    + " faction=" + ch.m_faction + " group='" + ch.m_group + "' health=" + F(ch.m_health) + " canSwim=" + B(ch.m_canSwim)
                    + " swimDepth=" + F(ch.m_swimDepth) + " groundTilt=" + ch.m_groundTilt);
            if (ch != null)
                Write(k, "dragon-prefab speeds m_speed=" + F(ch.m_speed) + " m_walkSpeed=" + F(ch.m_walkSpeed) + " m_runSpeed=" + F(ch.m_runSpeed)
                    + " m_turnSpeed=" + F(ch.m_turnSpeed) + " m_runTurnSpeed=" + F(ch.m_runTurnSpeed) + " flySlow=" + F(ch.m_flySlowSpeed)
                    + " flyFast=" + F(ch.m_flyFastSpeed) + " flyTurn=" + F(ch.m_flyTurnSpeed) + " m_flying=" + B(ch.m_flying));
            if (ai != null)
                Write(k, "dragon-prefab MonsterAI randomFly=" + B(ai.m_randomFly) + " viewRange=" + F(ai.m_viewRange) + " hearRange=" + F(ai.m_hearRange)
                    + " alertRange=" + F(ai.m_alertRange) + " spawnMessage='" + ai.m_spawnMessage + "' alertedMessage='" + ai.m_alertedMessage
                    + "' (non-empty messages are broadcast to all players by BaseAI)");
            Animator anim = d.GetComponentInChildren<Animator>(true);
            // Reports whether the prefab itself has Tameable and Sadle; the trailing note states
            // that the mod adds both.
            Write(k, "dragon-prefab animator=" + (anim == null ? "none" : (anim.runtimeAnimatorController == null ? "no controller" : anim.runtimeAnimatorController.name))
                + " hasTameable=" + B(d.GetComponent<Tameable>() != null) + " hasSadle=" + B(d.GetComponentInChildren<Sadle>(true) != null)
                + " (the mod adds both)");
        }

        // ====================================================================
        // Preflight + watchers.
        // ====================================================================

        public static bool Enabled
        {
            // Reads False whenever the config entry has not been bound yet.
            get { return DragonLordPlugin.DiagnosticsEnabled != null && DragonLordPlugin.DiagnosticsEnabled.Value; }
        }

        internal static void OnWorldReady()
        {
            // Once a coroutine has been started, later calls return here, so there is only one
            // watcher loop.
            if (preflightScheduled) return;
            // Returns before the flag is set, so a later call can still start the coroutine once
            // the plugin instance exists.
            if (DragonLordPlugin.Instance == null) return;
            preflightScheduled = true;
            // The coroutine runs on the plugin's MonoBehaviour, so it stops if that object is
            // disabled or destroyed.
            DragonLordPlugin.Instance.StartCoroutine(PreflightCoroutine());
        }

        private static IEnumerator PreflightCoroutine()
        {
            // The five-second wait gives the world time to finish loading before the environment
            // report and watch install run.
            yield return new WaitForSeconds(5f);
            // Tracks whether the environment report and watch install have been done. When
            // diagnostics are off at preflight, the first tick after they are switched on does
            // both.
            bool watching = false;
            try
            {
                if (Enabled)
                {
                    DumpEnvironment();
                    QuatErrorWatch.Install();
                    // This is set only after both calls succeed, so a throw in either leaves it
                    // false and the loop tries again on the next tick.
                    watching = true;
                }
            }
            catch (Exception e) { UnityEngine.Debug.LogWarning("[DragonLord][Diag] preflight failed: " + e.GetType().Name + " " + e.Message); }

            // The loop never ends on its own; it lasts as long as the coroutine's host object.
            while (true)
            {
                yield return new WaitForSeconds(0.5f);
                try
                {
                    // Inside the loop, continue goes back to the half-second wait, so a disabled
                    // switch costs only the check.
                    if (!Enabled)
                        continue;
                    // watching is set before the calls this time, so a throw here is not retried
                    // on later ticks. Switching diagnostics off and on again does not repeat the
                    // environment report.
                    if (!watching) { watching = true; DumpEnvironment(); QuatErrorWatch.Install(); }
                    // Pending quaternion errors are flushed before the lifecycle tick on every
                    // enabled pass.
                    QuatErrorWatch.Flush();
                    LifecycleWatch.Tick();
                }
                catch (Exception e) { UnityEngine.Debug.LogWarning("[DragonLord][Diag] watcher failed: " + e.GetType().Name + " " + e.Message); }
            }
        }

        public static void RearmQuatWatch()
        {
            // Install runs first so that rearming also covers the case where the preflight never
            // installed the watch, for example with diagnostics switched off.
            QuatErrorWatch.Install();
            QuatErrorWatch.Rearm();
        }
    }
}
