// Stand-in for the Unity engine (not the real engine): renderers, meshes, materials, LOD groups, lights, audio, particles, animator and camera as plain state.
using System;
using System.Collections.Generic;

namespace UnityEngine;

public class Mesh : Object { public Bounds bounds = new(Vector3.zero, Vector3.one); }
public class Material : Object { }

public class MeshFilter : Component
{
    public Mesh sharedMesh;
}

public class Renderer : Component
{
    public bool enabled = true;
    public Material[] sharedMaterials = Array.Empty<Material>();
}
public class MeshRenderer : Renderer { }
public class ParticleSystemRenderer : Renderer { }

public struct LOD
{
    /// <summary>
    /// The LOD constructor and SetLODs drop their arguments, so nothing keeps the levels Unity
    /// would store and use to switch renderers.
    /// </summary>
    public LOD(float screenRelativeTransitionHeight, Renderer[] renderers) { }
}

public class LODGroup : Component
{
    public bool enabled = true;
    public void SetLODs(LOD[] lods) { }
    public void RecalculateBounds() { }
}

public class Light : Behaviour
{
    public float intensity = 1f, range = 10f;
}

public class AudioSource : Behaviour
{
    public bool loop;
    private bool _playing;
    public bool isPlaying => _playing;
    public void Play() => _playing = true;
    public void Stop() => _playing = false;
}

public class ParticleSystem : Component { }

public class Animator : Behaviour
{
    private readonly Dictionary<string, object> _values = new();
    public void SetInteger(string name, int value) => _values[name] = value;
}

public class Camera : Behaviour { }
