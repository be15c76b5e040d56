// Stand-in for the Unity engine's Transform (not the real engine): hierarchy, local and world pose, point and vector conversions.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public class Transform : Component
{
    internal Transform _parent;
    internal readonly List<Transform> children = new();
    internal Transform() { }

    public Vector3 localPosition { get; set; }
    public Quaternion localRotation { get; set; } = Quaternion.identity;
    public Vector3 localScale { get; set; } = Vector3.one;

    public Transform parent { get => _parent; set => SetParent(value, true); }
    public Transform root => _parent == null ? this : _parent.root;

    internal IEnumerable<Transform> Tree() => children.ToList().SelectMany(c => c.Tree()).Prepend(this);
    internal void Attach(Transform p) { _parent?.children.Remove(this); _parent = p; p?.children.Add(this); }

    internal static void TrackActivation(Transform top, Action change)
    {
        var was = top.Tree().Select(t => (t.gameObject, t.gameObject.activeInHierarchy)).ToList();
        change();
        foreach (var (g, on) in was) if (!g.destroyed && g.activeInHierarchy != on) g.Activated(!on);
    }

    public void SetParent(Transform p) => SetParent(p, true);
    public void SetParent(Transform p, bool worldPositionStays)
    {
        if (p == _parent) return;
        if (p != null && p.IsChildOf(this)) { Console.Error.WriteLine($"Can't parent {name} under its own child {p.name}"); return; }
        Vector3 pos = position; Quaternion rot = rotation;
        Vector3 ax = TransformVector(new Vector3(1, 0, 0)), ay = TransformVector(new Vector3(0, 1, 0)), az = TransformVector(new Vector3(0, 0, 1));
        TrackActivation(this, () =>
        {
            Attach(p);
            if (!worldPositionStays) return;
            position = pos; rotation = rot;
            localScale = new Vector3(Fit(ax, new Vector3(1, 0, 0)), Fit(ay, new Vector3(0, 1, 0)), Fit(az, new Vector3(0, 0, 1)));
        });
    }

    float Fit(Vector3 world, Vector3 axis)
    {
        Vector3 u = _parent == null ? localRotation * axis : _parent.TransformVector(localRotation * axis);
        return Vector3.Dot(world, u) / Vector3.Dot(u, u);
    }

    public Vector3 position
    {
        get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
        set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
    }
    public Quaternion rotation
    {
        get => _parent == null ? localRotation : _parent.rotation * localRotation;
        set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
    }
    public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
    public Vector3 forward => rotation * new Vector3(0, 0, 1);
    public Vector3 up => rotation * new Vector3(0, 1, 0);

    public Vector3 lossyScale
    {
        get
        {
            Quaternion r = rotation;
            Vector3 x = new(1, 0, 0), y = new(0, 1, 0), z = new(0, 0, 1);
            return new Vector3(Vector3.Dot(r * x, TransformVector(x)), Vector3.Dot(r * y, TransformVector(y)), Vector3.Dot(r * z, TransformVector(z)));
        }
    }

    static Vector3 Div(Vector3 a, Vector3 b) => new(a.x / b.x, a.y / b.y, a.z / b.z);
    public Vector3 TransformPoint(Vector3 p)
    {
        Vector3 v = localPosition + localRotation * Vector3.Scale(localScale, p);
        return _parent == null ? v : _parent.TransformPoint(v);
    }
    public Vector3 InverseTransformPoint(Vector3 p)
    {
        Vector3 v = _parent == null ? p : _parent.InverseTransformPoint(p);
        return Div(Quaternion.Inverse(localRotation) * (v - localPosition), localScale);
    }
    public Vector3 TransformVector(Vector3 p)
    {
        Vector3 v = localRotation * Vector3.Scale(localScale, p);
        return _parent == null ? v : _parent.TransformVector(v);
    }
    public Vector3 InverseTransformVector(Vector3 p)
    {
        Vector3 v = _parent == null ? p : _parent.InverseTransformVector(p);
        return Div(Quaternion.Inverse(localRotation) * v, localScale);
    }

    public Matrix4x4 localToWorldMatrix
    {
        get
        {
            var m = Matrix4x4.TRS(localPosition, localRotation, localScale);
            return _parent == null ? m : _parent.localToWorldMatrix * m;
        }
    }
    public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

    public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }

    public bool IsChildOf(Transform parent)
    {
        for (var t = this; t != null; t = t._parent) if (t == parent) return true;
        return false;
    }

    public Transform Find(string n)
    {
        Transform t = this;
        foreach (var part in n.Split('/'))
            if ((t = t.children.FirstOrDefault(c => c.name == part)) == null) return null;
        return t;
    }
}
