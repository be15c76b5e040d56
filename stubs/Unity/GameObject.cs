// Stand-in for the Unity engine's GameObject (not the real engine): components, activation, lookups.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public sealed class GameObject : Object
{
    internal static readonly List<GameObject> all = new();
    internal readonly List<Component> components = new();
    internal bool activeSelfRaw = true;

    public Transform transform { get; }
    /// <summary>
    /// Any int is kept here, while Unity accepts only layers 0 to 31 and logs an error for others.
    /// </summary>
    public int layer { get; set; }

    public GameObject(string name)
    {
        this.name = name;
        transform = new Transform { gameObject = this };
        components.Add(transform);
        all.Add(this);
    }

    public bool activeSelf => activeSelfRaw;
    public bool activeInHierarchy => activeSelfRaw && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

    public void SetActive(bool value)
    {
        if (activeSelfRaw != value) Transform.TrackActivation(transform, () => activeSelfRaw = value);
    }

    internal void Activated(bool on)
    {
        foreach (var m in components.OfType<MonoBehaviour>().ToArray())
        {
            if (m.destroyed) continue;
            if (on)
            {
                if (!m.awoken) { m.awoken = true; EngineLoop.Invoke(m, "Awake"); }
                if (m._enabled && !m.destroyed) EngineLoop.Invoke(m, "OnEnable");
            }
            else if (m.awoken)
            {
                if (m._enabled) EngineLoop.Invoke(m, "OnDisable");
                m.StopAllCoroutines();
            }
        }
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    public Component AddComponent(Type componentType)
    {
        var c = (Component)Activator.CreateInstance(componentType, true);
        c.gameObject = this;
        components.Add(c);
        if (c is MonoBehaviour m && activeInHierarchy)
        {
            m.awoken = true;
            EngineLoop.Invoke(m, "Awake");
            if (m._enabled && !m.destroyed) EngineLoop.Invoke(m, "OnEnable");
        }
        return c;
    }

    public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
    public T[] GetComponents<T>() => components.OfType<T>().ToArray();
    public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
    public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
        transform.Tree().Where(t => includeInactive || t.gameObject.activeInHierarchy)
            .SelectMany(t => t.gameObject.components.OfType<T>()).ToArray();
    public T GetComponentInParent<T>(bool includeInactive = false)
    {
        for (var t = transform; t != null; t = t.parent)
            if ((includeInactive || t.gameObject.activeInHierarchy) && t.gameObject.TryGetComponent(out T c)) return c;
        return default;
    }
}
