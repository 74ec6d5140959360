// Stand-in for the game's world start-up and shut-down (global namespace): the one place where the host
// and the tests build the same world. Create makes a flat ground at y 30 with the sea at y 28 (the ground
// goes down into it west of x -150, 1 m per 4 m, to a floor at y 18), the
// network, scene (with every prefab), zone, object database, session, chat, HUD and camera objects;
// SpawnLocalPlayer puts the local player in it; Place puts a served prefab on the ground; End closes the
// session (Game.OnDestroy) and clears the engine.
using System;
using UnityEngine;
using Object = UnityEngine.Object;

public static class GameWorld
{
    public const float GroundHeight = 30f;
    public const float WaterLevel = 28f;
    public const float CoastX = -150f;

    private static GameObject s_session;

    public static void Create()
    {
        Character.ClearAll();
        Player.ClearAll();

        GameObject ground = new GameObject("Heightmap");
        ground.layer = LayerMask.NameToLayer("terrain");
        Heightmap heightmap = ground.AddComponent<Heightmap>();
        heightmap.m_baseHeight = GroundHeight;
        heightmap.m_coastX = CoastX;

        GameObject net = new GameObject("_NetSystems");
        net.AddComponent<ZNet>();
        net.AddComponent<ZNetScene>();

        GameObject world = new GameObject("_WorldSystems");
        world.AddComponent<ZoneSystem>().m_waterLevel = WaterLevel;
        world.AddComponent<ObjectDB>();
        world.AddComponent<AudioMan>();
        world.AddComponent<RandEventSystem>();

        s_session = new GameObject("_GameMain");
        s_session.AddComponent<Game>();

        GameObject gui = new GameObject("_GameGUI");
        gui.AddComponent<Chat>();
        gui.AddComponent<Hud>();
        gui.AddComponent<EnemyHud>();
        gui.AddComponent<TextViewer>();
        gui.AddComponent<TextInput>();

        new GameObject("_GameCamera").AddComponent<GameCamera>();

        Prefabs.Register(ZNetScene.instance);
    }

    /// <summary>Creates the local player at the spot (on the ground), as the game does when the player spawns.</summary>
    public static Player SpawnLocalPlayer(Vector3 position)
    {
        GameObject prefab = ZNetScene.instance.GetPrefab("Player");
        GameObject go = Object.Instantiate(prefab, OnGround(position), Quaternion.identity);
        Player player = go.GetComponent<Player>();
        PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
        player.SetPlayerID(profile != null ? profile.GetPlayerID() : 1L, profile != null ? profile.GetName() : "Player");
        Player.m_localPlayer = player;
        player.OnSpawned(false);
        return player;
    }

    /// <summary>Puts a copy of a served prefab (a creature, "Tree", "Rock") on the ground at the spot.</summary>
    public static GameObject Place(string prefabName, Vector3 position)
    {
        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
        if (prefab == null)
        {
            throw new ArgumentException("no prefab named " + prefabName);
        }
        Vector3 at = OnGround(position);
        Quaternion facing = Quaternion.identity;
        Player player = Player.m_localPlayer;
        if (player != null)
        {
            Vector3 toPlayer = player.transform.position - at;
            toPlayer.y = 0f;
            if (toPlayer.sqrMagnitude > 0.01f)
            {
                facing = Quaternion.LookRotation(toPlayer.normalized);
            }
        }
        return Object.Instantiate(prefab, at, facing);
    }

    /// <summary>Closes the session (Game.OnDestroy runs) and clears every object of the engine.</summary>
    public static void End()
    {
        if (s_session != null)
        {
            Object.DestroyImmediate(s_session);
        }
        s_session = null;
        EngineLoop.Reset();
        Character.ClearAll();
        Player.ClearAll();
    }

    private static Vector3 OnGround(Vector3 position)
    {
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(position, out float ground))
        {
            position.y = ground;
        }
        return position;
    }
}
