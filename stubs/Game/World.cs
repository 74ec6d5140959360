// Stand-in for the game's world systems (zones, global keys, the session object, version, settings,
// liquids, areas, pieces, destructible world objects, effect lists, timed destruction, sound emitters,
// the object database): plain but working versions over the flat stand-in terrain.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

/// <summary>The world's global keys that src/ reads.</summary>
public enum GlobalKeys
{
    PassiveMobs,
    activeBosses
}

/// <summary>
/// Zones (64 m squares centred on multiples of 64 m), the sea level, the ground height (from the
/// heightmaps) and the world's global keys.
/// </summary>
public class ZoneSystem : MonoBehaviour
{
    public const float ZoneSize = 64f;

    public static ZoneSystem instance;

    public float m_waterLevel = 28f;

    // Global keys by lower-case name, with the value written after the name ("" when none).
    private readonly Dictionary<string, string> m_globalKeys = new Dictionary<string, string>();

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

    public static Vector2s GetZone(Vector3 point)
    {
        int x = Mathf.FloorToInt((point.x + ZoneSize / 2f) / ZoneSize);
        int y = Mathf.FloorToInt((point.z + ZoneSize / 2f) / ZoneSize);
        return new Vector2s(x, y);
    }

    public static Vector3 GetZonePos(Vector2s zone)
    {
        return new Vector3(zone.x * ZoneSize, 0f, zone.y * ZoneSize);
    }

    public bool IsZoneLoaded(Vector2s zone)
    {
        // One heightmap covers the whole flat world, loaded from the start.
        return Heightmap.FindHeightmap(GetZonePos(zone)) != null;
    }

    public bool GetGroundHeight(Vector3 point, out float height)
    {
        return Heightmap.GetHeight(point, out height);
    }

    public bool IsLava(Vector3 point, bool defaultTrue = false)
    {
        Heightmap map = Heightmap.FindHeightmap(point);
        return map != null ? map.GetLava(point) > 0.6f : defaultTrue;
    }

    public bool GetGlobalKey(string name)
    {
        return m_globalKeys.ContainsKey(name.Trim().ToLowerInvariant());
    }

    public bool GetGlobalKey(GlobalKeys key)
    {
        return m_globalKeys.ContainsKey(KeyName(key));
    }

    public bool GetGlobalKey(GlobalKeys key, out float value)
    {
        value = 0f;
        if (!m_globalKeys.TryGetValue(KeyName(key), out string text))
        {
            return false;
        }
        float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        return true;
    }

    private static string KeyName(GlobalKeys key)
    {
        return key.ToString().ToLowerInvariant();
    }
}

/// <summary>The local player's profile.</summary>
public class PlayerProfile
{
    private readonly string m_playerName;
    private readonly long m_playerID;

    public PlayerProfile(string playerName, long playerID)
    {
        m_playerName = playerName;
        m_playerID = playerID;
    }

    public string GetName()
    {
        return m_playerName;
    }

    public long GetPlayerID()
    {
        return m_playerID;
    }
}

/// <summary>The running game session: its player profile and the world level.</summary>
public class Game : MonoBehaviour
{
    public const string LocalPlayerName = "Player";

    public static Game instance;
    public static int m_worldLevel;

    private PlayerProfile m_playerProfile;

    private void Awake()
    {
        instance = this;
        // The profile's id is fixed by the player's name, the same on every run.
        long id = (uint)LocalPlayerName.GetStableHashCode() + 1L;
        m_playerProfile = new PlayerProfile(LocalPlayerName, id);
    }

    /// <summary>Called by the engine when the session object goes away (the world closes).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public PlayerProfile GetPlayerProfile()
    {
        return m_playerProfile;
    }
}

/// <summary>A game version: major.minor.patch.</summary>
public struct GameVersion
{
    public int m_major;
    public int m_minor;
    public int m_patch;

    public GameVersion(int major, int minor, int patch)
    {
        m_major = major;
        m_minor = minor;
        m_patch = patch;
    }

    public override string ToString()
    {
        return m_major + "." + m_minor + "." + m_patch;
    }
}

/// <summary>The game's version.</summary>
public static class Version
{
    public static GameVersion CurrentVersion { get; } = new GameVersion(1, 0, 16);

    public static string GetVersionString(bool includeMercurialHash = false)
    {
        return CurrentVersion.ToString();
    }
}

/// <summary>The player's settings that src/ reads.</summary>
public static class Settings
{
    public static bool ReduceFlashingLights;
}

/// <summary>The game's asset loader; here every prefab is already in memory.</summary>
public static class SoftReferenceableAssets
{
    public static class Runtime
    {
        public static bool AllAssetsLoadable { get; private set; }

        public static void MakeAllAssetsLoadable()
        {
            AllAssetsLoadable = true;
        }
    }
}

/// <summary>The game's audio manager (present while the world has sound).</summary>
public class AudioMan : MonoBehaviour
{
    public static AudioMan instance;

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
}

/// <summary>The random events (raids, boss events). This world runs none.</summary>
public class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;

    private string m_bossEvent;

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

    /// <summary>The name of the running boss event, or null.</summary>
    public string GetBossEvent()
    {
        return m_bossEvent;
    }
}

/// <summary>The world's biomes; the flat stand-in world has no deep north.</summary>
public static class WorldGenerator
{
    public static bool IsDeepnorth(float x, float y)
    {
        return false;
    }
}

public enum LiquidType
{
    Water,
    Tar,
    All
}

/// <summary>Liquid surfaces: the sea at ZoneSystem.m_waterLevel; no tar in this world.</summary>
public static class Floating
{
    public static float GetLiquidLevel(Vector3 point, float waveFactor = 1f, LiquidType type = LiquidType.All)
    {
        if (type == LiquidType.Tar || ZoneSystem.instance == null)
        {
            return -10000f;
        }
        return ZoneSystem.instance.m_waterLevel;
    }
}

/// <summary>An area with effects (heat, fire, player base …): the area is its collider's bounds, or its position.</summary>
public class EffectArea : MonoBehaviour
{
    [Flags]
    public enum Type
    {
        None = 0,
        PlayerBase = 4
    }

    private static readonly List<EffectArea> s_allAreas = new List<EffectArea>();

    public Type m_type = Type.None;

    private void Awake()
    {
        s_allAreas.Add(this);
    }

    private void OnDestroy()
    {
        s_allAreas.Remove(this);
    }

    /// <summary>The first placed area of that type within radius of the point, or null.</summary>
    public static EffectArea IsPointInsideArea(Vector3 point, Type type, float radius = 0f)
    {
        foreach (EffectArea area in s_allAreas)
        {
            if (area == null || !area.enabled || !area.gameObject.activeInHierarchy || (area.m_type & type) == 0)
            {
                continue;
            }
            Collider collider = area.GetComponent<Collider>();
            Vector3 nearest = collider != null ? collider.bounds.ClosestPoint(point) : area.transform.position;
            if (Vector3.Distance(nearest, point) <= radius)
            {
                return area;
            }
        }
        return null;
    }
}

/// <summary>A placed location (a dungeon entrance, a boss altar …); some forbid building around them.</summary>
public class Location : MonoBehaviour
{
    private static readonly List<Location> s_allLocations = new List<Location>();

    public bool m_noBuild = true;
    public float m_exteriorRadius = 20f;

    private void Awake()
    {
        s_allLocations.Add(this);
    }

    private void OnDestroy()
    {
        s_allLocations.Remove(this);
    }

    public static bool IsInsideNoBuildLocation(Vector3 point)
    {
        foreach (Location location in s_allLocations)
        {
            if (location == null || !location.m_noBuild)
            {
                continue;
            }
            Vector3 apart = point - location.transform.position;
            apart.y = 0f;
            if (apart.magnitude < location.m_exteriorRadius)
            {
                return true;
            }
        }
        return false;
    }
}

/// <summary>The networked stand-in for a location's contents.</summary>
public class LocationProxy : MonoBehaviour
{
}

/// <summary>A ward: nobody but its owner may change the world within its radius.</summary>
public class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> s_allAreas = new List<PrivateArea>();

    public float m_radius = 32f;
    public bool m_enabled = true;
    public long m_ownerID;

    private void Awake()
    {
        s_allAreas.Add(this);
    }

    private void OnDestroy()
    {
        s_allAreas.Remove(this);
    }

    /// <summary>True unless an enabled ward of someone other than the local player covers the point (within radius).</summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        long me = Game.instance != null ? Game.instance.GetPlayerProfile().GetPlayerID() : 0L;
        foreach (PrivateArea area in s_allAreas)
        {
            if (area == null || !area.m_enabled || (me != 0L && area.m_ownerID == me))
            {
                continue;
            }
            Vector3 apart = point - area.transform.position;
            apart.y = 0f;
            if (apart.magnitude < area.m_radius + radius)
            {
                return false;
            }
        }
        return true;
    }
}

/// <summary>A building piece; placed by a player when it has a creator.</summary>
public class Piece : MonoBehaviour
{
    private static readonly List<Piece> s_allPieces = new List<Piece>();

    private long m_creator;

    private void Awake()
    {
        s_allPieces.Add(this);
    }

    private void OnDestroy()
    {
        s_allPieces.Remove(this);
    }

    /// <summary>Marks the piece as placed by that player (written to its ZDO as the game does).</summary>
    public void SetCreator(long uid)
    {
        m_creator = uid;
        ZNetView view = GetComponent<ZNetView>();
        if (view != null && view.IsValid())
        {
            view.GetZDO().Set(ZDOVars.s_creator, uid);
        }
    }

    public long GetCreator()
    {
        ZNetView view = GetComponent<ZNetView>();
        return view != null && view.IsValid() ? view.GetZDO().GetLong(ZDOVars.s_creator, m_creator) : m_creator;
    }

    public bool IsPlacedByPlayer()
    {
        return GetCreator() != 0L;
    }

    public static void GetAllPiecesInRadius(Vector3 point, float radius, List<Piece> pieces)
    {
        foreach (Piece piece in s_allPieces)
        {
            if (piece != null && piece.gameObject.activeInHierarchy
                && Vector3.Distance(piece.transform.position, point) < radius)
            {
                pieces.Add(piece);
            }
        }
    }
}

[Flags]
public enum DestructibleType
{
    Default = 1,
    Tree = 2,
    Character = 4
}

/// <summary>Something a hit can damage.</summary>
public interface IDestructible
{
    void Damage(HitData hit);
    DestructibleType GetDestructibleType();
}

/// <summary>
/// Shared part of the destructible world objects: a health pool that the fitting damage types wear
/// down; at 0 the object (and its ZDO) is removed.
/// </summary>
public abstract class WorldDestructible : MonoBehaviour, IDestructible
{
    public float m_health = 100f;
    public int m_minToolTier;

    public abstract DestructibleType GetDestructibleType();

    /// <summary>The part of the hit this kind of object takes.</summary>
    protected abstract float DamageTaken(HitData.DamageTypes damage);

    public void Damage(HitData hit)
    {
        if (hit == null || m_health <= 0f || hit.m_toolTier < m_minToolTier)
        {
            return;
        }
        float amount = DamageTaken(hit.m_damage);
        if (amount <= 0f)
        {
            return;
        }
        m_health -= amount;
        if (m_health <= 0f)
        {
            ZNetScene.instance.Destroy(gameObject);
        }
    }
}

/// <summary>A breakable object; takes every damage type.</summary>
public class Destructible : WorldDestructible
{
    public DestructibleType m_destructibleType = DestructibleType.Default;

    public override DestructibleType GetDestructibleType()
    {
        return m_destructibleType;
    }

    protected override float DamageTaken(HitData.DamageTypes d)
    {
        return d.m_blunt + d.m_slash + d.m_chop + d.m_pickaxe + d.m_fire;
    }
}

/// <summary>A standing tree; only chopping fells it.</summary>
public class TreeBase : WorldDestructible
{
    public override DestructibleType GetDestructibleType()
    {
        return DestructibleType.Tree;
    }

    protected override float DamageTaken(HitData.DamageTypes d)
    {
        return d.m_chop;
    }
}

/// <summary>A felled log; chopping splits it.</summary>
public class TreeLog : WorldDestructible
{
    public override DestructibleType GetDestructibleType()
    {
        return DestructibleType.Tree;
    }

    protected override float DamageTaken(HitData.DamageTypes d)
    {
        return d.m_chop;
    }
}

/// <summary>A mineable rock; only a pickaxe breaks it.</summary>
public class MineRock : WorldDestructible
{
    public override DestructibleType GetDestructibleType()
    {
        return DestructibleType.Default;
    }

    protected override float DamageTaken(HitData.DamageTypes d)
    {
        return d.m_pickaxe;
    }
}

/// <summary>A large mineable rock; only a pickaxe breaks it.</summary>
public class MineRock5 : WorldDestructible
{
    public override DestructibleType GetDestructibleType()
    {
        return DestructibleType.Default;
    }

    protected override float DamageTaken(HitData.DamageTypes d)
    {
        return d.m_pickaxe;
    }
}

/// <summary>A built structure; blows, fire, chopping and picks all wear it.</summary>
public class WearNTear : WorldDestructible
{
    public override DestructibleType GetDestructibleType()
    {
        return DestructibleType.Default;
    }

    protected override float DamageTaken(HitData.DamageTypes d)
    {
        return d.m_blunt + d.m_slash + d.m_chop + d.m_pickaxe + d.m_fire;
    }
}

/// <summary>A list of effect prefabs spawned together.</summary>
[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public int m_variant = -1;
        public bool m_attach;
        public bool m_scale;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    /// <summary>Spawns every enabled effect (of the variant, when given) at the spot; returns the copies.</summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        List<GameObject> made = new List<GameObject>();
        foreach (EffectData effect in m_effectPrefabs)
        {
            if (effect == null || !effect.m_enabled || effect.m_prefab == null
                || (variant >= 0 && effect.m_variant >= 0 && effect.m_variant != variant))
            {
                continue;
            }
            GameObject copy = Object.Instantiate(effect.m_prefab, basePos, baseRot);
            if (effect.m_scale)
            {
                copy.transform.localScale = copy.transform.localScale * scale;
            }
            if (effect.m_attach && baseParent != null)
            {
                copy.transform.SetParent(baseParent, true);
            }
            made.Add(copy);
        }
        return made.ToArray();
    }
}

/// <summary>Removes its object m_timeout seconds after it woke (disabling or removing it stops the count).</summary>
public class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 1f;
    public bool m_triggerOnAwake = true;

    private float m_elapsed;
    private bool m_running;

    private void Awake()
    {
        m_elapsed = 0f;
        m_running = m_triggerOnAwake;
    }

    private void Update()
    {
        if (!m_running)
        {
            return;
        }
        m_elapsed += Time.deltaTime;
        if (m_elapsed >= m_timeout)
        {
            m_running = false;
            ZNetScene.instance.Destroy(gameObject);
        }
    }
}

/// <summary>An area-of-effect damage volume of an effect (the stand-in effects carry no damage).</summary>
public class Aoe : MonoBehaviour
{
}

/// <summary>
/// A sound emitter: plays one of its clips through the AudioSource on its object, after a random
/// delay, at a random volume and pitch in its ranges, with optional fade-in and fade-out.
/// </summary>
public class ZSFX : MonoBehaviour
{
    public bool m_playOnAwake = true;
    public AudioClip[] m_audioClips = new AudioClip[0];
    public string m_closedCaptionToken = "";
    public string m_secondaryCaptionToken = "";
    public float m_minPitch = 1f;
    public float m_maxPitch = 1f;
    public float m_minVol = 1f;
    public float m_maxVol = 1f;
    public float m_minDelay;
    public float m_maxDelay;
    public float m_fadeInDuration;
    public bool m_fadeOutOnAwake;
    public float m_fadeOutDelay;
    public float m_fadeOutDuration;
    public int m_maxConcurrentSources;

    private AudioSource m_audioSource;
    private float m_baseVolume = 1f;
    private float m_volumeModifier = 1f;
    private bool m_pending;
    private float m_playAt;
    private bool m_started;
    private float m_startedAt;
    private bool m_fadingOut;
    private float m_fadeOutStart;
    private bool m_fadeOutScheduled;
    private float m_fadeOutAt;

    private void Awake()
    {
        m_audioSource = GetComponent<AudioSource>();
        m_pending = false;
        m_started = false;
        m_fadingOut = false;
        m_fadeOutScheduled = false;
        m_volumeModifier = 1f;
    }

    // Decided on the first frame, so settings written right after the object was spawned count.
    private void Start()
    {
        if (m_playOnAwake)
        {
            Play();
        }
        if (m_fadeOutOnAwake)
        {
            m_fadeOutScheduled = true;
            m_fadeOutAt = Time.time + m_fadeOutDelay;
        }
    }

    public void Play()
    {
        if (m_audioSource == null)
        {
            m_audioSource = GetComponent<AudioSource>();
        }
        if (m_audioSource == null)
        {
            return;
        }
        m_fadingOut = false;
        float delay = Random.Range(m_minDelay, Mathf.Max(m_minDelay, m_maxDelay));
        m_pending = true;
        m_playAt = Time.time + delay;
        if (delay <= 0f)
        {
            StartSound();
        }
    }

    private void StartSound()
    {
        m_pending = false;
        List<AudioClip> clips = new List<AudioClip>();
        if (m_audioClips != null)
        {
            foreach (AudioClip clip in m_audioClips)
            {
                if (clip != null)
                {
                    clips.Add(clip);
                }
            }
        }
        if (clips.Count == 0 || m_audioSource == null)
        {
            return;
        }
        m_audioSource.clip = clips[Random.Range(0, clips.Count)];
        m_audioSource.pitch = Random.Range(m_minPitch, Mathf.Max(m_minPitch, m_maxPitch));
        m_baseVolume = Random.Range(m_minVol, Mathf.Max(m_minVol, m_maxVol));
        m_started = true;
        m_startedAt = Time.time;
        ApplyVolume();
        m_audioSource.Play();
    }

    public void Stop()
    {
        m_pending = false;
        m_started = false;
        m_fadingOut = false;
        if (m_audioSource != null)
        {
            m_audioSource.Stop();
        }
    }

    public void FadeOut()
    {
        if (m_fadeOutDuration <= 0f || !IsPlaying())
        {
            Stop();
            return;
        }
        if (!m_fadingOut)
        {
            m_fadingOut = true;
            m_fadeOutStart = Time.time;
        }
    }

    public bool IsPlaying()
    {
        return m_pending || (m_audioSource != null && m_audioSource.isPlaying);
    }

    public void SetVolumeModifier(float modifier)
    {
        m_volumeModifier = modifier;
        ApplyVolume();
    }

    private void Update()
    {
        if (m_pending && Time.time >= m_playAt)
        {
            StartSound();
        }
        if (m_fadeOutScheduled && Time.time >= m_fadeOutAt)
        {
            m_fadeOutScheduled = false;
            FadeOut();
        }
        if (m_fadingOut && Time.time - m_fadeOutStart >= m_fadeOutDuration)
        {
            Stop();
        }
        ApplyVolume();
    }

    private void ApplyVolume()
    {
        if (m_audioSource == null || !m_started)
        {
            return;
        }
        float fade = 1f;
        if (m_fadeInDuration > 0f)
        {
            fade = Mathf.Clamp01((Time.time - m_startedAt) / m_fadeInDuration);
        }
        if (m_fadingOut && m_fadeOutDuration > 0f)
        {
            fade *= Mathf.Clamp01(1f - (Time.time - m_fadeOutStart) / m_fadeOutDuration);
        }
        m_audioSource.volume = m_baseVolume * m_volumeModifier * fade;
    }
}

/// <summary>The game's object database; here it keeps the terrain operations by name hash.</summary>
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public Dictionary<int, TerrainOp> m_terrainOpsByHash = new Dictionary<int, TerrainOp>();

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
}
