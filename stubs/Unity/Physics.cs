// Stand-in for the Unity engine (not the real engine): colliders, rigidbodies, layers and ray queries against boxes (no simulation).
using System.Collections.Generic;
using Q = UnityEngine.QueryTriggerInteraction;

namespace UnityEngine;

public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }
public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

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
    /// <summary>
    /// The base Collider reports a zero-size box at its position and its own position as the
    /// closest point, while Unity computes these from the collider's real shape.
    /// </summary>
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

public struct JointSpring { public float spring, targetPosition; }
public struct WheelFrictionCurve { public float stiffness; }

public class WheelCollider : Collider
{
    public float radius = 0.5f, suspensionDistance = 0.3f;
    public float motorTorque, brakeTorque;
    public Vector3 center;
    public JointSpring suspensionSpring = new() { spring = 35000f, targetPosition = 0.5f };
    public WheelFrictionCurve forwardFriction = new() { stiffness = 1f };
    public WheelFrictionCurve sidewaysFriction = new() { stiffness = 1f };
}

public class Rigidbody : Component
{
    public float mass = 1f;
    public Vector3 velocity, angularVelocity, centerOfMass;
    public bool isKinematic;
    public Vector3 force; // sum of AddForce since the last FixedUpdate pass (cleared by EngineLoop)
    /// <summary>
    /// The mode argument is ignored, and force just adds up. Unity treats Acceleration and
    /// VelocityChange without regard to mass, and Impulse and VelocityChange as instant velocity
    /// changes.
    /// </summary>
    public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force) => this.force += force;
}

public struct RaycastHit
{
    public Vector3 point, normal;
    public float distance;
    public Collider collider;
    public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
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
        // Hits are sorted nearest first, while Unity's RaycastAll gives no order.
        hits.Sort((a, b) => a.distance.CompareTo(b.distance));
        return hits.ToArray();
    }

    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = -5, Q queryTriggerInteraction = Q.UseGlobal)
    {
        RaycastHit[] all = RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
        hitInfo = all.Length > 0 ? all[0] : default;
        return all.Length > 0;
    }

    public static bool Linecast(Vector3 start, Vector3 end, int layerMask = -5, Q queryTriggerInteraction = Q.UseGlobal) =>
        Linecast(start, end, out _, layerMask, queryTriggerInteraction);
    public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = -5, Q queryTriggerInteraction = Q.UseGlobal) =>
        Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);
}
