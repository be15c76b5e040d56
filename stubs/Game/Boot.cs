// Stand-in for the game (not the real game): the boot (world, ship, prefabs, network, round) and the 60 fps loop reading the console.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Threading;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public static class Game
{
    private static Transform _ship, _magnet, _prefabs;
    private static BoxCollider _shipBounds;
    private static AllItemsList _items;
    private static GameObject _cruiser;
    private static uint _hash = 2000;

    public static void Run(bool host, string address, int port)
    {
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        Box("Ground", null, new Vector3(0f, -5f, 0f), new Vector3(1000f, 10f, 1000f), 8);
        _ship = new GameObject("HangarShip").transform;
        Box("ShipFloor", _ship, new Vector3(0f, -0.25f, -6f), new Vector3(6f, 0.5f, 14f), 8);
        Box("ShipWallLeft", _ship, new Vector3(-3.25f, 1.5f, -6f), new Vector3(0.5f, 3f, 14f), 8);
        Box("ShipWallRight", _ship, new Vector3(3.25f, 1.5f, -6f), new Vector3(0.5f, 3f, 14f), 8);
        Box("ShipWallFront", _ship, new Vector3(0f, 1.5f, 1.25f), new Vector3(7f, 3f, 0.5f), 8);
        _shipBounds = Box("ShipInnerRoomBounds", _ship, new Vector3(0f, 1.5f, -6f), new Vector3(6f, 3f, 14f), 2);
        _shipBounds.isTrigger = true;
        _magnet = Part("MagnetPoint", _ship, new Vector3(0f, 3f, -17f)).transform;
        _magnet.localRotation = Quaternion.Euler(0f, 180f, 0f);
        new GameObject("RoundManager").AddComponent<RoundManager>();
        new GameObject("HUDManager").AddComponent<HUDManager>();
        new GameObject("TimeOfDay").AddComponent<TimeOfDay>();

        var nm = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        nm.ConnectAddress = address;
        nm.ConnectPort = port;
        _prefabs = new GameObject("GamePrefabs") { hideFlags = HideFlags.HideAndDontSave }.transform;
        _prefabs.gameObject.SetActive(false);
        nm.AddNetworkPrefab(_cruiser = CruiserPrefab.Build(_prefabs));
        _items = ScriptableObject.CreateInstance<AllItemsList>();
        Scrap("EnginePart", "V-type engine", true, 1.16f, new Vector3(0.8f, 0.6f, 0.6f), 30);
        Scrap("Cog", "Cog", false, 1.05f, new Vector3(0.4f, 0.1f, 0.4f), 20);
        Scrap("Bolt", "Bolt", false, 1.02f, new Vector3(0.1f, 0.3f, 0.1f), 10);
        Scrap("Vase", "Vase", true, 1.1f, new Vector3(0.4f, 0.8f, 0.4f), 40);
        Enemy<ForestGiantAI>("ForestGiant", 2.5f);
        Enemy<GiantKiwiAI>("GiantKiwi", 1.5f);
        Enemy<CrawlerAI>("Crawler", 1.2f);
        new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
        EngineLoop.Frame();

        if (host)
        {
            if (!nm.StartHost()) { Console.WriteLine("?? could not host"); return; }
            PlayerSync.Register(nm);
            StartRound();
            StartOfRound r = StartOfRound.Instance;
            r.ClientPlayerList[0] = 0;
            r.localPlayerController = GameNetworkManager.Instance.localPlayerController = r.allPlayerScripts[0];
            r.localPlayerController.isPlayerControlled = true;
        }
        else
        {
            nm.OnClientConnectedCallback += _ => { if (StartOfRound.Instance == null) StartRound(); };
            if (!nm.StartClient()) { Console.WriteLine("?? could not join the host"); return; }
            PlayerSync.Register(nm);
        }

        var lines = new ConcurrentQueue<string>();
        new Thread(() =>
        {
            string l;
            while ((l = Console.In.ReadLine()) != null) lines.Enqueue(l);
            lines.Enqueue(null);
        }) { IsBackground = true }.Start();
        bool ready = false;
        var clock = Stopwatch.StartNew();
        for (long frames = 1; !GameConsole.Quit; frames++)
        {
            StartOfRound r = StartOfRound.Instance;
            if (!ready && r != null && r.started && r.localPlayerController != null)
            {
                ready = true;
                Console.WriteLine($"READY slot {r.localPlayerController.playerClientId}");
            }
            else if (!ready && (clock.Elapsed.TotalSeconds > 15 || !nm.IsListening))
            {
                Console.WriteLine("?? could not join the host");
                break;
            }
            while (ready && GameConsole.HoldFrames <= 0 && !GameConsole.Quit && lines.TryDequeue(out string line))
                if (line == null) GameConsole.Quit = true;
                else GameConsole.Handle(line);
            if (GameConsole.Quit) break;
            if (GameConsole.HoldFrames > 0) GameConsole.HoldFrames--;
            EngineLoop.Frame();
            double ahead = frames / 60.0 - clock.Elapsed.TotalSeconds;
            if (ahead > 0) Thread.Sleep(TimeSpan.FromSeconds(ahead));
            else if (ahead < -0.5) frames = (long)(clock.Elapsed.TotalSeconds * 60);
        }
        nm.Shutdown();
    }

    private static void StartRound()
    {
        new GameObject("StartOfRound").AddComponent<StartOfRound>();
        new GameObject("Terminal").AddComponent<Terminal>().buyableVehicles =
            new[] { new BuyableVehicle { vehicleDisplayName = "Cruiser", vehiclePrefab = _cruiser, creditsWorth = 370 } };
    }

    internal static void SetUpRound(StartOfRound r)
    {
        r.elevatorTransform = _ship;
        r.magnetPoint = _magnet;
        r.shipBounds = _shipBounds;
        r.allItemsList = _items;
        r.allPlayerScripts = new PlayerControllerB[4];
        for (int i = 0; i < 4; i++)
        {
            var go = new GameObject("Player" + i) { layer = 3 };
            go.transform.position = new Vector3(-1.5f + i, 0f, -8f);
            PlayerControllerB p = r.allPlayerScripts[i] = go.AddComponent<PlayerControllerB>();
            p.playerClientId = (ulong)i;
            p.gameplayCamera = Part("PlayerCamera", go.transform, new Vector3(0f, 1.6f, 0f)).AddComponent<Camera>();
            p.serverItemHolder = Part("ItemHolder", go.transform, new Vector3(0.2f, 1.2f, 0.5f)).transform;
            p.playerBodyAnimator = go.AddComponent<Animator>();
            p.quickMenuManager = go.AddComponent<QuickMenuManager>();
        }
    }

    private static GameObject Part(string name, Transform parent, Vector3 local, int layer = 0)
    {
        var go = new GameObject(name) { layer = layer };
        go.transform.SetParent(parent, false);
        go.transform.localPosition = local;
        return go;
    }

    internal static BoxCollider Box(string name, Transform parent, Vector3 pos, Vector3 size, int layer, float yaw = 0f)
    {
        GameObject go = Part(name, parent, pos, layer);
        go.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
        var b = go.AddComponent<BoxCollider>();
        b.size = size;
        return b;
    }

    private static GameObject NetPrefab(string name, int layer, Vector3 size)
    {
        GameObject go = Part(name, _prefabs, Vector3.zero, layer);
        var no = go.AddComponent<NetworkObject>();
        typeof(NetworkObject).GetField("GlobalObjectIdHash", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(no, ++_hash);
        var box = go.AddComponent<BoxCollider>();
        box.size = size;
        box.center = new Vector3(0f, size.y / 2f, 0f);
        NetworkManager.Singleton.AddNetworkPrefab(go);
        return go;
    }

    private static void Scrap(string name, string itemName, bool twoHanded, float weight, Vector3 size, int value)
    {
        GameObject go = NetPrefab(name, 6, size);
        go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name };
        var scan = Part("ScanNode", go.transform, new Vector3(0f, size.y / 2f, 0f), 22).AddComponent<ScanNodeProperties>();
        scan.headerText = itemName;
        scan.subText = $"Value: ${value}";
        scan.scrapValue = value;
        Item item = ScriptableObject.CreateInstance<Item>();
        item.name = item.itemName = itemName;
        item.spawnPrefab = go;
        item.twoHanded = item.twoHandedAnimation = twoHanded;
        item.weight = weight;
        // Minimum and maximum are equal, so every item of this kind is worth exactly value, where
        // the game rolls scrap values at random within the range.
        item.minValue = item.maxValue = value;
        _items.itemsList.Add(item);
        var prop = go.AddComponent<PhysicsProp>();
        prop.itemProperties = item;
        prop.scrapValue = value;
        prop.mainObjectRenderer = go.AddComponent<MeshRenderer>();
    }

    private static void Enemy<T>(string name, float eye) where T : EnemyAI
    {
        T ai = NetPrefab(name, 19, new Vector3(1f, eye + 0.5f, 1f)).AddComponent<T>();
        ai.enemyType = ScriptableObject.CreateInstance<EnemyType>();
        ai.enemyType.name = ai.enemyType.enemyName = name;
        ai.eye = Part("Eye", ai.transform, new Vector3(0f, eye, 0f)).transform;
    }
}
