// Stand-in for the game's terrain (Heightmap, TerrainComp, TerrainOp, TerrainModifier): a flat ground at
// a base height (west of a coast line it goes down to a sea floor), edited on a 1 m grid of vertices
// (whole-metre x and z) and read by bilinear interpolation.
// The heightmap owns the engine stand-in's TerrainCollider (layer "terrain"), so physics sees the edits.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// The ground: m_baseHeight everywhere (the sea floor west of the coast) plus the height changes and
/// the paint that its terrain compiler applied. One heightmap covers the whole world.
/// </summary>
public class Heightmap : MonoBehaviour
{
    private static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();

    /// <summary>The height of the untouched ground.</summary>
    public float m_baseHeight = 30f;

    /// <summary>The coast: west of this x the untouched ground falls 1 m per 4 m down to the sea floor.</summary>
    public float m_coastX = float.NegativeInfinity;
    public float m_seaFloor = 18f;

    // Applied edits, by vertex: height change, and paint (no entry: unpainted, all channels 0).
    private Dictionary<long, float> m_heightDelta = new Dictionary<long, float>();
    private Dictionary<long, Color> m_paintMask = new Dictionary<long, Color>();
    private TerrainCollider m_collider;

    private void Awake()
    {
        // A copy made by Instantiate gets its own edit tables.
        m_heightDelta = new Dictionary<long, float>(m_heightDelta);
        m_paintMask = new Dictionary<long, Color>(m_paintMask);
        gameObject.layer = LayerMask.NameToLayer("terrain");
        m_collider = GetComponent<TerrainCollider>();
        if (m_collider == null)
        {
            m_collider = gameObject.AddComponent<TerrainCollider>();
        }
        m_collider.heightAt = GetGroundHeight;
        s_heightmaps.Add(this);
    }

    private void OnDestroy()
    {
        s_heightmaps.Remove(this);
    }

    internal static long VertexKey(int x, int z)
    {
        return ((long)x << 32) | (uint)z;
    }

    /// <summary>The untouched ground at vertex column x: the base height, or the slope and floor of the sea.</summary>
    internal float GetUntouchedHeight(int x)
    {
        return x >= m_coastX ? m_baseHeight : Mathf.Max(m_seaFloor, m_baseHeight - (m_coastX - x) * 0.25f);
    }

    internal float GetVertexHeight(int x, int z)
    {
        return GetUntouchedHeight(x) + (m_heightDelta.TryGetValue(VertexKey(x, z), out float delta) ? delta : 0f);
    }

    /// <summary>The ground height at world x, z.</summary>
    public float GetGroundHeight(float x, float z)
    {
        int x0 = Mathf.FloorToInt(x);
        int z0 = Mathf.FloorToInt(z);
        float fx = x - x0;
        float fz = z - z0;
        float h00 = GetVertexHeight(x0, z0);
        float h10 = GetVertexHeight(x0 + 1, z0);
        float h01 = GetVertexHeight(x0, z0 + 1);
        float h11 = GetVertexHeight(x0 + 1, z0 + 1);
        return Mathf.Lerp(Mathf.Lerp(h00, h10, fx), Mathf.Lerp(h01, h11, fx), fz);
    }

    public bool GetWorldHeight(Vector3 point, out float height)
    {
        height = GetGroundHeight(point.x, point.z);
        return true;
    }

    /// <summary>The heightmap under the point, or null.</summary>
    public static Heightmap FindHeightmap(Vector3 point)
    {
        foreach (Heightmap map in s_heightmaps)
        {
            if (map != null && map.gameObject.activeInHierarchy)
            {
                return map;
            }
        }
        return null;
    }

    /// <summary>Adds every heightmap that the disc around the point touches.</summary>
    public static void FindHeightmap(Vector3 point, float radius, List<Heightmap> heightmaps)
    {
        foreach (Heightmap map in s_heightmaps)
        {
            if (map != null && map.gameObject.activeInHierarchy && !heightmaps.Contains(map))
            {
                heightmaps.Add(map);
            }
        }
    }

    public static bool GetHeight(Vector3 point, out float height)
    {
        Heightmap map = FindHeightmap(point);
        if (map == null)
        {
            height = 0f;
            return false;
        }
        return map.GetWorldHeight(point, out height);
    }

    /// <summary>How much lava there is at the point (0..1); this world's ground holds none.</summary>
    public float GetLava(Vector3 point)
    {
        return 0f;
    }

    /// <summary>The paint of the vertex nearest the point: red dirt, green cultivated, blue paved.</summary>
    public Color GetPaintMask(Vector3 point)
    {
        long key = VertexKey(Mathf.FloorToInt(point.x + 0.5f), Mathf.FloorToInt(point.z + 0.5f));
        return m_paintMask.TryGetValue(key, out Color paint) ? paint : new Color(0f, 0f, 0f, 0f);
    }

    /// <summary>The terrain compiler that records the edits of this heightmap; made (with its ZNetView) on first use.</summary>
    public TerrainComp GetAndCreateTerrainCompiler()
    {
        TerrainComp compiler = GetComponent<TerrainComp>();
        if (compiler != null)
        {
            return compiler;
        }
        ZNetView view = GetComponent<ZNetView>();
        if (view == null)
        {
            bool saved = ZNetView.m_forceDisableInit;
            ZNetView.m_forceDisableInit = false;
            try
            {
                view = gameObject.AddComponent<ZNetView>();
            }
            finally
            {
                ZNetView.m_forceDisableInit = saved;
            }
            view.m_persistent = true;
            view.m_type = ZDO.ObjectType.Terrain;
            if (view.IsValid())
            {
                view.GetZDO().Persistent = true;
                view.GetZDO().Type = ZDO.ObjectType.Terrain;
            }
        }
        return gameObject.AddComponent<TerrainComp>();
    }

    internal void ApplyEdits(Dictionary<long, float> heightDelta, Dictionary<long, Color> paintMask)
    {
        m_heightDelta = new Dictionary<long, float>(heightDelta);
        m_paintMask = new Dictionary<long, Color>(paintMask);
    }
}

/// <summary>
/// The terrain compiler: keeps the record of every edit made to its heightmap and applies the
/// terrain operations. Heights are worked on the heightmap's 1 m vertices. An operation works at
/// its position raised by m_levelOffset (its working height):
/// level sets the ground to the working height; raise moves the ground toward the working height
/// plus m_raiseDelta, by at most m_raiseDelta (with a falloff toward the edge shaped by the power;
/// power 0: none); smooth settles the ground toward the working height when that lies within the
/// smooth radius of the ground there, otherwise evens it out toward the mean of each vertex's
/// neighbours, weighted by the same falloff; paint marks the vertices with the paint type.
/// </summary>
public class TerrainComp : MonoBehaviour
{
    private Heightmap m_hmap;
    private Dictionary<long, float> m_levelDelta = new Dictionary<long, float>();
    private Dictionary<long, Color> m_paintMask = new Dictionary<long, Color>();

    private void Awake()
    {
        m_hmap = GetComponent<Heightmap>();
        m_levelDelta = new Dictionary<long, float>(m_levelDelta);
        m_paintMask = new Dictionary<long, Color>(m_paintMask);
    }

    public static TerrainComp FindTerrainCompiler(Vector3 point)
    {
        Heightmap map = Heightmap.FindHeightmap(point);
        return map != null ? map.GetAndCreateTerrainCompiler() : null;
    }

    public void DoOperation(Vector3 pos, TerrainOp.Settings modifier)
    {
        InternalDoOperation(pos, modifier);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void InternalDoOperation(Vector3 pos, TerrainOp.Settings modifier)
    {
        if (m_hmap == null || modifier == null)
        {
            return;
        }
        Vector3 working = pos + Vector3.up * modifier.m_levelOffset;
        if (modifier.m_level)
        {
            LevelTerrain(working, modifier.m_levelRadius, modifier.m_square);
        }
        if (modifier.m_raise && modifier.m_raiseDelta != 0f)
        {
            RaiseTerrain(working, modifier.m_raiseRadius, modifier.m_raiseDelta, modifier.m_square, modifier.m_raisePower);
        }
        if (modifier.m_smooth)
        {
            SmoothTerrain(working, modifier.m_smoothRadius, modifier.m_square, modifier.m_smoothPower);
        }
        if (modifier.m_paintCleared)
        {
            PaintCleared(pos, modifier.m_paintRadius, modifier.m_paintType, modifier.m_paintHeightCheck);
        }
        ApplyToHeightmap();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LevelTerrain(Vector3 worldPos, float radius, bool square)
    {
        ForEachVertex(worldPos, radius, square, (x, z, distance) => SetHeight(x, z, worldPos.y));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RaiseTerrain(Vector3 worldPos, float radius, float delta, bool square, float power)
    {
        float target = worldPos.y + delta;
        float most = Mathf.Abs(delta);
        ForEachVertex(worldPos, radius, square, (x, z, distance) =>
        {
            float step = most * Falloff(distance, radius, power);
            float height = GetHeight(x, z);
            SetHeight(x, z, height + Mathf.Clamp(target - height, -step, step));
        });
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SmoothTerrain(Vector3 worldPos, float radius, bool square, float power)
    {
        float groundThere = GroundHeight(worldPos.x, worldPos.z);
        bool toWorkingHeight = Mathf.Abs(worldPos.y - groundThere) <= radius;
        // Read every target from the heights before this smooth.
        List<(int x, int z, float target, float weight)> changes = new List<(int, int, float, float)>();
        ForEachVertex(worldPos, radius, square, (x, z, distance) =>
        {
            float target = toWorkingHeight ? worldPos.y : NeighbourMean(x, z);
            changes.Add((x, z, target, Falloff(distance, radius, power)));
        });
        foreach ((int x, int z, float target, float weight) in changes)
        {
            float height = GetHeight(x, z);
            SetHeight(x, z, height + (target - height) * weight);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PaintCleared(Vector3 worldPos, float radius, TerrainModifier.PaintType paintType, bool heightCheck)
    {
        ForEachVertex(worldPos, radius, false, (x, z, distance) =>
        {
            if (heightCheck && GetHeight(x, z) > worldPos.y)
            {
                return;
            }
            long key = Heightmap.VertexKey(x, z);
            switch (paintType)
            {
                case TerrainModifier.PaintType.Dirt: m_paintMask[key] = new Color(1f, 0f, 0f, 1f); break;
                case TerrainModifier.PaintType.Cultivate: m_paintMask[key] = new Color(0f, 1f, 0f, 1f); break;
                case TerrainModifier.PaintType.Paved: m_paintMask[key] = new Color(0f, 0f, 1f, 1f); break;
                default: m_paintMask.Remove(key); break;
            }
        });
    }

    /// <summary>Hands the recorded edits to the heightmap, which the ground and its collider then show.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ApplyToHeightmap()
    {
        if (m_hmap != null)
        {
            m_hmap.ApplyEdits(m_levelDelta, m_paintMask);
        }
    }

    private float GetHeight(int x, int z)
    {
        return m_hmap.GetUntouchedHeight(x) + (m_levelDelta.TryGetValue(Heightmap.VertexKey(x, z), out float delta) ? delta : 0f);
    }

    private void SetHeight(int x, int z, float height)
    {
        m_levelDelta[Heightmap.VertexKey(x, z)] = height - m_hmap.GetUntouchedHeight(x);
    }

    private float GroundHeight(float x, float z)
    {
        int x0 = Mathf.FloorToInt(x);
        int z0 = Mathf.FloorToInt(z);
        float fx = x - x0;
        float fz = z - z0;
        return Mathf.Lerp(Mathf.Lerp(GetHeight(x0, z0), GetHeight(x0 + 1, z0), fx),
                          Mathf.Lerp(GetHeight(x0, z0 + 1), GetHeight(x0 + 1, z0 + 1), fx), fz);
    }

    private float NeighbourMean(int x, int z)
    {
        float sum = 0f;
        for (int dx = -1; dx <= 1; dx++)
        {
            for (int dz = -1; dz <= 1; dz++)
            {
                sum += GetHeight(x + dx, z + dz);
            }
        }
        return sum / 9f;
    }

    /// <summary>1 at the centre, falling to 0 at the edge as 1 - (d/r)^power; power 0 (or less): no falloff.</summary>
    private static float Falloff(float distance, float radius, float power)
    {
        if (power <= 0f || radius <= 0f)
        {
            return 1f;
        }
        return Mathf.Clamp01(1f - Mathf.Pow(Mathf.Clamp01(distance / radius), power));
    }

    private static void ForEachVertex(Vector3 centre, float radius, bool square, Action<int, int, float> action)
    {
        if (radius <= 0f)
        {
            return;
        }
        int minX = Mathf.FloorToInt(centre.x - radius);
        int maxX = Mathf.CeilToInt(centre.x + radius);
        int minZ = Mathf.FloorToInt(centre.z - radius);
        int maxZ = Mathf.CeilToInt(centre.z + radius);
        for (int x = minX; x <= maxX; x++)
        {
            for (int z = minZ; z <= maxZ; z++)
            {
                float dx = x - centre.x;
                float dz = z - centre.z;
                float distance = square ? Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dz)) : Mathf.Sqrt(dx * dx + dz * dz);
                if (distance <= radius)
                {
                    action(x, z, distance);
                }
            }
        }
    }
}

/// <summary>
/// A terrain operation: when it wakes it applies its settings to the ground at its position
/// (through the terrain compiler there), spawns its placement effects and removes itself.
/// </summary>
public class TerrainOp : MonoBehaviour
{
    [Serializable]
    public class Settings
    {
        public bool m_level;
        public float m_levelRadius = 2f;
        public float m_levelOffset;
        public bool m_raise;
        public float m_raiseRadius = 2f;
        public float m_raisePower;
        public float m_raiseDelta;
        public bool m_smooth;
        public float m_smoothRadius = 2f;
        public float m_smoothPower = 3f;
        public bool m_paintCleared = true;
        public bool m_paintHeightCheck;
        public TerrainModifier.PaintType m_paintType = TerrainModifier.PaintType.Dirt;
        public float m_paintRadius = 2f;
        public bool m_square = true;
        public bool m_rotation;

        public Settings()
        {
        }
    }

    public static bool m_forceDisableTerrainOps;

    public Settings m_settings = new Settings();
    public EffectList m_onPlacedEffect = new EffectList();
    public GameObject m_spawnOnPlaced;

    private void Awake()
    {
        if (m_forceDisableTerrainOps)
        {
            return;
        }
        Vector3 pos = transform.position;
        TerrainComp compiler = TerrainComp.FindTerrainCompiler(pos);
        if (compiler != null)
        {
            compiler.DoOperation(pos, m_settings);
        }
        if (m_onPlacedEffect != null)
        {
            m_onPlacedEffect.Create(pos, Quaternion.identity);
        }
        if (m_spawnOnPlaced != null)
        {
            Object.Instantiate(m_spawnOnPlaced, pos, Quaternion.identity);
        }
        Object.Destroy(gameObject);
    }
}

/// <summary>A terrain edit carried by an object (a placed piece that shapes the ground under it).</summary>
public class TerrainModifier : MonoBehaviour
{
    public enum PaintType
    {
        Dirt,
        Cultivate,
        Paved
    }
}
