using System;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;

namespace DragonLord {
    /// <summary>
    /// Orders by hand and by key, without a shout: E on the dragon's body toggles Follow/Stay,
    /// the sky/land key sends the unridden dragon up or calls it down beside the player, the
    /// attack key sets it on the creature under the crosshair (else on the nearest threat). It
    /// also owns the dragon's hover text, keeps the game's own tame "follow me" command off the
    /// dragon (the patches in DragonCommands.cs) and draws the optional status line at the top of
    /// the screen. The orders go through the brain and the combat exactly as the shouts give them.
    /// </summary>
    public class DragonCommands : MonoBehaviour {
        public static DragonCommands Instance;

        private const string Tag = "[DragonLord][Cmd] ";
        private const KeyCode DefaultSkyLandKey = KeyCode.H;
        private const KeyCode DefaultAttackKey = KeyCode.K;
        private const float BlockedLogInterval = 10f;
        private const float StatusRefreshInterval = 0.25f;

        // [Controls] SkyLandKey / AttackKey, [Companion Combat] StatusLine (BindConfig)
        private static ConfigEntry<KeyCode> skyLandEntry;
        private static ConfigEntry<KeyCode> attackEntry;
        private static ConfigEntry<bool> statusLineEntry;

        // ----------------------------- wiring -----------------------------
        private DragonLordMount mount;
        private DragonBrain brain;
        private DragonCombat combat;

        // ----------------------------- texts -----------------------------
        /// <summary>The hover text and the state it was built for; -1 = rebuild on the next ask.</summary>
        private static string hoverText;
        private static int hoverState = -1;
        private static readonly StringBuilder scratch = new StringBuilder(128);
        private string statusText = "";
        private float nextStatusTime;
        private GUIStyle statusStyle;

        // ----------------------------- the game's follow command -----------------------------
        private static int followBlocked;
        private static float lastBlockedLog = -100f;

        // ----------------------------- crosshair -----------------------------
        private static readonly RaycastHit[] aimHits = new RaycastHit[32];
        private static int creatureMask;
        private static int blockMask;

        public void Init(DragonLordMount owner, DragonBrain dragonBrain, DragonCombat dragonCombat) {
            mount = owner;
            brain = dragonBrain;
            combat = dragonCombat;
            Instance = this;
            InvalidateTexts();
            Log("ready: " + SkyLandKey + " sky/land, " + AttackKey + " attack, E on its body follow/stay");
        }

        /// <summary>
        /// The command keys and the status line switch (DragonLord.cfg).
        /// </summary>
        public static void BindConfig(ConfigFile config) {
            skyLandEntry = config.Bind("Controls", "SkyLandKey", DefaultSkyLandKey,
                "On foot: the dragon takes to the sky when it is on the ground, and lands beside you when it is in the air (the same as /s sky and /s land). Needs the companion AI. None = no key.");
            attackEntry = config.Bind("Controls", "AttackKey", DefaultAttackKey,
                "On foot: the dragon attacks the creature under your crosshair, or the nearest threat when you aim at none (the same as /s attack). None = no key.");
            statusLineEntry = config.Bind("Companion Combat", "StatusLine", true,
                "A line at the top of the screen while the dragon is out: its name, what it is doing, its order and its target.");
        }

        // ----------------------------- values for the help text and the window -----------------------------

        public static string SkyLandKey {
            get { return KeyName(skyLandEntry != null ? skyLandEntry.Value : DefaultSkyLandKey); }
        }

        public static string AttackKey {
            get { return KeyName(attackEntry != null ? attackEntry.Value : DefaultAttackKey); }
        }

        public static string KeyHint {
            get {
                return "  Keys: " + SkyLandKey + " sky/land, " + AttackKey +
                       " attack (what you look at, else the nearest threat), E on its body follow/stay";
            }
        }

        public static bool ShowStatusLine {
            // A missing config entry reads as on, like the other switches before BindConfig runs.
            get { return statusLineEntry == null || statusLineEntry.Value; }
            set { if (statusLineEntry != null && statusLineEntry.Value != value) statusLineEntry.Value = value; }
        }

        private static string KeyName(KeyCode key) {
            return key == KeyCode.None ? "(no key)" : key.ToString();
        }

        // ----------------------------- the dragon's own components -----------------------------

        /// <summary>
        /// The spawner puts the Tameable and the MonsterAI on the dragon's root, where this
        /// component lives too; only the current dragon with a live command component counts.
        /// </summary>
        public static bool OwnsTameable(Tameable t) {
            return IsDragon(t);
        }

        public static bool OwnsMonsterAI(MonsterAI ai) {
            return IsDragon(ai);
        }

        private static bool IsDragon(Component c) {
            return c != null && Instance != null && DragonLordPlugin.currentMount != null &&
                   c.gameObject == Instance.gameObject && c.gameObject == DragonLordPlugin.currentMount;
        }

        public static void NoteFollowTargetBlocked() {
            followBlocked++;
            float now = Time.time;
            if (now - lastBlockedLog < BlockedLogInterval) {
                return;
            }
            lastBlockedLog = now;
            Log("the game's follow command was held off for the dragon (" + followBlocked +
                " time(s) so far): its orders come from E on its body, the keys and the shouts");
        }

        // ----------------------------- hover text -----------------------------

        /// <summary>Forgets the cached texts (the name changed, or a new dragon came out).</summary>
        public static void InvalidateTexts() {
            hoverText = null;
            hoverState = -1;
            if (Instance != null) {
                Instance.nextStatusTime = 0f;
            }
        }

        public static bool TryGetHoverText(Tameable t, out string text) {
            text = null;
            if (!OwnsTameable(t)) {
                return false;
            }
            DragonCommands self = Instance;
            DragonLordMount m = self.mount;
            DragonOrder order = self.brain != null ? self.brain.Order : DragonOrder.Follow;
            bool aiOn = DragonBrain.Enabled && self.brain != null && self.combat != null;
            bool arrived = m != null && m.summonFinished;
            bool ridden = m != null && m.HasRider;
            int state = (int)order * 8 + (aiOn ? 1 : 0) + (arrived ? 2 : 0) + (ridden ? 4 : 0);
            if (hoverText == null || state != hoverState) {
                hoverText = BuildHoverText(order, aiOn, arrived, ridden);
                hoverState = state;
            }
            text = hoverText;
            return true;
        }

        private static string BuildHoverText(DragonOrder order, bool aiOn, bool arrived, bool ridden) {
            scratch.Length = 0;
            scratch.Append(DragonShouts.DisplayName);
            if (!arrived) {
                scratch.Append(" (arriving)");
            } else if (ridden) {
                scratch.Append(" (ridden)");
            } else if (!aiOn) {
                scratch.Append(" (companion AI off)");
            } else {
                scratch.Append(" (").Append(OrderWords(order)).Append(")\n[E] ")
                       .Append(order == DragonOrder.Follow ? "Stay here" : "Follow me");
            }
            scratch.Append("\n[Shift+E] Rename\n[E on the saddle] Ride");
            return scratch.ToString();
        }

        private static string OrderWords(DragonOrder order) {
            switch (order) {
                case DragonOrder.Stay: return "staying";
                case DragonOrder.Sky: return "in the sky";
                default: return "following you";
            }
        }

        // ----------------------------- E on the body -----------------------------

        /// <summary>
        /// E on the dragon's body: Follow becomes Stay, Stay or Sky becomes Follow. True when an
        /// order was given; a refusal is told on screen and gives false.
        /// </summary>
        public bool OnBodyInteract(Humanoid user) {
            Player player = user as Player;
            if (player == null || player != Player.m_localPlayer) {
                return false;
            }
            if (!ReadyForOrder("E on its body", true)) {
                return false;
            }
            if (brain.Order == DragonOrder.Follow) {
                combat.StandDown("stay by hand");
                brain.SetOrder(DragonOrder.Stay);
                Say(DragonShouts.DisplayName + ": staying here");
            } else {
                brain.SetOrder(DragonOrder.Follow);
                Say(DragonShouts.DisplayName + ": following you");
            }
            mount.Roar();
            Log("order by hand (E on its body): " + brain.Order);
            return true;
        }

        /// <summary>
        /// The checks a shouted order goes through before it is given: no order during a dive,
        /// without the companion AI, before the summon finished or during a ridden rampage; a
        /// running show or unridden rampage ends for the new order. False after telling why.
        /// </summary>
        private bool ReadyForOrder(string what, bool needsNoRider) {
            string name = DragonShouts.DisplayName;
            if (mount == null) {
                return false;
            }
            if (mount.DiveBombActive) {
                Say(name + ": in the middle of a dive");
                return false;
            }
            if (!DragonBrain.Enabled || brain == null || combat == null) {
                Say(name + ": the companion AI is switched off");
                return false;
            }
            if (!mount.summonFinished) {
                Say(name + ": still arriving");
                return false;
            }
            if (combat.RampageRidden) {
                Say("The dragon does not heed you");
                return false;
            }
            if (needsNoRider && mount.HasRider) {
                Say(name + ": not while you ride it");
                return false;
            }
            if (brain.ShowActive) {
                brain.EndShow(what);
            }
            if (combat.RampageActive) {
                combat.EndRampage("a new order: " + what);
            }
            return true;
        }

        // ----------------------------- keys -----------------------------

        private void Update() {
            try {
                if (mount == null || Player.m_localPlayer == null || DragonLordPlugin.IsGuiOpen()) {
                    return;
                }
                KeyCode skyLand = skyLandEntry != null ? skyLandEntry.Value : DefaultSkyLandKey;
                KeyCode attack = attackEntry != null ? attackEntry.Value : DefaultAttackKey;
                if (skyLand != KeyCode.None && Input.GetKeyDown(skyLand)) {
                    SkyOrLand();
                } else if (attack != KeyCode.None && Input.GetKeyDown(attack)) {
                    AttackByKey();
                }
            } catch (Exception e) {
                DragonCombat.ReportError("Cmd", "DragonCommands.Update", e);
            }
        }

        /// <summary>On the ground: the Sky order (take off); in the air: land beside the player.</summary>
        private void SkyOrLand() {
            if (!ReadyForOrder("the sky/land key", true)) {
                return;
            }
            string name = DragonShouts.DisplayName;
            if (mount.IsAirborne) {
                combat.StandDown("land key");
                brain.LandNearPlayer();
                Say(name + ": landing beside you");
            } else {
                brain.SetOrder(DragonOrder.Sky);
                Say(name + ": taking to the sky");
            }
            mount.Roar();
            Log("order by key: " + (brain.Order == DragonOrder.Sky ? "sky" : "land beside the player"));
        }

        /// <summary>The attack shout's order: the creature under the crosshair, else the nearest threat.</summary>
        private void AttackByKey() {
            if (!ReadyForOrder("the attack key", false)) {
                return;
            }
            string name = DragonShouts.DisplayName;
            string refusal = combat.OrderRefusal();
            if (refusal != null) {
                Say(name + ": " + refusal);
                return;
            }
            Character target = FindCrosshairCreature();
            string result;
            bool attacking = target != null
                ? combat.TryCommandAttack(target, out result)
                : combat.TryAttackNearestThreat(out result);
            Say(attacking ? name + ": attacking " + combat.TargetLabel : name + ": " + result);
            if (!attacking) {
                return;
            }
            mount.Roar();
            Log("order by key: attack " + combat.TargetLabel + (target != null ? " (under the crosshair)" : " (nearest threat)"));
        }

        /// <summary>
        /// The living creature under the crosshair: a ray from the camera (else the player's eye)
        /// up to DragonCombat.attackRayRange, widened by DragonCombat.aimAssistRadius, stopped by
        /// the first solid surface. The player, the dragon and dead creatures are skipped. Null
        /// when there is none.
        /// </summary>
        public Character FindCrosshairCreature() {
            Player player = Player.m_localPlayer;
            if (player == null) {
                return null;
            }
            Transform view = GameCamera.instance != null ? GameCamera.instance.transform : player.m_eye;
            if (view == null) {
                return null;
            }
            if (creatureMask == 0) {
                creatureMask = LayerMask.GetMask("character", "character_net", "character_ghost", "character_noenv", "hitbox");
                blockMask = LayerMask.GetMask("Default", "static_solid", "piece", "terrain", "vehicle", "viewblock");
            }
            Vector3 origin = view.position;
            Vector3 dir = view.forward;
            float reach = Mathf.Max(1f, DragonCombat.attackRayRange);
            Transform self = transform;
            Transform playerTransform = player.transform;

            // The nearest solid surface (not the dragon, not the player) ends the search.
            int count = Physics.RaycastNonAlloc(origin, dir, aimHits, reach, blockMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++) {
                Collider hit = aimHits[i].collider;
                if (hit == null || hit.transform.IsChildOf(self) || hit.transform.IsChildOf(playerTransform)) {
                    continue;
                }
                reach = Mathf.Min(reach, aimHits[i].distance);
            }

            float radius = DragonCombat.aimAssistRadius;
            count = radius > 0.01f
                ? Physics.SphereCastNonAlloc(origin, radius, dir, aimHits, reach, creatureMask, QueryTriggerInteraction.Ignore)
                : Physics.RaycastNonAlloc(origin, dir, aimHits, reach, creatureMask, QueryTriggerInteraction.Ignore);
            Character dragon = mount != null ? mount.DragonCharacter : null;
            Character best = null;
            float bestDistance = float.MaxValue;
            for (int i = 0; i < count; i++) {
                Collider hit = aimHits[i].collider;
                Character c = hit != null ? hit.GetComponentInParent<Character>() : null;
                if (c == null || c == dragon || c.IsPlayer() || c.IsDead() || c.transform.IsChildOf(self)) {
                    continue;
                }
                if (aimHits[i].distance < bestDistance) {
                    bestDistance = aimHits[i].distance;
                    best = c;
                }
            }
            return best;
        }

        // ----------------------------- status line -----------------------------

        private void OnGUI() {
            try {
                if (!ShowStatusLine || mount == null || Player.m_localPlayer == null) {
                    return;
                }
                if (Time.time >= nextStatusTime) {
                    nextStatusTime = Time.time + StatusRefreshInterval;
                    statusText = BuildStatus();
                }
                if (statusStyle == null) {
                    statusStyle = new GUIStyle(GUI.skin.label);
                    statusStyle.alignment = TextAnchor.MiddleCenter;
                    statusStyle.fontStyle = FontStyle.Bold;
                    statusStyle.normal.textColor = new Color(1f, 0.6f, 0.24f);
                }
                GUI.Label(new Rect(0f, 4f, Screen.width, 24f), statusText, statusStyle);
            } catch (Exception e) {
                DragonCombat.ReportError("Cmd", "DragonCommands.OnGUI", e);
            }
        }

        private string BuildStatus() {
            scratch.Length = 0;
            scratch.Append(DragonShouts.DisplayName).Append(": ");
            if (brain == null || !DragonBrain.Enabled) {
                scratch.Append(mount.HasRider ? "ridden" : "companion AI off");
                return scratch.ToString();
            }
            scratch.Append(brain.StatusText).Append("  |  order ").Append(brain.Order);
            string target = combat != null ? combat.TargetLabel : null;
            if (target != null) {
                scratch.Append("  |  target ").Append(target);
            }
            return scratch.ToString();
        }

        // ----------------------------- lifecycle -----------------------------

        private void Awake() {
            Instance = this;
        }

        private void OnDestroy() {
            if (Instance == this) {
                Instance = null;
            }
        }

        // ----------------------------- helpers -----------------------------

        private static void Say(string text) {
            Player player = Player.m_localPlayer;
            if (player != null) {
                player.Message(MessageHud.MessageType.Center, text);
            }
        }

        private static void Log(string message) {
            Debug.Log(Tag + message);
        }
    }
}
