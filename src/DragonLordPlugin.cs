using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace DragonLord
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    public class DragonLordPlugin : BaseUnityPlugin
    {
        public const string PluginGUID = "com.bellarex.dragonlord";
        public const string PluginName = "DragonLord";
        public const string PluginVersion = "2.1.0";

        public static DragonLordPlugin Instance;

        public static ConfigEntry<KeyCode> SummonKey; // an optional extra summon key; the main way now is the shout /s dragon
        public static ConfigEntry<KeyCode> TuningWindowKey;
        public static ConfigEntry<KeyCode> TailSweepKey;
        public static ConfigEntry<float> DragonHealth;
        public static ConfigEntry<float> DragonScale;
        public static ConfigEntry<float> SpawnDistance;
        public static ConfigEntry<bool> DiagnosticsEnabled;
        public static ConfigEntry<bool> GroundControllerEnabled;
        public static ConfigEntry<bool> FlameBreathEnabled;
        public static ConfigEntry<bool> CompanionEnabled;
        public static ConfigEntry<bool> ShoutCommandsEnabled;

        private Harmony harmony;

        public static GameObject currentMount;

        void Awake()
        {
            Instance = this;

            try
            {
                SoftReferenceableAssets.Runtime.MakeAllAssetsLoadable();
                Logger.LogInfo("SoftReferenceableAssets: all assets now loadable");
            }
            catch (Exception ex)
            {
                Logger.LogWarning("SoftReferenceableAssets not available: " + ex.Message);
            }

            SummonKey = Config.Bind("Controls", "SummonKey", KeyCode.None,
                "Optional backup key to summon or dismiss the dragon. The normal way is to shout in chat: /s dragon (or its name) summons it, /s dragon leave sends it away. None = no key. (Do not use G: Valheim 1.0 opens its radial menu with it.)");
            TuningWindowKey = Config.Bind("Controls", "TuningWindowKey", KeyCode.Y,
                "Ctrl+Shift+this key opens the tuning window.");
            TailSweepKey = Config.Bind("Controls", "TailSweepKey", KeyCode.Mouse2,
                "While riding: the tail sweep (on the ground and in the air). With Shift held: the dive bomb on the spot you look at. Mouse2 = the middle mouse button. None = no key (the shouts /s tail and /s dive still work).");

            // One-time config migration: old default summon keys (G, Y) are cleared.
            ConfigEntry<int> configVersion = Config.Bind("Internal", "ConfigVersion", 1, "Internal marker used for one-time config migrations. Do not edit.");
            if (configVersion.Value < 3)
            {
                if (SummonKey.Value == KeyCode.G || SummonKey.Value == KeyCode.Y)
                {
                    Logger.LogWarning("SummonKey was " + SummonKey.Value + " (an old default) and has been cleared: the dragon is now summoned by shouting in chat, /s dragon. Set [Controls] SummonKey if you want a backup key.");
                    SummonKey.Value = KeyCode.None;
                }
                configVersion.Value = 3;
            }
            DragonHealth = Config.Bind("Stats", "DragonHealth", 5000f, "Health of the summoned dragon");
            DragonScale = Config.Bind("Stats", "DragonScale", 1f, new ConfigDescription("Visual scale of the dragon", new AcceptableValueRange<float>(0.1f, 3f)));
            SpawnDistance = Config.Bind("General", "SpawnDistance", 25f, "Distance ahead of player where dragon spawns");
            DiagnosticsEnabled = Config.Bind("General", "DiagnosticsEnabled", false, "Enable verbose diagnostic logging on dragon spawn");
            GroundControllerEnabled = Config.Bind("Features", "GroundController", true,
                "Ride on the ground with DragonLord's own controller (W toward camera, A/D steer, Shift run, S back up). Off = vanilla saddle riding like a Lox.");
            FlameBreathEnabled = Config.Bind("Features", "FlameBreath", true,
                "Left click breathes a stream of fire. Off = the old rapid fireballs.");
            CompanionEnabled = Config.Bind("Features", "CompanionAI", true,
                "When nobody is riding it the dragon follows, flies, guards and lands on command. Off = it just waits where it landed.");
            ShoutCommandsEnabled = Config.Bind("Features", "ShoutCommands", true,
                "Command the dragon by shouting in chat: /s dragon (or its name) summons it or calls it, /s follow, /s hover, /s land, /s stay, /s attack, /s stop, /s dragon leave, /s dracarys, /s lykiri. Off = shouts are ignored.");
            DragonBreath.BindConfig(Config);
            DragonBrain.BindConfig(Config);
            DragonCombat.BindConfig(Config);
            DragonCommands.BindConfig(Config);
            DragonShouts.BindConfig(Config);

            harmony = new Harmony(PluginGUID);

            // Patch class by class and report what actually applied, so a patch the installed
            // game version no longer matches is named in the log.
            int applied = 0;
            int failed = 0;
            foreach (Type patchType in AccessTools.GetTypesFromAssembly(typeof(DragonLordPlugin).Assembly))
            {
                try
                {
                    List<MethodInfo> patched = harmony.CreateClassProcessor(patchType).Patch();
                    if (patched != null && patched.Count > 0)
                    {
                        applied++;
                    }
                }
                catch (Exception ex)
                {
                    failed++;
                    Logger.LogError("Harmony patch class " + patchType.Name + " FAILED and is not active: " + ex);
                }
            }
            if (failed > 0)
            {
                Logger.LogError(failed + " Harmony patch class(es) failed: part of the mod will not work on this game version. Please send this log.");
            }
            Logger.LogInfo("Harmony: " + applied + " patch classes applied, " + failed + " failed");

            GameObject spawner = new GameObject("DragonLordSpawner");
            spawner.AddComponent<DragonLordSpawner>();
            spawner.AddComponent<DragonLordGUI>();
            DontDestroyOnLoad(spawner);

            Logger.LogInfo($"DragonLord v{PluginVersion} loaded!");
        }

        void OnDestroy()
        {
            harmony?.UnpatchSelf();
        }

        void Update()
        {
            if (Player.m_localPlayer == null)
            {
                return;
            }

            bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            bool ctrl = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            KeyCode tuningKey = TuningWindowKey != null ? TuningWindowKey.Value : KeyCode.Y;
            if (shift & ctrl && tuningKey != KeyCode.None && Input.GetKeyDown(tuningKey))
            {
                DragonLordGUI.Instance?.Toggle();
            }
            else
            {
                KeyCode summonKey = EffectiveSummonKey;
                if (summonKey != KeyCode.None && Input.GetKeyDown(summonKey) && !IsGuiOpen())
                {
                    DragonLordSpawner.Instance?.SummonOrRecall();
                }
            }
        }

        /// <summary>The configured summon key, but never "nothing": with the shouts off as well,
        /// Y comes back so the mount can never become unreachable by mistake.</summary>
        public static KeyCode EffectiveSummonKey
        {
            get
            {
                KeyCode key = SummonKey != null ? SummonKey.Value : KeyCode.None;
                if (key == KeyCode.None && !DragonShouts.Enabled)
                {
                    key = KeyCode.Y;
                }
                return key;
            }
        }

        /// <summary>True while the player is typing text, looking at our windows or other menus.</summary>
        public static bool IsGuiOpen()
        {
            if (DragonLordGUI.IsOpen)
            {
                return true;
            }
            if (Chat.instance != null && Chat.instance.HasFocus())
            {
                return true; // typing in chat
            }
            if (Console.IsVisible() ||
                InventoryGui.IsVisible() ||
                StoreGui.IsVisible() ||
                Menu.IsVisible() ||
                Minimap.IsOpen() ||
                TextInput.IsVisible() ||
                Hud.InRadial() ||
                Hud.IsPieceSelectionVisible() ||
                GameCamera.InFreeFly() ||
                PlayerCustomizaton.IsBarberGuiVisible())
            {
                return true;
            }
            if (TextViewer.instance != null && TextViewer.instance.IsVisible())
            {
                return true; // player dialog open
            }
            if (Hud.instance != null && Hud.instance.m_buildUi != null && Hud.instance.m_buildUi.SearchFieldFocused)
            {
                return true; // filtering the build menu
            }
            Player localPlayer = Player.m_localPlayer;
            if (localPlayer != null && (localPlayer.IsDead() || localPlayer.InCutscene() || localPlayer.IsTeleporting()))
            {
                return true;
            }
            return false;
        }
    }
}
