// The host's part of the game: builds the stand-in world, places the local player, loads the plug-in
// through the loader stand-in's Chainloader and runs frames on the player's commands. The tests drive
// the same class.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using DragonLord;
using UnityEngine;
using Object = UnityEngine.Object;

namespace DragonLordHost
{
    /// <summary>
    /// Keeps the current Player between commands. Only Start and Respawn set it, so Find, Use,
    /// Spot, Load and Status read whichever body was spawned last.
    /// </summary>
    public class HostSession
    {
        /// <summary>
        /// One engine step is 1/60 s. Commands that wait one frame pass this to Wait, which turns
        /// it into exactly one step.
        /// </summary>
        public const float FrameTime = 1f / 60f;
        public static readonly Vector3 PlayerStart = new Vector3(0f, 30f, 0f);

        public Player Player { get; private set; }

        /// <summary>
        /// The config folder is created and set as Paths.ConfigPath before the plug-in loads, so
        /// whatever the plug-in binds through BepInEx is kept in that folder. The world and player
        /// come after the plug-in, and a short wait runs spawn-time code before the first command
        /// arrives.
        /// </summary>
        public static HostSession Start(string configPath)
        {
            Directory.CreateDirectory(configPath);
            Paths.ConfigPath = configPath;
            HostSession session = new HostSession();
            // The loader starts the plug-in when the game starts, before any world is loaded.
            Chainloader.LoadPlugin(typeof(DragonLordPlugin).Assembly);
            GameWorld.Create();
            session.Player = GameWorld.SpawnLocalPlayer(PlayerStart);
            // 0.1 s at 1/60 s a step is 6 steps.
            session.Wait(0.1f);
            return session;
        }

        public void End()
        {
            GameWorld.End();
        }

        public void Wait(float seconds)
        {
            // The step count is rounded and kept to at least one. For example, 0.25 s gives 15
            // steps, while 0.005 s rounds to 0 and is raised to 1, as is any zero or negative
            // time.
            int frames = Mathf.Max(1, Mathf.RoundToInt(seconds / FrameTime));
            for (int i = 0; i < frames; i++)
            {
                EngineLoop.Step(FrameTime);
            }
        }

        /// <summary>Runs one command; false for quit.</summary>
        public bool Run(string line)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#"))
            {
                return true;
            }
            System.Console.WriteLine("> " + line);
            int space = line.IndexOf(' ');
            // Only the verb is lower-cased. The rest keeps its case for prefab names, chat and
            // text. For example, "hold W 0.5" gives verb "hold" and words ["W", "0.5"].
            string verb = (space < 0 ? line : line.Substring(0, space)).ToLowerInvariant();
            string rest = space < 0 ? "" : line.Substring(space + 1).Trim();
            string[] words = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // A missing argument, a bad number or key name, or a failed lookup ends only this
            // command with a printed message. Run still returns true, so the session goes on.
            try
            {
                switch (verb)
                {
                    case "quit": return false;
                    case "wait": Wait(Number(words[0])); break;
                    // The key stays down across later commands until a matching release.
                    case "press": Input.SetKey(Key(words[0]), true); Wait(FrameTime); break;
                    case "release": Input.SetKey(Key(words[0]), false); Wait(FrameTime); break;
                    // Down for one step and up for one step, so the press and the release each
                    // fall in their own frame.
                    case "tap": Input.SetKey(Key(words[0]), true); Wait(FrameTime); Input.SetKey(Key(words[0]), false); Wait(FrameTime); break;
                    case "hold":
                        Input.SetKey(Key(words[0]), true);
                        // Without a duration, the key is held for a single step.
                        Wait(words.Length > 1 ? Number(words[1]) : FrameTime);
                        Input.SetKey(Key(words[0]), false);
                        Wait(FrameTime);
                        break;
                    case "say": Chat.instance.TypeLine(rest); Wait(FrameTime); break;
                    case "use": Use(rest, false); Wait(FrameTime); break;
                    case "altuse": Use(rest, true); Wait(FrameTime); break;
                    case "hover": System.Console.WriteLine("[Hover] " + HoverText(rest)); break;
                    case "type": TextInput.Submit(rest); Wait(FrameTime); break;
                    // Three or more words are read as an X Y Z point. Otherwise the whole rest is
                    // an object name, aimed at its centre.
                    case "aim": GameCamera.instance.AimAt(words.Length >= 3 ? Point(words, 0) : Center(Find(rest))); Wait(FrameTime); break;
                    case "place": Place(words); Wait(FrameTime); break;
                    case "load": Load(words); Wait(FrameTime); break;
                    // Keeps the player's current rotation.
                    case "teleport": Player.TeleportTo(Point(words, 0), Player.transform.rotation, true); Wait(FrameTime); break;
                    case "respawn": Respawn(); break;
                    case "without": ZNetScene.instance.RemovePrefab(rest); break;
                    case "screen": PrintScreen(); break;
                    case "click":
                        GUIRecorder.Click(rest);
                        Wait(FrameTime);
                        // Checked after a step has run, so the click has had a GUI pass in which
                        // to meet a control.
                        if (GUIRecorder.MissedClicks.Count > 0)
                        {
                            System.Console.WriteLine("[Host] click " + rest + ": no such control on the screen");
                        }
                        break;
                    case "status": System.Console.WriteLine(Status()); break;
                    default: System.Console.WriteLine("[Host] unknown command: " + verb); break;
                }
            }
            catch (Exception e)
            {
                System.Console.WriteLine("[Host] " + verb + " failed: " + e.Message);
            }
            return true;
        }

        private static float Number(string text)
        {
            // Invariant culture, so "0.5" parses the same on every system.
            return float.Parse(text, CultureInfo.InvariantCulture);
        }

        private static KeyCode Key(string name)
        {
            // The name is matched ignoring case, so "space" and "Space" both work.
            return (KeyCode)Enum.Parse(typeof(KeyCode), name, true);
        }

        private static Vector3 Point(string[] words, int first)
        {
            return new Vector3(Number(words[first]), Number(words[first + 1]), Number(words[first + 2]));
        }

        /// <summary>The nearest live object of that name (the "(Clone)" suffix may be left out).</summary>
        public GameObject Find(string name)
        {
            // Distance is measured from the player, or from the origin when there is no player.
            Vector3 from = Player != null ? Player.transform.position : Vector3.zero;
            // Only objects active in the hierarchy count. When none match, the ArgumentException
            // reaches Run's catch and is printed.
            return Resources.FindObjectsOfTypeAll<GameObject>()
                .Where(go => go != null && go.activeInHierarchy && (go.name == name || go.name == name + "(Clone)"))
                .OrderBy(go => Vector3.Distance(go.transform.position, from))
                .FirstOrDefault() ?? throw new ArgumentException("no object named " + name);
        }

        private static Vector3 Center(GameObject go)
        {
            Character character = go.GetComponentInParent<Character>();
            // The character's centre point is used only when the named object is the character's
            // own object. A child part is aimed at by its own position.
            return character != null && character.gameObject == go ? character.GetCenterPoint() : go.transform.position;
        }

        /// <summary>The game's use key (or alt-use) on an object: the saddle, or a tame creature's body.</summary>
        private void Use(string name, bool alt)
        {
            GameObject go = Find(name);
            // The saddle is looked for first, so an object under both a Sadle and a Tameable is
            // used as the saddle.
            Sadle saddle = go.GetComponentInParent<Sadle>();
            bool done;
            if (saddle != null)
            {
                done = saddle.Interact(Player, false, alt);
            }
            else
            {
                Tameable tame = go.GetComponentInParent<Tameable>() ?? throw new ArgumentException(name + " has nothing to use");
                done = tame.Interact(Player, false, alt);
            }
            System.Console.WriteLine("[Host] " + (alt ? "alt-use " : "use ") + go.name + ": " + (done ? "done" : "nothing happened"));
        }

        private string HoverText(string name)
        {
            GameObject go = Find(name);
            Sadle saddle = go.GetComponentInParent<Sadle>();
            if (saddle != null)
            {
                return saddle.GetHoverText();
            }
            Tameable tame = go.GetComponentInParent<Tameable>();
            return tame != null ? tame.GetHoverText() : go.name;
        }

        /// <summary>place PREFAB X Y Z, or place PREFAB ahead DISTANCE (in front of the player, on the ground).</summary>
        private void Place(string[] words)
        {
            GameObject placed = GameWorld.Place(words[0], Spot(words));
            System.Console.WriteLine("[Host] placed " + placed.name + " at " + placed.transform.position);
        }

        /// <summary>The spot after the prefab name: X Y Z, or ahead DISTANCE (in front of the player).</summary>
        private Vector3 Spot(string[] words)
        {
            // "ahead" needs three words. Forward is flattened to the horizontal, so the spot keeps
            // the player's height. For example, a player at (0, 30, 0) facing +Z with "ahead 5"
            // gives (0, 30, 5).
            if (words.Length >= 3 && words[1] == "ahead")
            {
                Vector3 forward = Player.transform.forward;
                forward.y = 0f;
                return Player.transform.position + forward.normalized * Number(words[2]);
            }
            // Otherwise words 1 to 3 are the X, Y and Z.
            return Point(words, 1);
        }

        /// <summary>load PREFAB X Y Z|ahead D [KEY=VALUE ...]: the world re-creates an object from its save, a
        /// persistent ZDO of the prefab holding the values (`me` = the local player's id, whole numbers as long,
        /// else text).</summary>
        private void Load(string[] words)
        {
            // The prefab is checked before the ZDO is created, so an unknown name throws before
            // anything is added to the world.
            if (ZNetScene.instance.GetPrefab(words[0]) == null)
            {
                throw new ArgumentException("no prefab named " + words[0]);
            }
            ZDO zdo = ZDOMan.instance.CreateNewZDO(Spot(words), words[0].GetStableHashCode());
            zdo.Persistent = true;
            // Any word containing '=' is a pair, split at its first '='. For example, "owner=me
            // tamed=1 name=Rex" stores the local player's id, the long 1 and the text "Rex". A
            // value such as "1.5" fails the long parse and is stored as text.
            foreach (string pair in words.Where(w => w.Contains('=')))
            {
                string key = pair.Substring(0, pair.IndexOf('='));
                string value = pair.Substring(pair.IndexOf('=') + 1);
                if (value == "me")
                {
                    zdo.Set(key, Player.GetPlayerID());
                }
                else if (long.TryParse(value, out long whole))
                {
                    zdo.Set(key, whole);
                }
                else
                {
                    zdo.Set(key, value);
                }
            }
            // The object is built from the ZDO, the way the world re-creates a saved object.
            GameObject loaded = ZNetScene.instance.CreateObject(zdo);
            System.Console.WriteLine("[Host] loaded " + loaded.name + " at " + loaded.transform.position);
        }

        /// <summary>Death and respawn as the game does them: the body leaves the world, a new player spawns at the
        /// start (Player.OnSpawned).</summary>
        private void Respawn()
        {
            // One step runs after the destroy so the old body is gone before the new player
            // spawns.
            Object.Destroy(Player.gameObject);
            Wait(FrameTime);
            Player = GameWorld.SpawnLocalPlayer(PlayerStart);
            Wait(FrameTime);
        }

        public void PrintScreen()
        {
            System.Console.WriteLine("[Screen] " + GUIRecorder.Controls.Count + " control(s)");
            foreach (GUIRecorder.Control control in GUIRecorder.Controls)
            {
                // A toggle shows [x] or [ ]. A slider shows its value to at most three decimals,
                // so 0.5 prints " = 0.5". Other kinds add nothing.
                string value = control.Kind == "Toggle" ? (control.On ? " [x]" : " [ ]") : control.Kind == "Slider" ? " = " + control.Value.ToString("0.###", CultureInfo.InvariantCulture) : "";
                System.Console.WriteLine("[Screen] " + control.Kind + ": " + control.Text + value);
            }
        }

        public string Status()
        {
            // Health is printed rounded to a whole number.
            string text = "[Status] player " + (Player != null ? Player.transform.position + " health " + Player.GetHealth().ToString("0", CultureInfo.InvariantCulture) : "none");
            foreach (Character creature in Character.GetAllCharacters())
            {
                // The player and the dragon are left out of the creature list. The dragon gets its
                // own section below.
                if (creature != Player && creature.gameObject != DragonLordPlugin.currentMount)
                {
                    text += " | " + creature.gameObject.name + " " + creature.transform.position + " health " + creature.GetHealth().ToString("0", CultureInfo.InvariantCulture);
                }
            }
            GameObject dragon = DragonLordPlugin.currentMount;
            DragonLordMount mount = DragonLordMount.Instance;
            // With no dragon the line ends here. State and order are added only when a
            // DragonLordMount instance exists, and order only when it has a brain.
            if (dragon == null)
            {
                return text + " | no dragon";
            }
            text += " | dragon " + dragon.transform.position;
            if (mount != null)
            {
                text += " state " + mount.currentState;
                if (mount.brain != null)
                {
                    text += " order " + mount.brain.Order + " (" + mount.brain.StatusText + ")";
                }
            }
            Character body = dragon.GetComponent<Character>();
            Rigidbody rb = dragon.GetComponent<Rigidbody>();
            if (rb != null)
            {
                // Speed is the magnitude of the rigidbody's velocity, to one decimal.
                text += " speed " + rb.linearVelocity.magnitude.ToString("0.0", CultureInfo.InvariantCulture);
            }
            return body != null ? text + " health " + body.GetHealth().ToString("0", CultureInfo.InvariantCulture) : text;
        }
    }
}
