using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;

namespace GolfCart;

/// <summary>
/// A golf bag: a two-handed scrap item built at runtime from the V-type engine scrap. The golf bag
/// model replaces the donor's mesh. It can be spawned on the floor, straight into a cart's basket,
/// or inside the ship as ship loot.
/// </summary>
internal static class GolfBag
{
    internal const string DisplayName = "Company golf bag";
    internal const int Value = 32;
    internal const int Pounds = 16;

    private static Item _item;

    /// <summary>
    /// False until Build has succeeded, because the item is compared by reference and not by name.
    /// </summary>
    internal static bool IsBag(GrabbableObject prop) => _item != null && prop != null && prop.itemProperties == _item;

    /// <summary>
    /// Builds the bag's network prefab and item once. It needs the network manager, the bag model
    /// and the V-type engine scrap prefab. If any of them is missing, it logs the problem and the
    /// bag stays unavailable.
    /// </summary>
    internal static void Build()
    {
        // Only a finished build sets _item, so a failed build can be tried again on a later call.
        if (_item != null) return;
        var net = Unity.Netcode.NetworkManager.Singleton;
        var model = Registry.BagModel;
        if (net == null || model == null)
        {
            Plugin.Log.LogError("Golf Cart: missing network manager or golf bag model; bag unavailable.");
            return;
        }
        // The donor is the first registered network prefab named "EnginePart" that has a
        // PhysicsProp.
        GameObject donor = net.NetworkConfig.Prefabs.Prefabs.Select(entry => entry.Prefab)
            .FirstOrDefault(go => go != null && go.name == "EnginePart" && go.GetComponent<PhysicsProp>() != null);
        if (donor == null)
        {
            Plugin.Log.LogError("Golf Cart: could not find the V-type engine scrap prefab.");
            return;
        }
        // The holder is inactive, so the copied body stays dormant and out of the scene. It is
        // hidden and kept across scene loads so the prefab outlives every level.
        var holder = new GameObject("GolfCart.BagPrefab");
        holder.SetActive(false);
        holder.hideFlags = HideFlags.HideAndDontSave;
        Object.DontDestroyOnLoad(holder);
        Item item = null;
        try
        {
            // The donor's own mesh goes; the bag model is parented in its place.
            GameObject body = Object.Instantiate(donor, holder.transform, false);
            body.name = "CompanyGolfBag";
            body.transform.localPosition = Vector3.zero;
            body.transform.localRotation = Quaternion.identity;
            body.transform.localScale = Vector3.one;
            Object.DestroyImmediate(body.GetComponent<MeshRenderer>());
            Object.DestroyImmediate(body.GetComponent<MeshFilter>());
            GameObject shown = Object.Instantiate(model, body.transform, false);
            // Every part of the model gets the donor body's layer.
            foreach (Transform part in shown.GetComponentsInChildren<Transform>(true)) part.gameObject.layer = body.layer;
            // Resize the donor's box collider to the bag's extents.
            var box = body.GetComponent<BoxCollider>();
            // The center's y of 0.4975 is half the height of 0.995, so the box runs from the pivot
            // up to 0.995 and the bag can rest with its base at ground level.
            box.size = new Vector3(0.385f, 0.995f, 0.316f);
            box.center = new Vector3(0.03002f, 0.4975f, 0.01775f);
            // Reshape the donor's scan node to cover the bag.
            var scan = body.GetComponentInChildren<ScanNodeProperties>(true);
            // The scan node takes the same center and size as the box.
            scan.transform.localPosition = box.center;
            scan.transform.localRotation = Quaternion.identity;
            scan.transform.localScale = box.size;
            scan.headerText = DisplayName;
            scan.subText = $"Value: ${Value}";
            scan.scrapValue = Value;

            var donorProp = body.GetComponent<PhysicsProp>();
            // This is a copy, so the donor engine's own Item is left unchanged.
            item = Object.Instantiate(donorProp.itemProperties);
            item.name = "CompanyGolfBag";
            item.itemId = 41801;
            item.itemName = DisplayName;
            item.spawnPrefab = body;
            item.twoHanded = true;
            item.twoHandedAnimation = true;
            // 16 / 105 + 1 gives a weight of about 1.152.
            item.weight = Pounds / 105f + 1f;   // 16 lb on the carry meter
            // 32 × 2.5 = 80, so both minValue and maxValue are 80.
            item.maxValue = item.minValue = Mathf.RoundToInt(Value * 2.5f);
            item.spawnPositionTypes = new List<ItemGroup>(); // shop cargo, not indoor spawn
            item.itemSpawnsOnGround = true;
            // Rest right on the ground; when held, sit forward and tilted.
            item.verticalOffset = 0.01f;
            item.restingRotation = Vector3.zero;
            item.rotationOffset = new Vector3(0f, 0f, 65f);
            item.positionOffset = new Vector3(0.4f, -0.18f, 0.12f);
            donorProp.itemProperties = item;
            donorProp.scrapValue = Value;
            donorProp.isInFactory = false;
            // First throws if the model has no MeshRenderer, and the catch below then throws away
            // the whole build.
            donorProp.mainObjectRenderer = shown.GetComponentsInChildren<MeshRenderer>(true).First();
            // No parent sync, so the cart can place the bag in its basket. The fixed id hash gives
            // the prefab the same id on every game.
            var networkObject = body.GetComponent<NetworkObject>();
            networkObject.AutoObjectParentSync = false;
            // The hash is set before AddNetworkPrefab, so the prefab is registered under it. The
            // same string gives the same id on every machine.
            HarmonyLib.AccessTools.Field(typeof(NetworkObject), "GlobalObjectIdHash").SetValue(networkObject, Registry.StableHash("zenlebex.lethalcompany.golfcart.CompanyGolfBag"));
            body.AddComponent<BagPlacement>();
            net.AddNetworkPrefab(body);
            // This is set last, so IsBag, Spawn and RegisterItem only ever see a bag that finished
            // building.
            _item = item;
        }
        catch (System.Exception error)
        {
            // Destroying the holder also destroys the copied body. _item stays null.
            Object.Destroy(holder);
            if (item != null) Object.Destroy(item);
            Plugin.Log.LogError($"Golf Cart: building the golf bag failed: {error}");
        }
    }

    /// <summary>Adds the bag to the round's item list if it is not there yet.</summary>
    internal static void RegisterItem(StartOfRound round)
    {
        var items = round?.allItemsList?.itemsList;
        // The Contains check keeps repeated calls from adding the bag twice.
        if (_item != null && items != null && !items.Contains(_item)) items.Add(_item);
    }

    /// Parents the bag to the ship and marks it as being in the ship room.
    internal static void PlaceInShip(GrabbableObject prop, StartOfRound round)
    {
        prop.transform.SetParent(round.elevatorTransform);
        prop.isInElevator = true;
        prop.isInShipRoom = true;
        // This is read after SetParent, so the value is in ship-local space.
        prop.targetFloorPosition = prop.transform.localPosition;
    }

    /// Spawns one bag (host only). Given a cart, the bag goes into that cart's basket. Inside the
    /// ship's bounds, it goes in as ship loot. Anywhere else, it stays where it was spawned.
    internal static PhysicsProp Spawn(Vector3 worldPosition, Quaternion rotation, Cart basket = null)
    {
        // Clients, and any call before a successful Build, get null.
        if (!Net.IsHost || _item == null) return null;
        PhysicsProp prop = Object.Instantiate(_item.spawnPrefab, worldPosition, rotation).GetComponent<PhysicsProp>();
        StartOfRound round = StartOfRound.Instance;
        // The basket is checked before the ship bounds. Placement happens before the network
        // spawn, so the bag is already placed when it spawns.
        if (basket != null) basket.StockBag(prop);
        else if (round != null && round.shipBounds.bounds.Contains(worldPosition)) PlaceInShip(prop, round);
        prop.NetworkObject.Spawn();
        return prop;
    }
}
