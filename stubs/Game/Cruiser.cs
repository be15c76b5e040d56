// Stand-in for the game's vehicle (not the real game): the Cruiser prefab built in code, its interact triggers and its physics region.
using System;
using System.Reflection;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering.HighDefinition;

[Serializable]
public class InteractEvent : UnityEvent<PlayerControllerB> { }

public class InteractTrigger : NetworkBehaviour
{
    public string hoverTip = "Use : [E]", disabledHoverTip = "";
    public bool interactable = true, oneHandedItemAllowed = true, twoHandedItemAllowed, holdInteraction, interactCooldown = true;
    public float cooldownTime = 1f;
    public bool specialCharacterAnimation, stopAnimationManually, lockPlayerPosition, clampLooking, setVehicleAnimation, hidePlayerItem, isLadder;
    public Transform playerPositionNode, overridePlayerParent;
    public InteractEvent onInteract = new(), onInteractEarly = new(), onInteractEarlyOtherClients = new(), onStopInteract = new(), onCancelAnimation = new();
    private float cooldownUntil;

    public bool TryInteract(PlayerControllerB player)
    {
        // holdInteraction is never read, so the trigger fires at once, while the game makes a hold
        // trigger wait until it has been held for its set time.
        if (player == null || !interactable || Time.time < cooldownUntil
            || (specialCharacterAnimation && player.inSpecialInteractAnimation)) return false;
        if (interactCooldown) cooldownUntil = Time.time + cooldownTime;
        onInteractEarly.Invoke(player);
        if (specialCharacterAnimation)
        {
            player.currentTriggerInAnimationWith = this;
            player.inSpecialInteractAnimation = true;
            if (playerPositionNode != null) player.transform.SetPositionAndRotation(playerPositionNode.position, playerPositionNode.rotation);
        }
        onInteract.Invoke(player);
        return true;
    }
}

public class PlayerPhysicsRegion : MonoBehaviour
{
    public Transform physicsTransform;
    public Collider physicsCollider, itemDropCollider;
}

public static class CruiserPrefab
{
    private static GameObject Part(string name, Transform parent, float x, float y, float z)
    {
        var g = new GameObject(name) { layer = 30 };
        g.transform.SetParent(parent, false);
        g.transform.localPosition = new Vector3(x, y, z);
        return g;
    }

    private static BoxCollider Box(GameObject g, float sx, float sy, float sz, bool trigger = true, Vector3 center = default)
    {
        var b = g.AddComponent<BoxCollider>();
        b.center = center;
        b.size = new Vector3(sx, sy, sz);
        b.isTrigger = trigger;
        return b;
    }

    private static MeshRenderer Render(string name, Transform parent, Mesh mesh, int materials, float x = 0f, float y = 0f, float z = 0f)
    {
        GameObject g = Part(name, parent, x, y, z);
        g.AddComponent<MeshFilter>().sharedMesh = mesh;
        var r = g.AddComponent<MeshRenderer>();
        r.sharedMaterials = new Material[materials];
        for (int i = 0; i < materials; i++) r.sharedMaterials[i] = new Material { name = name + i };
        return r;
    }

    private static GameObject Lamps(string name, Transform parent, float y, float z, float intensity, float range, params float[] xs)
    {
        GameObject c = Part(name, parent, 0f, y, z);
        foreach (float x in xs)
        {
            GameObject g = Part(name + x, c.transform, x, 0f, 0f);
            Light l = g.AddComponent<Light>();
            HDAdditionalLightData hd = g.AddComponent<HDAdditionalLightData>();
            l.intensity = hd.intensity = intensity;
            l.range = hd.range = range;
        }
        return c;
    }

    private static InteractTrigger Trigger(string name, Transform parent, float x, float y, float z, string tip, bool seat)
    {
        GameObject g = Part(name, parent, x, y, z);
        Box(g, 0.8f, 1f, 0.8f);
        var t = g.AddComponent<InteractTrigger>();
        t.hoverTip = tip;
        if (!seat) return t;
        t.specialCharacterAnimation = t.setVehicleAnimation = t.lockPlayerPosition = t.hidePlayerItem = true;
        t.playerPositionNode = Part(name + "Node", g.transform, 0f, -0.4f, 0f).transform;
        return t;
    }

    private static WheelCollider Wheel(string name, Transform parent, float x, float y, float z, float radius)
    {
        var w = Part(name, parent, x, y, z).AddComponent<WheelCollider>();
        w.radius = radius;
        w.suspensionDistance = 0.3f;
        w.suspensionSpring = new JointSpring { spring = 35000f, targetPosition = 0.5f };
        return w;
    }

    public static GameObject Build(Transform holder)
    {
        var go = new GameObject("CompanyCruiser") { layer = 30 };
        Transform root = go.transform;
        root.SetParent(holder, false);
        var rb = go.AddComponent<Rigidbody>();
        rb.mass = 1000f;
        var no = go.AddComponent<NetworkObject>();
        typeof(NetworkObject).GetField("GlobalObjectIdHash", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(no, 1000u);
        var mat = new PhysicMaterial { name = "CruiserPhysics" };
        Box(go, 2.4f, 1f, 5.8f, false, new Vector3(0f, 0.9f, 0.1f)).sharedMaterial = mat;
        Box(go, 2.3f, 0.9f, 2.4f, false, new Vector3(0f, 1.75f, 0.5f)).sharedMaterial = mat;
        var vc = go.AddComponent<VehicleController>();
        vc.mainRigidbody = rb;

        Transform meshes = Part("Meshes", root, 0f, 0f, 0f).transform;
        var body = new Mesh { name = "CruiserBody", bounds = new Bounds(new Vector3(0f, 1.2f, 0.1f), new Vector3(2.5f, 2f, 6f)) };
        vc.mainBodyMesh = Render("BodyMesh", meshes, body, 3);
        vc.lod1Mesh = Render("BodyLOD1", meshes, body, 1);
        vc.lod2Mesh = Render("BodyLOD2", meshes, body, 1);
        vc.destroyedTruckMesh = Render("DestroyedMesh", meshes, body, 1).gameObject;
        vc.destroyedTruckMesh.SetActive(false);
        vc.windshieldBrokenMat = new Material { name = "WindshieldBroken" };
        meshes.gameObject.AddComponent<LODGroup>().SetLODs(new[] { new LOD(0.4f, new Renderer[] { vc.mainBodyMesh }), new LOD(0.15f, new Renderer[] { vc.lod1Mesh }), new LOD(0.03f, new Renderer[] { vc.lod2Mesh }) });
        var tire = new Mesh { name = "Tire" };
        string[] tires = { "leftWheelMesh", "rightWheelMesh", "backLeftWheelMesh", "backRightWheelMesh" };
        var cols = new WheelCollider[4];
        for (int i = 0; i < 4; i++)
        {
            float x = i % 2 == 0 ? -1.1f : 1.1f, z = i < 2 ? 1.9f : -1.9f;
            string n = (i < 2 ? "Front" : "Back") + (i % 2 == 0 ? "Left" : "Right");
            cols[i] = Wheel(n + "Wheel", root, x, 0.5f, z, 0.5f);
            typeof(VehicleController).GetField(tires[i], BindingFlags.Instance | BindingFlags.NonPublic).SetValue(vc, Render(n + "Tire", meshes, tire, 1, x, 0.5f, z));
        }
        (vc.FrontLeftWheel, vc.FrontRightWheel, vc.BackLeftWheel, vc.BackRightWheel) = (cols[0], cols[1], cols[2], cols[3]);
        vc.otherWheels = new[] { Wheel("BellyWheelFront", root, 0f, 0.6f, 1f, 0.3f), Wheel("BellyWheelBack", root, 0f, 0.6f, -1f, 0.3f) };
        vc.boundsCollider = Box(Part("BoundsCollider", root, 0f, 1.2f, 0.1f), 2.5f, 2f, 6f);

        Transform triggers = Part("Triggers", root, 0f, 0f, 0f).transform;
        vc.driverSeatTrigger = Trigger("DriverSeatTrigger", triggers, -0.55f, 1.3f, 0.6f, "Drive : [E]", true);
        vc.passengerSeatTrigger = Trigger("PassengerSeatTrigger", triggers, 0.55f, 1.3f, 0.6f, "Sit : [E]", true);
        Trigger("BackDoorTrigger", triggers, 0f, 1.2f, -2.9f, "Open : [E]", false);
        vc.driverSideExitPoints = new Transform[3];
        vc.passengerSideExitPoints = new Transform[3];
        for (int i = 0; i < 3; i++)
        {
            vc.driverSideExitPoints[i] = Part("DriverExit" + (i + 1), root, -1.9f, 0.2f, 0.8f - 0.8f * i).transform;
            vc.passengerSideExitPoints[i] = Part("PassengerExit" + (i + 1), root, 1.9f, 0.2f, 0.8f - 0.8f * i).transform;
        }

        GameObject region = Part("PhysicsRegion", root, 0f, 0.9f, -1.8f);
        vc.physicsRegion = region.AddComponent<PlayerPhysicsRegion>();
        vc.physicsRegion.physicsTransform = region.transform;
        vc.physicsRegion.physicsCollider = Box(Part("RegionCollider", region.transform, 0f, 0.3f, 0f), 2.2f, 1.6f, 2f);
        vc.physicsRegion.itemDropCollider = Box(Part("ItemDropCollider", region.transform, 0f, 0f, 0f), 2.2f, 1f, 2f);

        vc.headlightsContainer = Lamps("HeadLights", root, 1f, 3f, 300f, 40f, -0.8f, 0.8f);
        vc.headlightsContainer.SetActive(false);
        vc.backLightsContainer = Lamps("BackLights", root, 1f, -3f, 5f, 5f, 0f);
        vc.frontCabinLightContainer = Lamps("CabinLight", root, 2f, 0.5f, 10f, 3f, 0f);
        vc.clipboardPosition = Part("ClipboardPosition", root, 0.3f, 1.5f, 1.3f).transform;
        vc.healthMeter = Part("HealthMeter", root, -0.3f, 1.45f, 1.3f).transform;
        vc.oilPipePoint = Part("OilPipePoint", root, 0.6f, 1.2f, 2.8f).transform;
        vc.hornAudio = Part("HornAudio", root, 0f, 1f, 2.8f).AddComponent<AudioSource>();
        Part("EngineAudio", root, 0f, 1f, 2.2f).AddComponent<AudioSource>().loop = true;
        GameObject exhaust = Part("ExhaustParticles", root, -0.8f, 0.4f, -3f);
        exhaust.AddComponent<ParticleSystem>();
        exhaust.AddComponent<ParticleSystemRenderer>();
        var scan = Part("ScanNode", root, 0f, 1.5f, 0f).AddComponent<ScanNodeProperties>();
        scan.headerText = "Company Cruiser";
        scan.subText = "Carries two and the loot in the back.";

        Transform hits = Part("CollisionTriggers", root, 0f, 0f, 0f).transform;
        Box(Part("FrontCollisionTrigger", hits, 0f, 1f, 3f), 2.4f, 1.2f, 0.6f);
        Box(Part("BackCollisionTrigger", hits, 0f, 1f, -3f), 2.4f, 1.2f, 0.6f);
        Box(Part("PushTrigger", root, 0f, 1f, 0.1f), 2.6f, 1.8f, 6.2f);
        Box(Part("DoorBlocker", Part("InteractionBlockers", root, 0f, 0f, 0f).transform, -1.25f, 1.5f, 0.5f), 0.1f, 1f, 2f, false);
        Box(Part("WindshieldInteractBlocker", root, 0f, 1.8f, 1.7f), 2.2f, 0.8f, 0.1f, false);
        Box(Part("InsideTruckNavBounds", root, 0f, 0.6f, 0.1f), 2.3f, 1f, 5.6f);
        vc.ontopOfTruckCollider = Box(Part("OntopOfTruckBounds", root, 0f, 2.6f, 0.5f), 2.3f, 0.8f, 2.4f);
        return go;
    }
}
