/*
 * Loads a cart model and a bag model from an asset bundle embedded in the assembly. It then builds
 * a networked cart prefab by cloning the first network prefab that has a VehicleController with
 * vehicleID 0 and no Cart, and reshaping that clone around the model. Load has to run first,
 * because BuildPrefab gives up when Model is null. The nested Builder records the Cruiser's body
 * box, bounds collider and wheel drop into the shared static fields, then instantiates the model
 * under the clone and indexes the model's marker transforms by name. From those markers it moves
 * the clone's colliders, seats, triggers, wheels and lights, and points the VehicleController at
 * the model's meshes. Finally the clone gets a fixed GlobalObjectIdHash and is added to the
 * NetworkManager's prefabs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace GolfCart;

/// <summary>
/// Static state shared between loading, building and the Cart component; everything here lives for
/// the whole process.
/// </summary>
internal static class Registry
{
    internal const string DisplayName = "Golf Cart";

    /// <summary>
    /// Set only after a build succeeds, and a non-null value turns later BuildPrefab calls into
    /// no-ops.
    /// </summary>
    public static GameObject? Prefab { get; private set; }

    internal static GameObject? Model { get; private set; }
    internal static GameObject? BagModel { get; private set; }
    /// <summary>
    /// Inactive, hidden and kept across scene loads, so a clone parented under it stays inactive in
    /// the hierarchy and is never shown or saved.
    /// </summary>
    private static GameObject? _container;
    internal static GameObject? CruiserPrefab { get; private set; }
    /// <summary>
    /// Both are in the root's local space, measured on the untouched clone before the model is
    /// added.
    /// </summary>
    internal static Vector3 CruiserBoundsCenter;
    internal static Vector3 CruiserBoundsSize;
    /// <summary>
    /// World distance from the root's origin down to the bottom of the lowest Cruiser wheel, scaled
    /// by the root's y scale.
    /// </summary>
    internal static float CruiserDrop;
    /// <summary>
    /// Not measured: Run sets it to a fixed 0.55.
    /// </summary>
    internal static float CartDrop;

    /// <summary>
    /// A missing resource, a failed bundle load or an exception is logged and leaves Model null,
    /// which later stops BuildPrefab.
    /// </summary>
    public static void Load()
    {
        try
        {
            using Stream? s = Assembly.GetExecutingAssembly().GetManifestResourceStream("GolfCart.golfcart");
            AssetBundle? b = s != null ? AssetBundle.LoadFromStream(s) : null;
            if (b == null)
            {
                Plugin.Log.LogError("Golf Cart: the embedded bundle is missing.");
                return;
            }
            Model = b.LoadAsset<GameObject>("GolfCartModel");
            BagModel = b.LoadAsset<GameObject>("GolfBagModel");
            // Unloading with false frees the bundle but keeps the loaded assets alive, so Model
            // and BagModel stay usable.
            b.Unload(false);
            // LoadAsset returns null for a missing name rather than throwing, so this line reports
            // which of the two models were found.
            Plugin.Log.LogInfo($"Golf Cart: loaded cart model ({Model != null}), bag model ({BagModel != null}).");
        }
        catch (Exception e) { Plugin.Log.LogError($"Golf Cart: the bundle failed to load: {e}"); }
    }

    /// <summary>
    /// Bails out, with a log line, on any missing piece: no model, no NetworkManager, or no
    /// matching vehicle prefab.
    /// </summary>
    internal static void BuildPrefab()
    {
        if (Prefab != null) return;
        if (Model == null) { Plugin.Log.LogError("Golf Cart: no model, so no cart."); return; }

        NetworkManager? net = NetworkManager.Singleton;
        if (net == null) { Plugin.Log.LogError("Golf Cart: no NetworkManager at GameNetworkManager.Start."); return; }

        // Requiring no Cart component keeps an already built cart, which is itself a registered
        // network prefab, from being picked as the source.
        GameObject? cruiser = net.NetworkConfig.Prefabs.Prefabs.Select(p => p.Prefab).FirstOrDefault(
            p => p != null && p.GetComponent<VehicleController>() != null && p.GetComponent<Cart>() == null
                 && p.GetComponent<VehicleController>().vehicleID == 0);
        if (cruiser == null) { Plugin.Log.LogError("Golf Cart: the Cruiser isn't among the network prefabs, so no cart."); return; }
        CruiserPrefab = cruiser;

        _container = new GameObject("GolfCart.Prefabs");
        _container.SetActive(false);
        _container.hideFlags = HideFlags.HideAndDontSave;
        UnityEngine.Object.DontDestroyOnLoad(_container);

        // Instantiated under the inactive container, so the copy never wakes up as a live vehicle
        // while it is being rebuilt.
        GameObject go = UnityEngine.Object.Instantiate(cruiser, _container.transform);
        go.name = "GolfCart";
        // The root sits at the origin with no rotation, so world positions and world axes match
        // the root's own; Wheels and Lights rely on that.
        go.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);

        var builder = new Builder(go);
        // Any exception, such as a missing marker or Cruiser part, destroys the half-built clone;
        // Prefab stays null, so a later call runs the whole build again.
        try { builder.Run(); }
        catch (Exception e)
        {
            Plugin.Log.LogError($"Golf Cart: building the cart failed, so it is left out: {e}");
            UnityEngine.Object.Destroy(go);
            return;
        }

        var obj = go.GetComponent<NetworkObject>();
        // GlobalObjectIdHash is not public, so it is written through reflection.
        FieldInfo globalHash = AccessTools.Field(typeof(NetworkObject), "GlobalObjectIdHash");
        // A hash of a constant string comes out the same on every machine running this code, so
        // peers can match the prefab to each other.
        globalHash.SetValue(obj, StableHash("modmaker.lethalcompany.golfcart.GolfCart"));

        // Registered only after the hash is set, because Netcode identifies network prefabs by
        // that hash.
        net.AddNetworkPrefab(go);
        Prefab = go;
        Plugin.Log.LogInfo($"Golf Cart: prefab registered (hash {globalHash.GetValue(obj)}).");
    }

    /// <summary>
    /// Takes the MD5 of the string's UTF-8 bytes and reads its first four bytes as a uint in the
    /// machine's byte order.
    /// </summary>
    internal static uint StableHash(string s)
    {
        using MD5 md5 = MD5.Create();
        return BitConverter.ToUInt32(md5.ComputeHash(Encoding.UTF8.GetBytes(s)), 0);
    }

    // ------------------------------------------------------------------ //
    //  Building the cart out of a copy of the Cruiser.
    // ------------------------------------------------------------------ //

    private sealed class Builder
    {
        /// <summary>
        /// World sizes in metres; Wheels divides them by each wheel's scale to get local values.
        /// </summary>
        private const float WheelRadius = 0.36f;
        /// <summary>
        /// How far each wheel collider sits above its axle marker.
        /// </summary>
        private const float WheelLift = 0.125f;
        /// <summary>
        /// How far behind the back lights the tow hitch box sits.
        /// </summary>
        private const float HitchReach = 0.3f;
        private static readonly Vector3 HitchBox = new(1.1f, 0.8f, 0.6f);
        /// <summary>
        /// The values Tune applies: 30 becomes baseCarHP, and HitDamage of 0.25 cuts both hit-force
        /// multipliers to a quarter.
        /// </summary>
        private const int BoltStrength = 30;
        private const float Stability = 0.9f;
        private const float HitDamage = 0.25f;
        /// <summary>
        /// The three tooltip lines that Tune writes into the VehicleController.
        /// </summary>
        private const string DriveHint = "Drive: [W]   Brake / reverse: [S]";
        private const string SteerHint = "Steer: [A] [D]   Horn: [H]   Lights: [L]";
        private const string ExitHint = "Get out: [LMB] or [Space]";

        private readonly GameObject _go;
        private readonly Transform _root;
        private readonly VehicleController _vc;
        /// <summary>
        /// Marker transforms keyed by name; if two markers share a name, the later one found
        /// replaces the earlier.
        /// </summary>
        private readonly Dictionary<string, Transform> _m = new();
        /// <summary>
        /// Set in Run; it stays null until then, so the helpers that read it must run after that
        /// point.
        /// </summary>
        private Transform? _model;
        /// <summary>
        /// Collected during the build and logged once when Run finishes.
        /// </summary>
        private readonly StringBuilder _log = new();

        public Builder(GameObject go)
        {
            _go = go;
            _root = go.transform;
            // May be null here; Run checks it before any use.
            _vc = go.GetComponent<VehicleController>();
        }

        // The Cruiser's parts keep their names; the interior is a few transforms deep.
        private Transform Find(string name) =>
            _root.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name)
            ?? throw new Exception($"part '{name}' not found on the Cruiser (game update?)");

        /// <summary>
        /// A missing marker throws, which aborts the whole build.
        /// </summary>
        private Transform M(string name) => _m.TryGetValue(name, out Transform t)
            ? t : throw new Exception($"marker '{name}' missing from the model");
        /// <summary>
        /// World position of a marker.
        /// </summary>
        private Vector3 P(string name) => M(name).position;
        /// <summary>
        /// A marker's localScale is read as the half-extents of a box, so callers double it; a
        /// scale of (1, 0.8, 1.5) gives a box of (2, 1.6, 3).
        /// </summary>
        private Vector3 Half(string name) => M(name).localScale;

        /// <summary>
        /// Uses Unity's == overload, so a destroyed object counts as empty as well as a real null.
        /// </summary>
        private static T Need<T>(T? o, string what) where T : UnityEngine.Object
        {
            if (o == null) throw new Exception($"VehicleController.{what} is empty");
            return o;
        }

        /// <summary>
        /// The order matters. Measurements are taken first, then the model and its markers come in,
        /// then parts are moved from the markers, and Cart is added last once every reference is in
        /// place.
        /// </summary>
        public void Run()
        {
            Need(_vc, "(component)");
            _cruiserBox = CruiserBox();            // before anything else changes it

            // The Cruiser's bounds collider and how far its wheels reach below its own
            // transform, kept for Cart to compare against.
            var bc = Need(_vc.boundsCollider, "boundsCollider");
            // The collider's local centre is taken to world space and then into the root's local
            // space.
            CruiserBoundsCenter = _root.InverseTransformPoint(bc.transform.TransformPoint(bc.center));
            // Scaled by the collider's scale relative to the root's, with Abs so a mirrored axis
            // never gives a negative size; a collider scaled 2 under a root scaled 1 doubles
            // bc.size.
            CruiserBoundsSize = Vector3.Scale(bc.size, Abs(Div(bc.transform.lossyScale, _root.lossyScale)));
            // With the root at the origin, a wheel bottom at world y -0.6 and a root y scale of 1
            // gives 0.6.
            CruiserDrop = -_root.InverseTransformPoint(new Vector3(0f, WheelBottom(), 0f)).y * _root.lossyScale.y;

            // The model is parented to the root, which still carries the Cruiser's scale;
            // that scale is undone so the model keeps its own size.
            _model = UnityEngine.Object.Instantiate(Registry.Model!, _root, false).transform;
            _model.name = "GolfCartModel";
            _model.localPosition = Vector3.zero;
            _model.localRotation = Quaternion.identity;
            // A root scale of 2 gives the model a local scale of 0.5, so its world size is
            // unchanged.
            _model.localScale = Div(Vector3.one, _root.lossyScale);
            // GetComponentsInChildren also returns the Markers transform itself, so it lands in _m
            // under its own name too.
            foreach (Transform t in _model.Find("Markers").GetComponentsInChildren<Transform>(true))
                _m[t.name] = t;

            CartDrop = 0.55f;
            // Needs the markers, because the target box comes from M_Bounds.
            Squeeze();

            HideCruiser();
            Body();
            Wheels();
            // Colliders must run before Regions, because it switches off every collider on the
            // root and would otherwise catch the basket floor that Regions adds there.
            Colliders();
            Seats();
            Regions();
            Lights();
            Misc();
            Tune();

            // Added last, so Setup sees the VehicleController already pointing at the model's
            // meshes, wheels and triggers.
            var cart = _go.AddComponent<Cart>();
            cart.Setup(_vc, _model);

            Plugin.Log.LogInfo("Golf Cart: built from the Cruiser.\n" + _log);
        }

        /// <summary>
        /// Component-wise; a zero component in b gives infinity or NaN.
        /// </summary>
        private static Vector3 Div(Vector3 a, Vector3 b) => new(a.x / b.x, a.y / b.y, a.z / b.z);
        private static Vector3 Abs(Vector3 a) => new(Mathf.Abs(a.x), Mathf.Abs(a.y), Mathf.Abs(a.z));

        /// <summary>
        /// Takes a centre and size in world units and converts both into the collider's own space.
        /// </summary>
        private void Fit(BoxCollider? c, Vector3 centre, Vector3 size, string what)
        {
            if (c == null) throw new Exception($"no box collider for {what}");
            Transform t = c.transform;
            // Boxes go axis-aligned in *our* space; if a part has been put somewhere with
            // a rotation the box would spin with it.
            if (Quaternion.Angle(t.rotation, _root.rotation) > 0.5f) t.rotation = _root.rotation;
            // Converted after any rotation reset above, so the centre matches the box's final
            // orientation.
            c.center = t.InverseTransformPoint(centre);
            // A world size of 2 on a transform scaled 0.5 becomes 4 local units.
            c.size = Div(size, Abs(t.lossyScale));
            _log.AppendLine($"  {what}: centre {centre} size {size}");
        }

        /// <summary>
        /// Moves a transform to a world position and lines it up with the root's rotation.
        /// </summary>
        private void Put(Transform? t, Vector3 pos, string what)
        {
            if (t == null) throw new Exception($"no transform for {what}");
            t.position = pos;
            t.rotation = _root.rotation;
        }

        /// <summary>
        /// Kept from the start of Run, because Body later swaps mainBodyMesh for the model's mesh;
        /// Squeeze and Misc map points out of this box.
        /// </summary>
        private Bounds _cruiserBox;

        // The Cruiser's body mesh bounds, in world space.
        private Bounds CruiserBox()
        {
            // The mesh bounds are in the mesh's local space, so all eight corners are transformed
            // to build a world box.
            var r = Need(_vc.mainBodyMesh, "mainBodyMesh").GetComponent<MeshFilter>();
            Bounds b = r.sharedMesh.bounds;
            Matrix4x4 m = r.transform.localToWorldMatrix;
            // Starts as a zero-size box at the transformed min corner, so Encapsulate only ever
            // grows it.
            var o = new Bounds(m.MultiplyPoint3x4(b.min), Vector3.zero);
            // The bits of i choose min or max on each axis; i = 5 (binary 101) picks max x, min y
            // and max z.
            for (int i = 0; i < 8; i++)
                o.Encapsulate(m.MultiplyPoint3x4(new Vector3(
                    (i & 1) == 0 ? b.min.x : b.max.x, (i & 2) == 0 ? b.min.y : b.max.y, (i & 4) == 0 ? b.min.z : b.max.z)));
            _log.AppendLine($"  Cruiser body box {o.center} size {o.size}, root scale {_root.lossyScale}");
            return o;
        }

        // The bottom of the lowest wheel, in world space.
        private float WheelBottom()
        {
            // Starts at float.MaxValue so the first wheel always sets it.
            float y = float.MaxValue;
            foreach (WheelCollider w in new[] { _vc.FrontLeftWheel, _vc.FrontRightWheel, _vc.BackLeftWheel, _vc.BackRightWheel })
            {
                Need(w, "wheel colliders");
                // The wheel centre lowered by the suspension travel at its target position, then
                // by the radius, both in world units; y 0.5, travel 0.3, target 0.5, radius 0.4
                // and scale 1 give -0.05.
                y = Mathf.Min(y, w.transform.position.y - w.suspensionDistance * w.suspensionSpring.targetPosition * w.transform.lossyScale.y
                                                        - w.radius * w.transform.lossyScale.y);
            }
            // Run calls this before Wheels resizes the wheels, and Seats calls it afterwards, so
            // the two calls measure different wheels.
            return y;
        }

        /// <summary>
        /// Read from the M_Bounds marker each time it is used, in world space.
        /// </summary>
        private Bounds CartBox => new(P("M_Bounds"), Half("M_Bounds") * 2f);

        // Where a point of the Cruiser belongs in the cart: proportionally.
        private Vector3 Remap(Vector3 p)
        {
            // A point 25% of the way along the Cruiser box's x ends up 25% of the way along the
            // cart box's x, and the same holds on each axis.
            Bounds from = _cruiserBox, to = CartBox;
            Vector3 t = Div(p - from.min, from.size);
            return to.min + Vector3.Scale(t, to.size);
        }

        private void Squeeze()
        {
            // Sounds (other than on the root), particles, scan nodes, collision trigger colliders
            // and the push trigger, all of which sit at Cruiser-sized positions.
            var items = new List<Transform>();
            items.AddRange(_root.GetComponentsInChildren<AudioSource>(true).Where(a => a.transform != _root).Select(a => a.transform));
            items.AddRange(_root.GetComponentsInChildren<ParticleSystem>(true).Select(p => p.transform));
            items.AddRange(_root.GetComponentsInChildren<ScanNodeProperties>(true).Select(p => p.transform));
            items.AddRange(Find("CollisionTriggers").GetComponentsInChildren<Collider>(true).Select(c => c.transform));
            Transform push = Find("PushTrigger");
            items.Add(push);
            // Anything inside the model is left alone, and Distinct drops a transform that was
            // picked up more than once.
            items = items.Where(t => !t.IsChildOf(_model)).Distinct().ToList();

            // All targets first, then applied parents before children, so that moving a
            // parent doesn't throw off a child that was already placed.
            var start = items.ToDictionary(t => t, t => Remap(t.position));
            foreach (Transform t in items.OrderBy(Depth))
                t.position = start[t];

            Bounds cart = CartBox;
            // The per-axis size ratio; a cart box 1.5 wide against a Cruiser box 3 wide gives 0.5
            // on x.
            var k = Div(cart.size, _cruiserBox.size);
            // Each collision trigger's transform shrinks by the ratio, so its collider shrinks
            // with it.
            foreach (var col in Find("CollisionTriggers").GetComponentsInChildren<Collider>(true))
                col.transform.localScale = Vector3.Scale(col.transform.localScale, k);
            // The push trigger keeps its x scale; only y and z shrink.
            push.localScale = Vector3.Scale(push.localScale, new Vector3(1f, k.y, k.z));

            // Every scan node on the clone shows the cart's name and description.
            foreach (var sn in _root.GetComponentsInChildren<ScanNodeProperties>(true))
            {
                sn.headerText = DisplayName;
                sn.subText = "Seats 4. Basket in the back.";
            }
            _log.AppendLine($"  squeezed {items.Count} sounds, particles and triggers into the cart box (x{k})");
        }

        /// <summary>
        /// Counts the parents above a transform; sorting by it puts parents before their children.
        /// </summary>
        private static int Depth(Transform t) { int d = 0; while (t.parent != null) { d++; t = t.parent; } return d; }

        private void HideCruiser()
        {
            // The renderers are switched off, but their GameObjects stay active so that
            // the gameplay components on them still run.
            int n = 0;
            // Particle renderers stay on, and so do the model's own renderers.
            foreach (Renderer r in _root.GetComponentsInChildren<Renderer>(true))
            {
                if (r.transform.IsChildOf(_model) || r is ParticleSystemRenderer) continue;
                r.enabled = false;
                n++;
            }
            // Only LODGroups outside the model are turned off.
            foreach (var lg in _root.GetComponentsInChildren<LODGroup>(true))
                if (!lg.transform.IsChildOf(_model)) lg.enabled = false;

            // Every Cruiser control but the two seats is switched off.
            int off = 0;
            // The driver and passenger triggers are the only ones kept; every other one loses both
            // its interactable flag and its colliders.
            foreach (InteractTrigger t in _root.GetComponentsInChildren<InteractTrigger>(true))
            {
                if (t == _vc.driverSeatTrigger || t == _vc.passengerSeatTrigger) continue;
                t.interactable = false;
                foreach (Collider c in t.GetComponents<Collider>()) c.enabled = false;
                off++;
            }
            // These blockers are named parts of the Cruiser; Find throws if either is missing.
            foreach (Collider c in Find("InteractionBlockers").GetComponentsInChildren<Collider>(true)) c.enabled = false;
            foreach (Collider c in Find("WindshieldInteractBlocker").GetComponentsInChildren<Collider>(true)) c.enabled = false;
            _log.AppendLine($"  hid {n} Cruiser renderers, switched off {off} Cruiser controls");
        }

        private void Body()
        {
            // A missing child makes Find return null and GetComponent throw, which aborts the
            // build.
            MeshRenderer R(string n) => _model!.Find(n).GetComponent<MeshRenderer>();
            MeshRenderer lod0 = R("Body_LOD0"), lod1 = R("Body_LOD1"), lod2 = R("Body_LOD2");

            // The coarser LODs move with the full body.
            lod1.transform.SetParent(lod0.transform, true);
            lod2.transform.SetParent(lod0.transform, true);
            var lod = _model!.gameObject.AddComponent<LODGroup>();
            // Screen-height thresholds: LOD0 with the steering wheel down to 35%, LOD1 down to
            // 12%, LOD2 down to 2%, and nothing below that.
            lod.SetLODs(new[]
            {
                new LOD(0.35f, new Renderer[] { lod0, R("SteeringWheel") }),
                new LOD(0.12f, new Renderer[] { lod1 }),
                new LOD(0.02f, new Renderer[] { lod2 }),
            });
            lod.RecalculateBounds();

            // Read before mainBodyMesh is replaced two lines further down; every model transform
            // goes on the Cruiser body's layer.
            int layer = _vc.mainBodyMesh.gameObject.layer;
            foreach (Transform t in _model.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = layer;

            // From here on the VehicleController drives the model's meshes instead of the
            // Cruiser's.
            _vc.mainBodyMesh = lod0;
            _vc.lod1Mesh = lod1;
            _vc.lod2Mesh = lod2;

            // Starts inactive and is handed over as the destroyed-vehicle mesh.
            GameObject wrecked = _model.Find("Body_Wrecked").gameObject;
            wrecked.SetActive(false);
            _vc.destroyedTruckMesh = wrecked;
            // Used only when no broken windshield material is set, and it needs the LOD0 body to
            // have at least three materials.
            if (_vc.windshieldBrokenMat == null) _vc.windshieldBrokenMat = lod0.sharedMaterials[2];
        }

        /// <summary>
        /// The array order of cols and fields must match, so each wheel collider gets its own mesh
        /// field.
        /// </summary>
        private void Wheels()
        {
            var cols = new[] { _vc.FrontLeftWheel, _vc.FrontRightWheel, _vc.BackLeftWheel, _vc.BackRightWheel };
            string[] fields = { "leftWheelMesh", "rightWheelMesh", "backLeftWheelMesh", "backRightWheelMesh" };
            for (int i = 0; i < 4; i++)
            {
                WheelCollider w = Need(cols[i], "wheel colliders");
                // Front means one of the first two entries; left means world x below zero, which
                // matches the cart's left only because the root has no rotation.
                bool front = i < 2, left = w.transform.position.x < 0;
                // For example "FL" for the front left wheel, which picks the marker M_Wheel_FL and
                // the mesh Wheel_FL.
                string tag = (front ? "F" : "B") + (left ? "L" : "R");

                Vector3 ax = P("M_Wheel_" + tag);
                float sy = Mathf.Abs(w.transform.lossyScale.y);
                w.transform.position = ax + Vector3.up * WheelLift;
                // World sizes divided by the wheel's scale; a 0.36 m radius on a wheel scaled 2
                // becomes 0.18.
                w.radius = WheelRadius / sy;
                w.suspensionDistance = 0.25f / sy;
                w.center = Vector3.zero;

                MeshRenderer mesh = _model!.Find("Wheel_" + tag).GetComponent<MeshRenderer>();
                // Set by field name through reflection.
                AccessTools.Field(typeof(VehicleController), fields[i]).SetValue(_vc, mesh);
            }

            // Any further wheels the Cruiser has are switched off.
            if (_vc.otherWheels != null)
                foreach (WheelCollider w in _vc.otherWheels)
                    if (w != null) w.enabled = false;

            _log.AppendLine($"  wheels: radius {WheelRadius}, suspension {0.25f}, {_vc.otherWheels?.Length ?? 0} belly wheels off");
        }

        private void Colliders()
        {
            // Only the colliders on the root itself, not those on child parts.
            Collider[] old = _root.GetComponents<Collider>();
            // The first physic material found is reused on the new boxes, or none if there is
            // none.
            PhysicMaterial? mat = old.Select(c => c.sharedMaterial).FirstOrDefault(m => m != null);
            foreach (Collider c in old) c.enabled = false;   // kept referenced, but off

            // Each box's centre comes from the marker's world position in root space, and its size
            // is the doubled half-extents divided by the root's scale.
            foreach (string n in new[] { "Col_Chassis", "Col_Cowl", "Col_Roof" })
            {
                var bx = _go.AddComponent<BoxCollider>();
                bx.sharedMaterial = mat;
                bx.center = _root.InverseTransformPoint(P(n));
                bx.size = Div(Half(n) * 2f, Abs(_root.lossyScale));
            }
            // The bounds collider is refitted to the same box as CartBox.
            Fit(_vc.boundsCollider, P("M_Bounds"), Half("M_Bounds") * 2f, "boundsCollider");
            _log.AppendLine($"  body: {old.Length} Cruiser colliders off, 3 boxes from the model");
        }

        private void Seats()
        {
            void Seat(InteractTrigger it, string marker, string what)
            {
                Need(it, what);
                Vector3 o = P(marker);
                // The trigger box sits 0.45 above the seat marker and 0.05 back, and is 0.85 wide,
                // 0.9 high and 0.85 deep.
                Fit(it.GetComponent<BoxCollider>(), o + new Vector3(0f, 0.45f, -0.05f), new Vector3(0.85f, 0.9f, 0.85f), what);
                if (it.playerPositionNode != null) Put(it.playerPositionNode, o, what + " node");
            }
            void Exits(Transform[]? pts, string side)
            {
                if (pts == null) throw new Exception("exit points missing");
                // Marker numbers are capped at 3: exit points 1 and 2 use markers 1 and 2, and
                // point 3 and every point after it share marker 3; each is raised 0.45.
                for (int i = 0; i < pts.Length; i++)
                    Put(pts[i], P($"M_Exit_{side}{Mathf.Min(i, 2) + 1}") + Vector3.up * 0.45f, $"exit {side}{i + 1}");
            }

            Seat(_vc.driverSeatTrigger, "M_Seat_Driver", "driver seat");
            Seat(_vc.passengerSeatTrigger, "M_Seat_Passenger", "passenger seat");

            // Two more, behind: clones of the passenger trigger, each with a node of its own.
            InteractTrigger front = _vc.passengerSeatTrigger;
            for (int i = 0; i < 2; i++)
            {
                // Cloned beside the passenger trigger, keeping its world position until Seat moves
                // it.
                GameObject go2 = UnityEngine.Object.Instantiate(front.gameObject, front.transform.parent, true);
                go2.name = "GolfCartRearSeat" + i;
                var it = go2.GetComponent<InteractTrigger>();
                // Fresh empty events, so a cloned seat starts with no listeners.
                it.onInteract = new InteractEvent();
                it.onInteractEarly = new InteractEvent();
                it.onInteractEarlyOtherClients = new InteractEvent();
                it.onStopInteract = new InteractEvent();
                it.onCancelAnimation = new InteractEvent();
                var node = new GameObject("GolfCartRearSeatNode" + i).transform;
                // Each new node sits beside the passenger's own node, or beside the trigger when
                // there is no node.
                node.SetParent(front.playerPositionNode != null ? front.playerPositionNode.parent : front.transform.parent, false);
                it.playerPositionNode = node;
                Seat(it, i == 0 ? "M_Seat_RearL" : "M_Seat_RearR", "rear seat " + i);
            }

            // And a tow hitch: the same trigger, cloned, with nothing to sit in, right
            // behind the back lights.
            GameObject ho = UnityEngine.Object.Instantiate(front.gameObject, front.transform.parent, true);
            ho.name = "GolfCartHitch";
            InteractTrigger t2 = ho.GetComponent<InteractTrigger>();
            t2.onInteract = new InteractEvent();
            t2.onInteractEarly = new InteractEvent();
            t2.onInteractEarlyOtherClients = new InteractEvent();
            t2.onStopInteract = new InteractEvent();
            t2.onCancelAnimation = new InteractEvent();
            // No animation, no position lock, no view clamp, items allowed in either hand, and a
            // 0.6 s cooldown between uses.
            t2.specialCharacterAnimation = false;
            t2.stopAnimationManually = false;
            t2.lockPlayerPosition = false;
            t2.clampLooking = false;
            t2.setVehicleAnimation = false;
            t2.hidePlayerItem = false;
            t2.holdInteraction = false;
            t2.isLadder = false;
            t2.oneHandedItemAllowed = true;
            t2.twoHandedItemAllowed = true;
            t2.interactCooldown = true;
            t2.cooldownTime = 0.6f;
            t2.playerPositionNode = null;   // not a seat; nobody sits here
            t2.overridePlayerParent = null;
            t2.hoverTip = "Tow hitch";
            t2.disabledHoverTip = "Tow hitch: set heavy scrap down here";
            // The direction from the headlights to the back lights, flattened to the ground plane,
            // points out of the back of the cart.
            var back = P("M_BackLights");
            var head = P("M_Headlights");
            var dir = back - head;
            dir.y = 0f;
            dir.Normalize();
            // Placed HitchReach beyond the back lights and 0.45 above the lowest wheel bottom;
            // that is now the cart's resized wheels, since Wheels has already run. Headlights at z
            // 1 and back lights at z -1 put it at z -1.3.
            var hitch = new Vector3(back.x, WheelBottom() + 0.45f, back.z) + dir * HitchReach;
            Fit(t2.GetComponent<BoxCollider>(), hitch, HitchBox, "tow hitch");
            _log.AppendLine($"  tow hitch at {hitch}");
            // Driver exits use the left markers and passenger exits the right.
            Exits(_vc.driverSideExitPoints, "L");
            Exits(_vc.passengerSideExitPoints, "R");
        }

        private void Regions()
        {
            // The basket: a thin floor, and the physics region and item drop fitted to it.
            Vector3 c = P("M_Basket"), l = Half("M_Basket");
            PlayerPhysicsRegion region = Need(_vc.physicsRegion, "physicsRegion");
            BoxCollider floor = _go.AddComponent<BoxCollider>();
            // The floor is 0.04 thick and centred 0.015 below the basket's bottom, so its top sits
            // 0.005 above that bottom.
            Fit(floor, c - Vector3.up * (l.y + 0.015f), new Vector3(l.x * 2f, 0.04f, l.z * 2f), "basket floor");
            // Centred 0.5 higher with 1 extra height, so the region's bottom stays at the basket's
            // bottom and its top rises 1 above the basket's top.
            Fit(region.physicsCollider as BoxCollider, c + Vector3.up * 0.5f, new Vector3(l.x * 2f, l.y * 2f + 1f, l.z * 2f), "basket region");
            // The same idea with half the margin: bottom at the basket's bottom and top 0.5 above
            // its top.
            Fit(region.itemDropCollider as BoxCollider, c + Vector3.up * 0.25f, new Vector3(l.x * 2f, l.y * 2f + 0.5f, l.z * 2f), "basket item drop");

            Bounds cart = CartBox;
            // The y of 0.25 is an absolute world height, and the box is inset 0.1 on each side of
            // the cart box.
            Fit(Find("InsideTruckNavBounds").GetComponent<BoxCollider>(), new Vector3(cart.center.x, 0.25f, cart.center.z),
                new Vector3(cart.size.x - 0.2f, 0.7f, cart.size.z - 0.2f), "nav bounds");

            // On top of the roof.
            Vector3 roof = P("Col_Roof"), roofHalf = Half("Col_Roof");
            // Uses the VehicleController's collider when it is a BoxCollider, otherwise the named
            // part; the box is 0.8 high and its centre is 0.4 above the roof, so it rests on the
            // roof's top.
            Fit(_vc.ontopOfTruckCollider as BoxCollider ?? Find("OntopOfTruckBounds").GetComponent<BoxCollider>(),
                roof + Vector3.up * (roofHalf.y + 0.4f), new Vector3(roofHalf.x * 2f, 0.8f, roofHalf.z * 2f), "on-the-roof bounds");
        }

        private void Lights()
        {
            // Each light container is moved so that its lights centre on the model's
            // marker, then the lights are pulled in towards that centre sideways.
            void Move(GameObject? g, Vector3 to, string what)
            {
                if (g == null) { _log.AppendLine($"  ({what}: none)"); return; }
                Light[] all = g.GetComponentsInChildren<Light>(true);
                // The average of the lights' positions, or the container's own position when it
                // holds no lights.
                Vector3 c = all.Length > 0 ? all.Aggregate(Vector3.zero, (m, l) => m + l.transform.position) / all.Length : g.transform.position;
                // Shifts the whole container so that average lands on the target.
                g.transform.position += to - c;

                foreach (Light l in all)                                  // pull the pair in
                    l.transform.position = new Vector3(to.x + (l.transform.position.x - to.x) * 0.6f, l.transform.position.y, l.transform.position.z);
            }
            Move(_vc.headlightsContainer, P("M_Headlights"), "headlights");
            Move(_vc.backLightsContainer, P("M_BackLights"), "back lights");
            // At x 0, 0.15 below the underside of the roof collider, and level with the driver's
            // seat in z.
            Move(_vc.frontCabinLightContainer, new Vector3(0f, P("Col_Roof").y - Half("Col_Roof").y - 0.15f, P("M_Seat_Driver").z), "cabin light");
        }

        private void Misc()
        {
            // The clipboard goes to its marker on the model.
            if (_vc.clipboardPosition != null) Put(_vc.clipboardPosition, P("M_Clipboard"), "clipboard");

            // The health meter sits beside the steering wheel.
            if (_vc.healthMeter != null) _vc.healthMeter.position = P("M_SteeringWheel") + new Vector3(0.35f, -0.1f, 0.15f);

            // The oil pipe point is mapped into the cart's box like the rest.
            if (_vc.oilPipePoint != null) _vc.oilPipePoint.position = Remap(_vc.oilPipePoint.position);
        }

        private void Tune()
        {
            _vc.baseCarHP = BoltStrength;
            // The hit multipliers are scaled rather than set, so a value of 1.0 becomes 0.25.
            _vc.stability = Stability;
            _vc.carHitPlayerForceFraction *= HitDamage;
            _vc.carReactToPlayerHitMultiplier *= HitDamage;
            // carTooltips is set by field name through reflection, with the three hint lines in
            // order.
            AccessTools.Field(typeof(VehicleController), "carTooltips").SetValue(_vc,
                new[] { DriveHint, SteerHint, ExitHint });
        }
    }
}
