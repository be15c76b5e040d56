// Stand-in for the Unity engine (not the real engine): colliders, rigidbodies, layers and ray queries against boxes and spheres (no simulation).
using System;
using System.Collections.Generic;
using Q = UnityEngine.QueryTriggerInteraction;

namespace UnityEngine;

public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }
public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }

public class PhysicMaterial : Object { }

public class Collider : Component
{
    public bool enabled = true;
    public bool isTrigger;
    public PhysicMaterial sharedMaterial;
    public Rigidbody attachedRigidbody
    {
        get
        {
            for (Transform t = transform; t != null; t = t.parent)
                if (t.GetComponent<Rigidbody>() is Rigidbody rb && rb != null) return rb;
            return null;
        }
    }
    public virtual Bounds bounds => new(transform.position, Vector3.zero);
    public virtual Vector3 ClosestPoint(Vector3 position) => transform.position;
    // distance along a unit ray to where it enters this collider, or -1
    internal virtual float Enter(Vector3 origin, Vector3 dir, out Vector3 normal) { normal = default; return -1f; }
}

public class BoxCollider : Collider
{
    public Vector3 center;
    public Vector3 size = Vector3.one;
    public override Bounds bounds => Bounds.Around(transform.localToWorldMatrix, center, size);
    public override Vector3 ClosestPoint(Vector3 position)
    {
        Vector3 p = transform.worldToLocalMatrix.MultiplyPoint3x4(position) - center, h = size * 0.5f;
        for (int i = 0; i < 3; i++) p[i] = Mathf.Clamp(p[i], -Mathf.Abs(h[i]), Mathf.Abs(h[i]));
        return transform.localToWorldMatrix.MultiplyPoint3x4(p + center);
    }
    internal override float Enter(Vector3 origin, Vector3 dir, out Vector3 normal)
    {
        // slab test in the box's own space; the local ray's parameter is still the world distance
        Matrix4x4 w2l = transform.worldToLocalMatrix;
        Vector3 o = w2l.MultiplyPoint3x4(origin) - center, d = w2l.MultiplyVector(dir);
        float tIn = float.NegativeInfinity, tOut = float.PositiveInfinity;
        int axis = -1;
        normal = default;
        for (int i = 0; i < 3; i++)
        {
            float h = Mathf.Abs(size[i]) * 0.5f;
            if (Mathf.Abs(d[i]) < 1e-12f) { if (o[i] < -h || o[i] > h) return -1f; continue; }
            float t1 = (-h - o[i]) / d[i], t2 = (h - o[i]) / d[i];
            if (t1 > t2) (t1, t2) = (t2, t1);
            if (t1 > tIn) { tIn = t1; axis = i; }
            if (t2 < tOut) tOut = t2;
            if (tIn > tOut) return -1f;
        }
        if (axis < 0 || tIn < 0f) return -1f; // no entry ahead (origin inside)
        float s = d[axis] > 0f ? -1f : 1f;
        // a face normal goes to world space through the transpose of worldToLocal
        normal = (new Vector3(w2l[axis, 0], w2l[axis, 1], w2l[axis, 2]) * s).normalized;
        return tIn;
    }
}

public class SphereCollider : Collider
{
    public Vector3 center;
    public float radius = 0.5f;
    private float WorldRadius { get { Vector3 s = transform.lossyScale; return radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z)); } }
    public override Bounds bounds => new(transform.TransformPoint(center), Vector3.one * (2f * WorldRadius));
    public override Vector3 ClosestPoint(Vector3 position)
    {
        Vector3 c = transform.TransformPoint(center), v = position - c;
        return v.magnitude <= WorldRadius ? position : c + v.normalized * WorldRadius;
    }
    internal override float Enter(Vector3 origin, Vector3 dir, out Vector3 normal)
    {
        Vector3 c = transform.TransformPoint(center), oc = origin - c;
        float r = WorldRadius, b = Vector3.Dot(oc, dir), q = oc.sqrMagnitude - r * r, disc = b * b - q;
        normal = default;
        if (q <= 0f || disc < 0f) return -1f;
        float t = -b - Mathf.Sqrt(disc);
        if (t < 0f) return -1f;
        normal = (origin + dir * t - c).normalized;
        return t;
    }
}

public struct JointSpring { public float spring, damper, targetPosition; }
public struct WheelFrictionCurve { public float extremumSlip, extremumValue, asymptoteSlip, asymptoteValue, stiffness; }

public class WheelCollider : Collider
{
    public float radius = 0.5f, suspensionDistance = 0.3f, mass = 20f, wheelDampingRate = 0.25f;
    public float motorTorque, brakeTorque, steerAngle;
    public Vector3 center;
    public JointSpring suspensionSpring = new() { spring = 35000f, damper = 4500f, targetPosition = 0.5f };
    public WheelFrictionCurve forwardFriction = new() { extremumSlip = 0.4f, extremumValue = 1f, asymptoteSlip = 0.8f, asymptoteValue = 0.5f, stiffness = 1f };
    public WheelFrictionCurve sidewaysFriction = new() { extremumSlip = 0.2f, extremumValue = 1f, asymptoteSlip = 0.5f, asymptoteValue = 0.75f, stiffness = 1f };
    public bool isGrounded => false;
}

public class Rigidbody : Component
{
    public float mass = 1f, drag, angularDrag = 0.05f;
    public Vector3 velocity, angularVelocity, centerOfMass;
    public bool isKinematic, useGravity = true;
    public RigidbodyInterpolation interpolation;
    public Vector3 force; // sum of AddForce since the last FixedUpdate pass (cleared by EngineLoop)
    public Vector3 position { get => transform.position; set => transform.position = value; }
    public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
    public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force) => this.force += force;
    public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force) => this.force += force;
    public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force) { }
    public void MovePosition(Vector3 position) => transform.position = position;
    public void MoveRotation(Quaternion rot) => transform.rotation = rot;
}

public struct Ray
{
    public Vector3 origin, direction;
    public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
}

public struct RaycastHit
{
    public Vector3 point, normal;
    public float distance;
    public Collider collider;
    public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
    public Transform transform => collider != null ? collider.transform : null;
}

public struct LayerMask
{
    private static readonly string[] Names = new string[32];
    static LayerMask() { Names[0] = "Default"; Names[6] = "Props"; Names[8] = "Room"; Names[11] = "Colliders"; Names[30] = "Vehicle"; }
    public int value;
    public static implicit operator int(LayerMask m) => m.value;
    public static implicit operator LayerMask(int v) => new() { value = v };
    public static int NameToLayer(string layerName) => Array.IndexOf(Names, layerName);
    public static int GetMask(params string[] layerNames)
    {
        int m = 0;
        foreach (string n in layerNames) { int l = NameToLayer(n); if (l >= 0) m |= 1 << l; }
        return m;
    }
}

public static class Physics
{
    private static readonly HashSet<(Collider, Collider)> Ignored = new();

    public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
    {
        if (ignore) Ignored.Add((collider1, collider2)); else Ignored.Remove((collider1, collider2));
    }

    public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = -5, Q queryTriggerInteraction = Q.UseGlobal)
    {
        var hits = new List<RaycastHit>();
        if (direction.sqrMagnitude == 0f) return hits.ToArray();
        Vector3 dir = direction.normalized;
        foreach (Collider c in Object.FindObjectsOfType<Collider>())
        {
            if (c == null || !c.enabled || c is WheelCollider || !c.gameObject.activeInHierarchy
                || (layerMask & (1 << c.gameObject.layer)) == 0
                || (c.isTrigger && queryTriggerInteraction == Q.Ignore)) continue;
            float t = c.Enter(origin, dir, out Vector3 n);
            if (t >= 0f && t <= maxDistance)
                hits.Add(new RaycastHit { point = origin + dir * t, normal = n, distance = t, collider = c });
        }
        hits.Sort((a, b) => a.distance.CompareTo(b.distance));
        return hits.ToArray();
    }
    public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = -5, Q queryTriggerInteraction = Q.UseGlobal) =>
        RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);

    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = -5, Q queryTriggerInteraction = Q.UseGlobal)
    {
        RaycastHit[] all = RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
        hitInfo = all.Length > 0 ? all[0] : default;
        return all.Length > 0;
    }
    public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = -5, Q queryTriggerInteraction = Q.UseGlobal) =>
        Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);
    public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = -5, Q queryTriggerInteraction = Q.UseGlobal) =>
        Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

    public static bool Linecast(Vector3 start, Vector3 end, int layerMask = -5, Q queryTriggerInteraction = Q.UseGlobal) =>
        Linecast(start, end, out _, layerMask, queryTriggerInteraction);
    public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = -5, Q queryTriggerInteraction = Q.UseGlobal) =>
        Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);
}
