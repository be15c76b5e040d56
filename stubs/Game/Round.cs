// Stand-in for the game (not the real game): the round, the ship's loot save, the terminal, the HUD, time, weather and enemies.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using static System.Runtime.CompilerServices.MethodImplOptions;

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public PlayerControllerB localPlayerController;
    public string currentSaveFileName = "LCSaveFile1";

    private void Awake() => Instance = this;

    [MethodImpl(NoInlining)] public void Start() { }

    [MethodImpl(NoInlining)]
    public void SaveGame()
    {
        StartOfRound r = StartOfRound.Instance;
        if (r == null || !NetworkManager.Singleton.IsServer) return;
        var loot = FindObjectsOfType<GrabbableObject>().Where(g => g.isInShipRoom && !g.isHeld && !g.isHeldByEnemy
            && r.allItemsList.itemsList.Contains(g.itemProperties)).ToArray();
        ES3.Save("shipGrabbableItemIDs", loot.Select(g => r.allItemsList.itemsList.IndexOf(g.itemProperties)).ToArray(), currentSaveFileName);
        ES3.Save("shipGrabbableItemPos", loot.Select(g => r.elevatorTransform.InverseTransformPoint(g.transform.position)).ToArray(), currentSaveFileName);
        Console.WriteLine("SAVED");
    }
}

public class StartOfRound : MonoBehaviour
{
    public static StartOfRound Instance;
    public PlayerControllerB localPlayerController;
    public PlayerControllerB[] allPlayerScripts;
    public Dictionary<ulong, int> ClientPlayerList = new();
    public Transform elevatorTransform, magnetPoint;
    public BoxCollider shipBounds;
    public bool isObjectAttachedToMagnet, inShipPhase = true;
    public VehicleController attachedVehicle;
    public int collidersAndRoomMaskAndDefault = 2305;
    public AllItemsList allItemsList;
    internal bool started;

    [MethodImpl(NoInlining)]
    public void Awake()
    {
        Instance = this;
        Game.SetUpRound(this);
    }

    [MethodImpl(NoInlining)]
    public void Start()
    {
        if (NetworkManager.Singleton.IsServer) LoadShipGrabbableItems();
        started = true;
    }

    [MethodImpl(NoInlining)] public void OnEnable() { }
    [MethodImpl(NoInlining)] public void OnDisable() { }
    [MethodImpl(NoInlining)] public void OnDestroy() { if (Instance == this) Instance = null; }

    [MethodImpl(NoInlining)]
    public void LoadShipGrabbableItems()
    {
        string file = GameNetworkManager.Instance.currentSaveFileName;
        int[] ids = ES3.Load("shipGrabbableItemIDs", file, new int[0]);
        Vector3[] pos = ES3.Load("shipGrabbableItemPos", file, new Vector3[0]);
        for (int i = 0; i < ids.Length && i < pos.Length; i++)
        {
            Item item = ids[i] >= 0 && ids[i] < allItemsList.itemsList.Count ? allItemsList.itemsList[ids[i]] : null;
            if (item == null) { Console.Error.WriteLine($"Game: no item {ids[i]} for the saved ship loot"); continue; }
            var g = Instantiate(item.spawnPrefab, elevatorTransform.TransformPoint(pos[i]), Quaternion.Euler(item.restingRotation), elevatorTransform)
                .GetComponent<GrabbableObject>();
            g.isInShipRoom = g.isInElevator = g.hasHitGround = g.reachedFloorTarget = true;
            g.targetFloorPosition = pos[i];
            g.NetworkObject.Spawn();
        }
    }
}

public static class ES3
{
    private sealed class Vec : JsonConverter<Vector3>
    {
        public override Vector3 Read(ref Utf8JsonReader r, Type t, JsonSerializerOptions o)
        {
            float[] a = JsonSerializer.Deserialize<float[]>(ref r);
            return new Vector3(a[0], a[1], a[2]);
        }
        public override void Write(Utf8JsonWriter w, Vector3 v, JsonSerializerOptions o) => JsonSerializer.Serialize(w, new[] { v.x, v.y, v.z });
    }

    private static readonly JsonSerializerOptions Options = new() { Converters = { new Vec() } };

    /// <summary>
    /// The file name is used as a path relative to the process's working directory and holds plain
    /// JSON, whereas the real ES3 puts a relative path under Unity's persistent data folder.
    /// </summary>
    private static Dictionary<string, JsonNode> Read(string file) =>
        File.Exists(file) ? JsonSerializer.Deserialize<Dictionary<string, JsonNode>>(File.ReadAllText(file)) : new();

    public static void Save<T>(string key, T value, string filePath)
    {
        var keys = Read(filePath);
        keys[key] = JsonSerializer.SerializeToNode(value, Options);
        File.WriteAllText(filePath, JsonSerializer.Serialize(keys));
    }

    public static T Load<T>(string key, string filePath, T defaultValue) =>
        Read(filePath).TryGetValue(key, out JsonNode n) && n != null ? n.Deserialize<T>(Options) : defaultValue;
}

[Serializable]
public class BuyableVehicle
{
    public string vehicleDisplayName;
    public GameObject vehiclePrefab;
    public int creditsWorth;
}

public class Terminal : MonoBehaviour
{
    public int groupCredits = 60;
    public BuyableVehicle[] buyableVehicles = new BuyableVehicle[0];

    [MethodImpl(NoInlining)] public void Start() { }

    /// <summary>
    /// The vehicle is spawned at once near a fixed point, and its price is taken from groupCredits
    /// locally, whereas the game's terminal has a bought vehicle delivered by the dropship.
    /// </summary>
    internal string BuyVehicle(string name)
    {
        BuyableVehicle v = buyableVehicles.FirstOrDefault(b => b != null && b.vehiclePrefab != null
            && string.Equals(b.vehicleDisplayName, name, StringComparison.OrdinalIgnoreCase));
        if (v == null) return $"?? no vehicle {name} for sale";
        if (groupCredits < v.creditsWorth) return $"TERMINAL: not enough credits (have {groupCredits}, need {v.creditsWorth})";
        groupCredits -= v.creditsWorth;
        Transform root = v.vehiclePrefab.transform;
        var at = new Vector3(0f, 0f, -24f);
        foreach (WheelCollider w in root.GetComponentsInChildren<WheelCollider>(true))
            if (w.enabled)
                at.y = Mathf.Max(at.y, root.position.y - w.transform.position.y
                                       + (w.suspensionDistance * w.suspensionSpring.targetPosition + w.radius) * Mathf.Abs(w.transform.lossyScale.y));
        while (FindObjectsOfType<VehicleController>().Any(o => Vector3.Distance(o.transform.position, at) < 5f)) at.x += 6f;
        Instantiate(v.vehiclePrefab, at, Quaternion.identity).GetComponent<NetworkObject>().Spawn();
        return $"TERMINAL: bought {v.vehicleDisplayName} for {v.creditsWorth} credits, {groupCredits} left";
    }
}

public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance;
    private void Awake() => Instance = this;

    /// <summary>
    /// Only prints the header and body. isWarning, useSave and prefsKey have no effect here,
    /// whereas the game shows the tip on the HUD.
    /// </summary>
    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1") =>
        Console.WriteLine($"TIP: {headerText}: {bodyText}");
}

public enum LevelWeatherType { None = -1, DustClouds, Rainy, Stormy, Foggy, Flooded, Eclipsed }

public class TimeOfDay : MonoBehaviour
{
    public static TimeOfDay Instance;
    public float normalizedTimeOfDay = 0.4f;
    public LevelWeatherType currentLevelWeather = LevelWeatherType.None;
    private void Awake() => Instance = this;
}

public class RoundManager : MonoBehaviour
{
    public static RoundManager Instance;
    public List<EnemyAI> SpawnedEnemies = new();
    private void Awake() => Instance = this;

    public void PlayAudibleNoise(Vector3 noisePosition, float noiseRange = 10f, float noiseLoudness = 0.5f, int timesPlayedInSameSpot = 0,
        bool noiseIsInsideClosedShip = false, int noiseID = 0) => Console.WriteLine($"NOISE: range {noiseRange:F2} at {noisePosition}");
}

public class EnemyType : ScriptableObject
{
    public string enemyName;
    public bool canBeStunned = true;
}

public class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public bool isEnemyDead;
    public float stunNormalizedTimer;
    public Transform eye;

    public override void OnNetworkSpawn() => RoundManager.Instance.SpawnedEnemies.Add(this);
    public override void OnNetworkDespawn() => RoundManager.Instance.SpawnedEnemies.Remove(this);
    public virtual void Update() => stunNormalizedTimer = Mathf.Max(0f, stunNormalizedTimer - Time.deltaTime);

    public void SetEnemyStunned(bool setToStunned, float setToStunTime = 1f, PlayerControllerB setStunnedByPlayer = null)
    {
        stunNormalizedTimer = setToStunned ? setToStunTime : 0f;
        if (setToStunned) Console.WriteLine($"STUNNED {enemyType.enemyName} for {setToStunTime:F2}");
    }
}

public class ForestGiantAI : EnemyAI { }
public class GiantKiwiAI : EnemyAI { }
public class CrawlerAI : EnemyAI { }
