// Stand-in for the Unity engine (not the real engine): renderers, meshes, materials, LOD groups, lights, audio, particles, animator and camera as plain state.
using System;
using System.Collections.Generic;

namespace UnityEngine;

public class Mesh : Object { public Bounds bounds = new(Vector3.zero, Vector3.one); }
public class Material : Object { }
public class AudioClip : Object { }

public class MeshFilter : Component
{
    public Mesh sharedMesh;
    public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
}

public class Renderer : Component
{
    public bool enabled = true;
    public Material[] sharedMaterials = Array.Empty<Material>();
    public Material sharedMaterial
    {
        get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
        set { if (sharedMaterials.Length == 0) sharedMaterials = new Material[1]; sharedMaterials[0] = value; }
    }
    public Material material { get => sharedMaterial; set => sharedMaterial = value; }
    public Material[] materials { get => sharedMaterials; set => sharedMaterials = value; }
    public Bounds bounds
    {
        get
        {
            MeshFilter f = GetComponent<MeshFilter>();
            return f != null && f.sharedMesh != null
                ? Bounds.Around(transform.localToWorldMatrix, f.sharedMesh.bounds.center, f.sharedMesh.bounds.size)
                : new Bounds(transform.position, Vector3.zero);
        }
    }
}
public class MeshRenderer : Renderer { }
public class ParticleSystemRenderer : Renderer { }

public struct LOD
{
    public float screenRelativeTransitionHeight;
    public Renderer[] renderers;
    public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
    {
        this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
        this.renderers = renderers;
    }
}

public class LODGroup : Component
{
    public bool enabled = true;
    public LOD[] lods = Array.Empty<LOD>();
    public int lodCount => lods.Length;
    public void SetLODs(LOD[] lods) => this.lods = (LOD[])lods.Clone();
    public LOD[] GetLODs() => (LOD[])lods.Clone();
    public void RecalculateBounds() { }
}

public enum LightType { Spot = 0, Directional = 1, Point = 2 }

public class Light : Behaviour
{
    public float intensity = 1f, range = 10f, spotAngle = 30f;
    public Color color = Color.white;
    public LightType type = LightType.Point;
}

public class AudioSource : Behaviour
{
    public AudioClip clip;
    public float volume = 1f, pitch = 1f;
    public bool loop, mute;
    private bool _playing;
    public bool isPlaying => _playing;
    public void Play() => _playing = true;
    public void Stop() => _playing = false;
    public void PlayOneShot(AudioClip clip, float volumeScale = 1f) { }
}

public class ParticleSystem : Component
{
    private bool _playing;
    public bool isPlaying => _playing;
    public void Play(bool withChildren = true) => _playing = true;
    public void Stop(bool withChildren = true) => _playing = false;
}

public class Animator : Behaviour
{
    private readonly Dictionary<string, object> _values = new();
    private T Get<T>(string name) => _values.TryGetValue(name, out object v) && v is T t ? t : default;
    public void SetInteger(string name, int value) => _values[name] = value;
    public int GetInteger(string name) => Get<int>(name);
    public void SetBool(string name, bool value) => _values[name] = value;
    public bool GetBool(string name) => Get<bool>(name);
    public void SetFloat(string name, float value) => _values[name] = value;
    public float GetFloat(string name) => Get<float>(name);
    public void SetTrigger(string name) => _values[name] = true;
    public void ResetTrigger(string name) => _values.Remove(name);
}

public class Camera : Behaviour
{
    public float fieldOfView = 60f;
}
