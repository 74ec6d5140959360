// Stand-in for the game's user interface (global namespace): the chat (typed lines: "/s text" shouts,
// "/word args" runs a console command, anything else is said; every line is printed as "[Chat] ..."), the
// console command registry, the rename dialog, the HUDs, localization, key bindings and the third-person
// camera that follows the local player. Menus, inventory, map and the other windows never open here.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Random = UnityEngine.Random;

/// <summary>What kind of line a player says.</summary>
public class Talker : MonoBehaviour
{
    public enum Type
    {
        Whisper,
        Normal,
        Shout
    }
}

/// <summary>The arguments of a console command: the words of the line and the text after the command word.</summary>
public class ConsoleEventArgs
{
    public string[] Args;
    public string ArgsAll;
    public string FullLine;

    public ConsoleEventArgs(string line)
    {
        FullLine = line ?? "";
        Args = FullLine.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        int space = FullLine.IndexOf(' ');
        ArgsAll = space < 0 ? "" : FullLine.Substring(space + 1).Trim();
    }

    public int Length => Args.Length;

    public string this[int i] => Args[i];
}

/// <summary>The console and chat base: its console commands register themselves by name.</summary>
public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();

    public class ConsoleCommand
    {
        public readonly string Command;
        public readonly string Description;
        public readonly bool IsCheat;
        public readonly bool IsNetwork;
        public readonly bool OnlyServer;
        public readonly bool IsSecret;
        public readonly bool AllowInDevBuild;
        private readonly ConsoleEvent m_action;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false,
            bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false)
        {
            Command = command.ToLowerInvariant();
            Description = description;
            m_action = action;
            IsCheat = isCheat;
            IsNetwork = isNetwork;
            OnlyServer = onlyServer;
            IsSecret = isSecret;
            AllowInDevBuild = allowInDevBuild;
            commands[Command] = this;
        }

        public void RunAction(ConsoleEventArgs args)
        {
            m_action?.Invoke(args);
        }
    }

    /// <summary>Runs "word args" when a command of that name exists.</summary>
    public bool TryRunCommand(string text)
    {
        ConsoleEventArgs args = new ConsoleEventArgs(text);
        if (args.Length == 0 || !commands.TryGetValue(args[0].ToLowerInvariant(), out ConsoleCommand command))
        {
            return false;
        }
        command.RunAction(args);
        return true;
    }
}

/// <summary>The chat window: what is said appears as "[Chat] ..." lines.</summary>
public class Chat : Terminal
{
    public static Chat instance;

    // Seconds since the window last showed a new line (it fades out after a while).
    private float m_hideTimer;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    private void Update()
    {
        m_hideTimer += Time.deltaTime;
    }

    /// <summary>The chat input field never has the keyboard here: lines come from TypeLine.</summary>
    public bool HasFocus()
    {
        return false;
    }

    public void AddString(string text)
    {
        m_hideTimer = 0f;
        System.Console.WriteLine("[Chat] " + text);
    }

    /// <summary>The local player says a line.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SendText(Talker.Type type, string text)
    {
        Player player = Player.m_localPlayer;
        string name = player != null ? player.GetPlayerName() : "";
        if (string.IsNullOrEmpty(name))
        {
            name = "Player";
        }
        switch (type)
        {
            case Talker.Type.Shout:
                AddString(name + " shouts: " + text);
                break;
            case Talker.Type.Whisper:
                AddString(name + " whispers: " + text);
                break;
            default:
                AddString(name + ": " + text);
                break;
        }
    }

    /// <summary>
    /// Host side: a line typed into the chat input, as the game reads it. "/s text" shouts, "/w text"
    /// whispers, another "/word args" runs that console command, plain text is said.
    /// </summary>
    public void TypeLine(string line)
    {
        line = (line ?? "").Trim();
        if (line.Length == 0)
        {
            return;
        }
        if (!line.StartsWith("/"))
        {
            SendText(Talker.Type.Normal, line);
            return;
        }
        string body = line.Substring(1);
        int space = body.IndexOf(' ');
        string word = (space < 0 ? body : body.Substring(0, space)).ToLowerInvariant();
        string rest = space < 0 ? "" : body.Substring(space + 1).Trim();
        if (word == "s")
        {
            if (rest.Length > 0)
            {
                SendText(Talker.Type.Shout, rest);
            }
            return;
        }
        if (word == "w")
        {
            if (rest.Length > 0)
            {
                SendText(Talker.Type.Whisper, rest);
            }
            return;
        }
        if (!TryRunCommand(body))
        {
            AddString("Unknown command: /" + word);
        }
    }
}

/// <summary>The developer console; it is never opened here.</summary>
public static class Console
{
    public static bool IsVisible()
    {
        return false;
    }
}

/// <summary>The on-screen message areas (messages go to Player.Message).</summary>
public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }
}

/// <summary>The pause menu; it is never opened here.</summary>
public static class Menu
{
    public static bool IsVisible()
    {
        return false;
    }
}

/// <summary>The inventory window; it is never opened here.</summary>
public static class InventoryGui
{
    public static bool IsVisible()
    {
        return false;
    }
}

/// <summary>The trader window; it is never opened here.</summary>
public static class StoreGui
{
    public static bool IsVisible()
    {
        return false;
    }
}

/// <summary>The large map; it is never opened here.</summary>
public static class Minimap
{
    public static bool IsOpen()
    {
        return false;
    }
}

/// <summary>The generic popup; it is never shown here.</summary>
public static class UnifiedPopup
{
    public static bool IsVisible()
    {
        return false;
    }
}

/// <summary>The barber's window; it is never opened here.</summary>
public static class PlayerCustomizaton
{
    public static bool IsBarberGuiVisible()
    {
        return false;
    }
}

/// <summary>The book/sign text window; no text is ever shown in it here.</summary>
public class TextViewer : MonoBehaviour
{
    public static TextViewer instance;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public bool IsVisible()
    {
        return false;
    }
}

/// <summary>
/// The one-line text dialog (renaming): RequestText opens it for a receiver; the host types the text
/// with Submit, which hands it to the receiver's SetText and closes it; Escape closes it.
/// </summary>
public class TextInput : MonoBehaviour
{
    public static TextInput instance;

    private TextReceiver m_receiver;
    private string m_topic = "";
    private int m_charLimit;
    private bool m_visible;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public static bool IsVisible()
    {
        return instance != null && instance.m_visible;
    }

    public void RequestText(TextReceiver receiver, string topic, int charLimit)
    {
        m_receiver = receiver;
        m_topic = topic ?? "";
        m_charLimit = charLimit;
        m_visible = true;
        System.Console.WriteLine("[TextInput] " + m_topic + ": " + (receiver != null ? receiver.GetText() : ""));
    }

    /// <summary>Host side: types the text into the open dialog and presses Enter.</summary>
    public static void Submit(string text)
    {
        if (!IsVisible())
        {
            System.Console.WriteLine("[TextInput] no text dialog is open");
            return;
        }
        instance.OnEnter(text ?? "");
    }

    private void OnEnter(string text)
    {
        if (m_charLimit > 0 && text.Length > m_charLimit)
        {
            text = text.Substring(0, m_charLimit);
        }
        TextReceiver receiver = m_receiver;
        Hide();
        receiver?.SetText(text);
    }

    public void Hide()
    {
        m_visible = false;
        m_receiver = null;
    }

    private void Update()
    {
        if (m_visible && Input.GetKeyDown(KeyCode.Escape))
        {
            Hide();
        }
    }
}

/// <summary>The heads-up display: no radial menu or build menu is ever open here.</summary>
public class Hud : MonoBehaviour
{
    public static Hud instance;

    public BuildUi m_buildUi = new BuildUi();

    [Serializable]
    public class BuildUi
    {
        /// <summary>The build menu's search field; there is no build menu here.</summary>
        public bool SearchFieldFocused => false;
    }

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public static bool InRadial()
    {
        return false;
    }

    public static bool IsPieceSelectionVisible()
    {
        return false;
    }
}

/// <summary>The creature health bars: a boss bar shows for a live boss near the local player.</summary>
public class EnemyHud : MonoBehaviour
{
    private const float BossHudRange = 100f;

    public static EnemyHud instance;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public Character GetActiveBoss()
    {
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            return null;
        }
        Character best = null;
        float bestDistance = BossHudRange;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (!c.IsBoss() || c.IsDead() || c.m_hideHud)
            {
                continue;
            }
            float distance = Vector3.Distance(c.transform.position, player.transform.position);
            if (distance < bestDistance)
            {
                best = c;
                bestDistance = distance;
            }
        }
        return best;
    }

    public bool ShowingBossHud()
    {
        return GetActiveBoss() != null;
    }
}

/// <summary>Translation of "$token" texts; the stand-in has no translation tables, so the text comes back as it is.</summary>
public class Localization
{
    public static Localization instance { get; } = new Localization();

    public string Localize(string text)
    {
        return text ?? "";
    }
}

/// <summary>The input bindings: the game's default key for each button name.</summary>
public class ZInput
{
    private static readonly Dictionary<string, string> s_defaults = new Dictionary<string, string>
    {
        { "Attack", "Mouse0" }, { "Block", "Mouse1" }, { "SecondaryAttack", "Mouse2" },
        { "Use", "E" }, { "Hide", "R" }, { "Jump", "Space" }, { "Crouch", "LeftControl" }, { "Run", "LeftShift" },
        { "ToggleWalk", "C" }, { "AutoRun", "Q" }, { "Sit", "X" }, { "GP", "F" }, { "AltPlace", "LeftShift" },
        { "Forward", "W" }, { "Left", "A" }, { "Backward", "S" }, { "Right", "D" },
        { "Inventory", "Tab" }, { "Map", "M" }, { "MapZoomOut", "Comma" }, { "MapZoomIn", "Period" },
        { "TabLeft", "Q" }, { "TabRight", "E" }, { "AutoPickup", "V" }, { "Console", "F5" }, { "Chat", "Return" },
        { "Hotbar1", "Alpha1" }, { "Hotbar2", "Alpha2" }, { "Hotbar3", "Alpha3" }, { "Hotbar4", "Alpha4" },
        { "Hotbar5", "Alpha5" }, { "Hotbar6", "Alpha6" }, { "Hotbar7", "Alpha7" }, { "Hotbar8", "Alpha8" }
    };

    public static ZInput instance { get; } = new ZInput();

    /// <summary>The key bound to the button, e.g. "E" for "Use"; unbound: "" (or a notice).</summary>
    public string GetBoundKeyString(string name, bool emptyIfNotFound = false)
    {
        if (name != null && s_defaults.TryGetValue(name, out string key))
        {
            return key;
        }
        return emptyIfNotFound ? "" : "MISSING KEY BINDING \"" + name + "\"";
    }
}

/// <summary>
/// The third-person camera: each LateUpdate it sits m_distance behind the local player's eye along the
/// look direction (UpdateBaseOffset lifts the pivot a little along the player's up; ApplyCameraTilt
/// eases the camera's up toward world up). AimAt turns the look (mouse look).
/// </summary>
public class GameCamera : MonoBehaviour
{
    private const float PivotLift = 0.3f;

    public static GameCamera instance;

    public float m_minDistance = 1f;
    public float m_maxDistance = 8f;
    public float m_maxDistanceBoat = 6f;
    public float m_tiltSmoothnessShipMin = 0.1f;
    public float m_tiltSmoothnessShipMax = 0.5f;

    private float m_distance = 4f;
    private Vector3 m_smoothedCameraUp = Vector3.up;
    private Vector3 m_smoothedCameraUpVel = Vector3.zero;
    private Vector3 m_baseOffset = Vector3.up * PivotLift;
    private Vector3 m_baseOffsetVel = Vector3.zero;
    private float m_shakeIntensity;
    private bool m_shakeContinous;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public static bool InFreeFly()
    {
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        Player player = Player.m_localPlayer;
        if (player == null || player.m_eye == null)
        {
            return;
        }
        float dt = Time.deltaTime;
        UpdateBaseOffset(player, dt);
        m_distance = Mathf.Clamp(m_distance, m_minDistance, m_maxDistance);
        Quaternion rot = Quaternion.LookRotation(player.m_eye.forward, Vector3.up);
        ApplyCameraTilt(player, dt, ref rot);
        Place(player, rot);
        UpdateShake(dt);
    }

    /// <summary>The pivot sits a little above the eye, along the player's own up.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateBaseOffset(Player player, float dt)
    {
        m_baseOffset = Vector3.SmoothDamp(m_baseOffset, player.transform.up * PivotLift, ref m_baseOffsetVel, 0.1f, 99f, dt);
    }

    /// <summary>The camera's up eases toward world up.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ApplyCameraTilt(Player player, float dt, ref Quaternion rot)
    {
        m_smoothedCameraUp = Vector3.SmoothDamp(m_smoothedCameraUp, Vector3.up, ref m_smoothedCameraUpVel, m_tiltSmoothnessShipMin, 99f, dt);
        if (m_smoothedCameraUp.sqrMagnitude < 0.01f)
        {
            m_smoothedCameraUp = Vector3.up;
        }
        rot = Quaternion.LookRotation(rot * Vector3.forward, m_smoothedCameraUp);
    }

    private void Place(Player player, Quaternion rot)
    {
        Vector3 pivot = player.m_eye.position + m_baseOffset;
        Vector3 position = pivot - rot * Vector3.forward * m_distance;
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(position, out float ground) && position.y < ground + 0.3f)
        {
            position.y = ground + 0.3f;
        }
        if (m_shakeIntensity > 0f)
        {
            position += new Vector3(Random.Range(-1f, 1f), Random.Range(-1f, 1f), Random.Range(-1f, 1f)) * (m_shakeIntensity * 0.1f);
        }
        transform.SetPositionAndRotation(position, rot);
    }

    private void UpdateShake(float dt)
    {
        m_shakeIntensity = Mathf.Max(0f, m_shakeIntensity - dt * (m_shakeContinous ? 10f : 1f));
    }

    /// <summary>Shakes the view; the strength falls off to nothing at range from the point.</summary>
    public void AddShake(Vector3 point, float range, float strength, bool continous)
    {
        float distance = Vector3.Distance(point, transform.position);
        if (range <= 0f || distance > range)
        {
            return;
        }
        float amount = strength * (1f - distance / range);
        if (amount > m_shakeIntensity)
        {
            m_shakeIntensity = amount;
            m_shakeContinous = continous;
        }
    }

    /// <summary>Host side, the mouse look: turns the player's look (and the camera) so the view centre is on the point.</summary>
    public void AimAt(Vector3 point)
    {
        Player player = Player.m_localPlayer;
        if (player == null || player.m_eye == null)
        {
            Vector3 own = point - transform.position;
            if (own.sqrMagnitude > 0.0001f)
            {
                transform.rotation = Quaternion.LookRotation(own.normalized, Vector3.up);
            }
            return;
        }
        Vector3 dir = point - (player.m_eye.position + m_baseOffset);
        if (dir.sqrMagnitude < 0.0001f)
        {
            return;
        }
        dir.Normalize();
        player.SetLookDir(dir);
        player.m_eye.rotation = Quaternion.LookRotation(dir, Vector3.up);
        Quaternion rot = Quaternion.LookRotation(dir, m_smoothedCameraUp.sqrMagnitude > 0.01f ? m_smoothedCameraUp : Vector3.up);
        Place(player, rot);
    }
}
