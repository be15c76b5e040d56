// Stand-in for the Heavy Scrap mod (not the real mod): its heavy item type and one heavy crate prefab registered when the game starts.
using System;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using BepInEx;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace HeavyScrap
{
    [BepInPlugin("HeavyScrap", "HeavyScrap", "1.0.0")]
    public class HeavyScrapPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            if (!Harmony.HasAnyPatches("HeavyScrap")) new Harmony("HeavyScrap").PatchAll(typeof(HeavyScrapPlugin).Assembly);
            Logger.LogInfo("HeavyScrap 1.0.0 loaded.");
        }
    }

    public class HeavyScrapItem : PhysicsProp { }

    [HarmonyPatch(typeof(GameNetworkManager), "Start")]
    internal static class CratePrefab
    {
        private static void Postfix()
        {
            NetworkManager net = NetworkManager.Singleton;
            if (net == null || net.NetworkConfig.Prefabs.Prefabs.Any(p => p.Prefab != null && p.Prefab.name == "HeavyCrate")) return;
            var holder = new GameObject("HeavyScrap.Prefabs");
            holder.SetActive(false);
            holder.hideFlags = HideFlags.HideAndDontSave;
            var go = new GameObject("HeavyCrate") { layer = 6 };
            go.transform.SetParent(holder.transform, false);
            var networkObject = go.AddComponent<NetworkObject>();
            typeof(NetworkObject).GetField("GlobalObjectIdHash", BindingFlags.NonPublic | BindingFlags.Instance)
                .SetValue(networkObject, BitConverter.ToUInt32(MD5.HashData(Encoding.UTF8.GetBytes("HeavyScrap.HeavyCrate")), 0));
            var box = go.AddComponent<BoxCollider>();
            box.size = new Vector3(1f, 0.8f, 1.6f);
            Item item = ScriptableObject.CreateInstance<Item>();
            item.name = "HeavyCrate";
            item.itemName = "Heavy crate";
            item.spawnPrefab = go;
            item.twoHanded = true;
            item.weight = 2.5f;
            item.positionOffset = Vector3.zero;
            item.rotationOffset = Vector3.zero;
            item.verticalOffset = 0.4f;
            go.AddComponent<HeavyScrapItem>().itemProperties = item;
            net.AddNetworkPrefab(go);
        }
    }
}
