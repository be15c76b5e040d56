// Stand-in for the Unity engine's UnityEvent (not the real engine): runtime listeners only.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events;

public delegate void UnityAction<T0>(T0 arg0);

[Serializable]
public abstract class UnityEventBase { }

[Serializable]
public class UnityEvent<T0> : UnityEventBase
{
    readonly List<UnityAction<T0>> calls = new();
    public void AddListener(UnityAction<T0> call) => calls.Add(call);
    public void Invoke(T0 arg0) { foreach (var c in calls.ToArray()) c(arg0); }
}
