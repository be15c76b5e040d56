using System;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace GolfCart;

/// <summary>
/// What the tow hitch needs of Heavy Scrap's items. The mod is looked up by name, so the cart
/// works without it and then tows nothing.
/// </summary>
internal static class Tow
{
    private const string HeavyScrapGuid = "HeavyScrap";
    private const string CargoTypeName = "HeavyScrap.HeavyScrapItem";

    /// <summary>Heavy Scrap's item type, or null without that mod.</summary>
    internal static Type CargoType =>
        Chainloader.PluginInfos.TryGetValue(HeavyScrapGuid, out PluginInfo info) && info.Instance != null
            ? info.Instance.GetType().Assembly.GetType(CargoTypeName) : null;

    internal static bool IsCargo(GrabbableObject item) =>
        item != null && CargoType != null && CargoType.IsInstanceOfType(item);

    /// <summary>Lying free: not held, carried, towed or riding in a vehicle.</summary>
    internal static bool Loose(GrabbableObject item) =>
        !item.isHeld && !item.isHeldByEnemy && !Carried(item) && item.parentObject == null
        && item.GetComponentInParent<VehicleController>() == null;

    internal static bool Carried(GrabbableObject item) => item.playerHeldBy != null || item.isPocketed;

    /// <summary>The nearest loose heavy item within the radius of the point, or null.</summary>
    internal static GrabbableObject Nearest(Vector3 point, float radius)
    {
        GrabbableObject best = null;
        foreach (GrabbableObject g in UnityEngine.Object.FindObjectsOfType<GrabbableObject>())
        {
            if (!IsCargo(g) || !Loose(g)) continue;
            float d = Vector3.Distance(g.transform.position, point);
            if (d <= radius) { best = g; radius = d; }
        }
        return best;
    }

    internal static string Name(GrabbableObject item) =>
        item == null ? "nothing" : item.itemProperties != null ? item.itemProperties.itemName : item.name;

    /// <summary>Half the item's length along its facing, from its box collider.</summary>
    internal static float HalfLength(GrabbableObject item)
    {
        BoxCollider box = item.GetComponent<BoxCollider>();
        return box != null ? box.size.z * Mathf.Abs(item.transform.lossyScale.z) * 0.5f : 0.5f;
    }

    /// <summary>Sets the item down on the floor point, at rest, keeping its heading.</summary>
    internal static void Land(GrabbableObject item, Vector3 floor)
    {
        Vector3 rest = item.itemProperties != null ? item.itemProperties.restingRotation : Vector3.zero;
        item.transform.SetPositionAndRotation(floor, Quaternion.Euler(rest.x, item.transform.eulerAngles.y, rest.z));
        item.startFallingPosition = item.targetFloorPosition = floor;
        item.fallTime = 1f;
        item.hasHitGround = item.reachedFloorTarget = true;
    }
}
