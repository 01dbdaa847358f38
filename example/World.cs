using UnityEngine;

namespace SteadyFrame.Example
{
    // The stand-in game world the modules patch, made after the plug-ins have started, as the game
    // loads a world after its main menu. Each area adds the objects its jobs need.
    public static class World
    {
        public static void Setup()
        {
            // Transitions: the network as host with its routed calls, the game, the HUD and the local player.
            new GameObject("_NetworkRoot").AddComponent<ZNet>();
            ZRoutedRpc.instance = new ZRoutedRpc(true);
            new GameObject("_GameMain").AddComponent<Game>();
            new GameObject("Hud").AddComponent<Hud>();
            var player = new GameObject("Player");
            player.AddComponent<Rigidbody>();
            player.AddComponent<Player>();
            Grass();
            Housekeeping();
            Streaming();
        }

        // Object streaming: the zones and the world's objects (rocks, trees seen from afar, a wall,
        // a portal and a crypt whose rooms are placed when it appears), which the scene creates
        // around the player and removes when they leave the area. Prefabs sit under an inactive
        // holder.
        private static void Streaming()
        {
            new GameObject("_ZoneSystem").AddComponent<ZoneSystem>();
            var man = new ZDOMan(1L);
            // The game gives the host's routed calls the session's id too.
            ZRoutedRpc.instance.SetUID(ZDOMan.GetSessionID());
            var scene = new GameObject("_ZNetScene").AddComponent<ZNetScene>();
            var prefabs = new GameObject("_NetPrefabs");
            prefabs.SetActive(false);
            GameObject Prefab(string name, params System.Type[] parts)
            {
                var prefab = new GameObject(name, parts);
                prefab.AddComponent<ZNetView>();
                prefab.transform.SetParent(prefabs.transform, false);
                scene.m_namedPrefabs[name.GetHashCode()] = prefab;
                return prefab;
            }
            Game.instance.PortalPrefabHash.Add(Prefab("portal_wood", typeof(Piece), typeof(TeleportWorld)).name.GetHashCode());
            Prefab("rock");
            Prefab("tree");
            Prefab("wood_wall", typeof(Piece));
            var crypt = Prefab("crypt", typeof(DungeonGenerator)).GetComponent<DungeonGenerator>();
            foreach (var name in new[] { "crypt_corridor", "crypt_hall", "crypt_tomb" })
            {
                var room = new GameObject(name, typeof(Room));
                room.transform.SetParent(prefabs.transform, false);
                for (int i = 0; i < 3; i++)
                    new GameObject(name + "_piece" + i).transform.SetParent(room.transform, false);
                crypt.m_availableRooms.Add(room.GetComponent<Room>());
            }
            ZDO Place(string prefab, Vector3 at, ZDO.ObjectType type = ZDO.ObjectType.Default, bool distant = false)
            {
                var zdo = man.CreateNewZDO(at, prefab.GetHashCode());
                zdo.Type = type;
                zdo.Distant = distant;
                zdo.Persistent = true;
                return zdo;
            }
            var random = new System.Random(1);
            for (int i = 0; i < 300; i++)
                Place(i % 3 == 0 ? "tree" : "rock", new Vector3(random.Next(-400, 400), 0f, random.Next(-400, 400)), distant: i % 3 == 0);
            Place("wood_wall", new Vector3(12f, 0f, 20f), ZDO.ObjectType.Solid);
            // The portal near the player leads to one far away, whose destination it warms.
            Place("portal_wood", new Vector3(-20f, 0f, 20f), ZDO.ObjectType.Solid).SetConnection(ZDOExtraData.ConnectionType.Portal,
                Place("portal_wood", new Vector3(2000f, 0f, -2000f), ZDO.ObjectType.Solid).m_uid);
            Place("crypt", new Vector3(70f, 0f, 10f));
        }

        // Housekeeping and structures: a tar pit, an arrow in flight, a mist area with its
        // mist, and a floor on the ground.
        private static void Housekeeping()
        {
            new GameObject("tar pit", typeof(LiquidVolume));
            new GameObject("arrow", typeof(Projectile)).GetComponent<Projectile>().m_vel = new Vector3(0f, 0f, 30f);
            new GameObject("mist area", typeof(Mister));
            new GameObject("mist", typeof(ParticleMist));
            var floor = new GameObject("floor", typeof(Collider), typeof(WearNTear)).GetComponent<WearNTear>();
            floor.m_below.Add(new GameObject("ground", typeof(Collider)).GetComponent<Collider>());
        }

        // The grass: the clutter system with one grass kind, built around the main camera on the
        // zones' ground, and MonoUpdaters, whose pass draws the patches each frame.
        private static void Grass()
        {
            if (Camera.main == null)
                new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<Camera>();
            var prefab = new GameObject("instanced_grass");
            prefab.SetActive(false);
            var renderer = prefab.AddComponent<InstanceRenderer>();
            renderer.m_mesh = new Mesh();
            renderer.m_material = new Material(Shader.Find("Custom/Grass"));
            var game = new GameObject("_ClutterSystem");
            var clutter = game.AddComponent<ClutterSystem>();
            clutter.m_waterLevel = 0f;
            clutter.m_clutter.Add(new ClutterSystem.Clutter
            {
                m_name = "grass", m_biome = Heightmap.Biome.Meadows, m_instanced = true, m_prefab = prefab, m_amount = 40,
            });
            game.AddComponent<MonoUpdaters>();
        }
    }
}
