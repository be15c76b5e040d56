using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace GolfCart;

/// <summary>
/// Puts a cart out at the ship's magnet, and keeps a cart that hangs on the magnet in the game's
/// save, so it comes back there when the save loads.
/// </summary>
[HarmonyPatch]
internal static class Save
{
    private const string OnMagnetKey = "zenlebex.golfcart.onMagnet";

    /// <summary>
    /// Host only: a cart at the magnet point, <paramref name="distance"/> out along it. In orbit
    /// it goes onto the magnet; landed it stands on the ground behind the ship.
    /// </summary>
    internal static Cart SpawnOnMagnet(StartOfRound round, float distance, bool restored = false)
    {
        if (!Net.IsHost || Registry.Prefab == null) return null;
        Transform magnet = round.magnetPoint;
        Vector3 spot = magnet.position + magnet.forward * distance;
        GameObject go = Object.Instantiate(Registry.Prefab, spot, Quaternion.LookRotation(-magnet.forward));
        Cart cart = go.GetComponent<Cart>();
        // Set before the cart's Start, which gives a new cart its bag.
        cart.RestoredFromSave = restored;
        if (!round.inShipPhase && Physics.Raycast(spot + Vector3.up * 5f, Vector3.down, out RaycastHit hit, 50f,
                round.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
            go.transform.position = hit.point + Vector3.up * Patches.Drop(cart.Vc);
        go.GetComponent<NetworkObject>().Spawn();
        if (round.inShipPhase) cart.Vc.StartMagneting();
        return cart;
    }

    [HarmonyPatch(typeof(GameNetworkManager), nameof(GameNetworkManager.SaveGame))]
    [HarmonyPostfix]
    private static void SaveGame(GameNetworkManager __instance)
    {
        if (!Net.IsHost) return;
        // Only a cart on the magnet goes with the ship; one left landed is not kept.
        bool onMagnet = Cart.All.Exists(c => c != null && c.Vc != null && c.Vc.magnetedToShip && !c.Vc.carDestroyed);
        ES3.Save(OnMagnetKey, onMagnet, __instance.currentSaveFileName);
    }

    [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.LoadShipGrabbableItems))]
    [HarmonyPostfix]
    private static void LoadShip(StartOfRound __instance)
    {
        if (Net.IsHost && ES3.Load(OnMagnetKey, GameNetworkManager.Instance.currentSaveFileName, false))
            SpawnOnMagnet(__instance, 5f, true);
    }
}
