// Stand-in for the Unity engine's AssetBundle (not the real engine): reads the placeholder text bundle into dormant model hierarchies.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace UnityEngine;

public sealed class AssetBundle : Object
{
    readonly Dictionary<string, GameObject> _assets = new();

    public static AssetBundle LoadFromStream(Stream stream)
    {
        var bundle = new AssetBundle();
        var holder = new GameObject("AssetBundle");
        holder.SetActive(false);
        holder.hideFlags = HideFlags.HideAndDontSave;
        GameObject model = null;
        var parts = new Dictionary<string, Transform>();
        try
        {
            // Disposing the reader closes the caller's stream once loading ends. Unity instead
            // reads a stream-loaded bundle lazily and needs the stream left open until the bundle
            // is unloaded.
            using var reader = new StreamReader(stream);
            for (string line; (line = reader.ReadLine()) != null;)
            {
                string[] w = line.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (w.Length == 0 || w[0].StartsWith("#")) continue;
                if (w[0] == "model" && w.Length == 2)
                {
                    model = new GameObject(w[1]);
                    model.transform.SetParent(holder.transform, false);
                    bundle._assets[w[1]] = model;
                    parts.Clear();
                    continue;
                }
                if (w[0] != "part" || model == null || (w.Length != 9 && w.Length != 11)) throw new FormatException(line);
                float F(int i) => float.Parse(w[i], CultureInfo.InvariantCulture);
                var go = new GameObject(w[1]);
                go.transform.SetParent(w[2] == "-" ? model.transform : parts[w[2]], false);
                go.transform.localPosition = new Vector3(F(3), F(4), F(5));
                go.transform.localScale = new Vector3(F(6), F(7), F(8));
                parts[w[1]] = go.transform;
                if (w.Length == 11 && w[9] == "mesh")
                {
                    go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = w[1] };
                    var mats = new Material[int.Parse(w[10], CultureInfo.InvariantCulture)];
                    for (int i = 0; i < mats.Length; i++) mats[i] = new Material { name = $"{w[1]}_{i}" };
                    go.AddComponent<MeshRenderer>().sharedMaterials = mats;
                }
                else if (w.Length == 11) throw new FormatException(line);
            }
        }
        catch (Exception e) when (e is FormatException or KeyNotFoundException or OverflowException)
        {
            Debug.LogError("AssetBundle: bad placeholder line: " + e.Message);
            model = null;
            bundle._assets.Clear();
        }
        if (bundle._assets.Count > 0) return bundle;
        DestroyImmediate(holder);
        return null;
    }

    public T LoadAsset<T>(string name) where T : Object => _assets.TryGetValue(name, out var o) ? o as T : null;

    public void Unload(bool unloadAllLoadedObjects)
    {
        if (unloadAllLoadedObjects) foreach (var o in _assets.Values) DestroyImmediate(o);
        _assets.Clear();
        destroyed = true;
    }
}
