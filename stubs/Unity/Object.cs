// Stand-in for the Unity engine's Object base (not the real engine): Unity's null, Instantiate, Destroy, Find, ScriptableObject.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;

namespace UnityEngine;

public class Object
{
    static int _ids;
    int _id = ++_ids;
    string _name = "";
    internal bool destroyed;
    static readonly List<Object> _doomed = new();

    public virtual string name { get => _name; set => _name = value; }
    public HideFlags hideFlags { get; set; }
    public override int GetHashCode() => _id;
    public override bool Equals(object o) => o is Object b ? this == b : o == null && !Alive(this);

    static bool Alive(Object o) => o is not null && !o.destroyed;
    public static bool operator ==(Object a, Object b) => Alive(a) && Alive(b) ? ReferenceEquals(a, b) : Alive(a) == Alive(b);
    public static bool operator !=(Object a, Object b) => !(a == b);

    /// <summary>
    /// DontDestroyOnLoad has an empty body in this stub, while in Unity it keeps the target alive
    /// when a new scene loads.
    /// </summary>
    public static void DontDestroyOnLoad(Object target) { }

    public static void Destroy(Object obj)
    {
        if (Alive(obj) && !_doomed.Contains(obj)) _doomed.Add(obj);
    }

    internal static void FlushDestroyQueue()
    {
        var list = _doomed.ToArray();
        _doomed.Clear();
        foreach (var o in list) DestroyImmediate(o);
    }

    public static void DestroyImmediate(Object obj)
    {
        if (!Alive(obj)) return;
        if (obj is GameObject go)
        {
            var tree = go.transform.Tree().Select(t => t.gameObject).ToList();
            foreach (var g in tree) if (g.activeInHierarchy) g.Activated(false);
            foreach (var g in tree)
                foreach (var m in g.components.OfType<MonoBehaviour>().ToArray())
                    if (m.awoken) EngineLoop.Invoke(m, "OnDestroy");
            go.transform._parent?.children.Remove(go.transform);
            foreach (var g in tree)
            {
                foreach (var c in g.components) c.destroyed = true;
                g.destroyed = true;
                GameObject.all.Remove(g);
            }
        }
        else if (obj is Transform) Console.Error.WriteLine("Can't destroy Transform component of " + obj.name);
        else if (obj is Component c)
        {
            if (c is MonoBehaviour m)
            {
                if (m.awoken && m.isActiveAndEnabled) EngineLoop.Invoke(m, "OnDisable");
                m.StopAllCoroutines();
                if (m.awoken) EngineLoop.Invoke(m, "OnDestroy");
            }
            c.gameObject.components.Remove(c);
            c.destroyed = true;
        }
        else obj.destroyed = true;
    }

    /// <summary>
    /// These search only the components on active GameObjects, so asking for GameObject itself
    /// gives nothing here, while Unity returns the active GameObjects.
    /// </summary>
    public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
    public static T[] FindObjectsOfType<T>() where T : Object =>
        GameObject.all.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();

    public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false, null, default);
    public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false, null, default);
    public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, parent, worldPositionStays, null, default);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone(original, null, false, position, rotation);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Clone(original, parent, false, position, rotation);

    static Object Clone(Object original, Transform parent, bool stays, Vector3? pos, Quaternion rot)
    {
        if (!Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
        if (original is not GameObject && original is not Component)
        {
            // A plain Object is copied field by field with MemberwiseClone, so a field that refers
            // to a list or other class instance still points at the source's copy afterwards.
            var o = (Object)original.MemberwiseClone();
            o._id = ++_ids;
            o.name = original.name + "(Clone)";
            return o;
        }
        var src = original as GameObject ?? ((Component)original).gameObject;
        var map = new Dictionary<object, Object>(ReferenceEqualityComparer.Instance);
        var copy = CopyTree(src, map);
        foreach (var (s, d) in map.ToArray())
            if (s is Component && s is not Transform) CopyFields(s, d, map);
        copy.name = src.name + "(Clone)";
        Transform t = copy.transform, st = src.transform;
        if (pos != null || parent == null || !stays)
        {
            if (parent != null) t.Attach(parent);
            if (pos != null) { t.position = pos.Value; t.rotation = rot; }
            else if (parent == null) { t.localPosition = st.position; t.localRotation = st.rotation; }
        }
        else
        {
            t.localPosition = st.position; t.localRotation = st.rotation; t.localScale = st.lossyScale;
            t.SetParent(parent, true);
        }
        foreach (var x in t.Tree().ToList()) if (x.gameObject.activeInHierarchy) x.gameObject.Activated(true);
        return map[original];
    }

    static GameObject CopyTree(GameObject src, Dictionary<object, Object> map)
    {
        var g = new GameObject(src.name) { layer = src.layer };
        g.activeSelfRaw = src.activeSelf;
        Transform t = g.transform, st = src.transform;
        map[src] = g; map[st] = t;
        t.localPosition = st.localPosition; t.localRotation = st.localRotation; t.localScale = st.localScale;
        foreach (var c in src.components)
        {
            if (c is Transform) continue;
            var n = (Component)Activator.CreateInstance(c.GetType(), true);
            n.gameObject = g;
            if (c is Behaviour b) ((Behaviour)n)._enabled = b._enabled;
            g.components.Add(n);
            map[c] = n;
        }
        foreach (var ch in st.children) CopyTree(ch.gameObject, map).transform.Attach(t);
        return g;
    }

    static readonly object Skip = new();

    static void CopyFields(object s, object d, Dictionary<object, Object> map)
    {
        for (var ty = s.GetType(); ty != null && ty != typeof(object) && ty != typeof(Component) && ty != typeof(Behaviour) && ty != typeof(MonoBehaviour); ty = ty.BaseType)
            foreach (var f in ty.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                if (!(f.IsPublic || f.IsDefined(typeof(SerializeField))) || f.IsDefined(typeof(NonSerializedAttribute)) || f.IsInitOnly) continue;
                var v = Copy(f.GetValue(s), map);
                if (v != Skip) f.SetValue(d, v);
            }
    }

    static object Copy(object v, Dictionary<object, Object> map)
    {
        switch (v)
        {
            case null: case string: return v;
            case Object o: return map.TryGetValue(o, out var c) ? c : o;
            case UnityEventBase: return Activator.CreateInstance(v.GetType());
            case Delegate: return Skip;
            case Array a when a.Rank == 1:
                var na = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) { var e = Copy(a.GetValue(i), map); na.SetValue(e == Skip ? null : e, i); }
                return na;
        }
        var ty = v.GetType();
        if (ty.IsPrimitive || ty.IsEnum) return v;
        if (ty.IsGenericType && ty.GetGenericTypeDefinition() == typeof(List<>))
        {
            var nl = (IList)Activator.CreateInstance(ty);
            foreach (var e in (IList)v) { var x = Copy(e, map); nl.Add(x == Skip ? null : x); }
            return nl;
        }
        if (ty.Namespace?.StartsWith("System") == true) return ty.IsValueType ? v : Skip;
        if (ty.IsValueType) { CopyFields(v, v, map); return v; }
        if (!ty.IsDefined(typeof(SerializableAttribute), false)) return Skip;
        object n;
        try { n = Activator.CreateInstance(ty, true); } catch (MissingMethodException) { return Skip; }
        CopyFields(v, n, map);
        return n;
    }
}

public class ScriptableObject : Object
{
    public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
    /// <summary>
    /// The type is only constructed here, while Unity's ScriptableObject.CreateInstance also calls
    /// the new instance's Awake and OnEnable.
    /// </summary>
    public static ScriptableObject CreateInstance(Type type) => (ScriptableObject)Activator.CreateInstance(type, true);
}
