using System.Collections;
using HarmonyLib;
using UnityEngine;
using Unity.Netcode;

namespace GolfCart;

/// Where a synced golf bag belongs: loose, in the cart's basket, or in the ship.
/// Goes on the bag item. The server writes the placement when a client synchronizes, and the
/// client puts the bag back in place once it has spawned.
internal sealed class BagPlacement : NetworkBehaviour
{
    const byte Loose = 0, Basket = 1, Ship = 2;

    byte _pending;
    ulong _cartId;
    Vector3 _position;
    Quaternion _rotation;

    /// A bag in a basket sends its cart's id, its floor position and its local rotation;
    /// a bag in the ship only sends that it is there.
    protected override void OnSynchronize<T>(ref BufferSerializer<T> serializer)
    {
        byte where = Loose;
        ulong cart = 0;
        Vector3 pos = Vector3.zero;
        Quaternion rot = Quaternion.identity;

        if (serializer.IsWriter)
        {
            PhysicsProp prop = GetComponent<PhysicsProp>();
            Transform parent = transform.parent;
            // A held bag is sent as Loose, since its holder decides where it goes.
            if (!prop.isHeld && !prop.isHeldByEnemy && parent != null)
            {
                Cart holder = parent.GetComponentInParent<Cart>();
                // Only a bag parented directly to the cart's physics transform counts as in the
                // basket. A bag anywhere else under the cart is sent as Loose.
                if (holder != null && parent == holder.Vc.physicsRegion.physicsTransform)
                {
                    where = Basket;
                    cart = holder.Vc.NetworkObjectId;
                    pos = prop.targetFloorPosition;
                    rot = transform.localRotation;
                }
                else if (StartOfRound.Instance != null && parent == StartOfRound.Instance.elevatorTransform)
                {
                    where = Ship;
                }
            }
        }

        // The reader must read the same fields in the same order. The cart id, position and
        // rotation follow only when the placement is Basket.
        serializer.SerializeValue(ref where);
        if (where == Basket)
        {
            serializer.SerializeValue(ref cart);
            serializer.SerializeValue(ref pos);
            serializer.SerializeValue(ref rot);
        }

        if (serializer.IsReader)
        {
            // This is kept for OnNetworkSpawn, which runs after synchronization has finished.
            _pending = where;
            _cartId = cart;
            _position = pos;
            _rotation = rot;
        }
    }

    public override void OnNetworkSpawn()
    {
        // Clients put the bag back where the server had it.
        if (!IsServer && _pending != Loose)
            StartCoroutine(ResolveParent());
    }

    IEnumerator ResolveParent()
    {
        PhysicsProp prop = GetComponent<PhysicsProp>();
        // The cart may spawn after the bag, so this polls once per frame for up to 10 real-time
        // seconds.
        float deadline = Time.realtimeSinceStartup + 10f;
        while (IsSpawned && !prop.isHeld && !prop.isHeldByEnemy && Time.realtimeSinceStartup < deadline)
        {
            if (_pending == Ship && StartOfRound.Instance != null)
            {
                GolfBag.PlaceInShip(prop, StartOfRound.Instance);
                // Clearing the placement lets a later FallToGround call from InitialFall proceed
                // normally.
                _pending = Loose;
                yield break;
            }
            if (_pending == Basket
                && NetworkManager.SpawnManager.SpawnedObjects.TryGetValue(_cartId, out NetworkObject cartObj)
                && cartObj.TryGetComponent(out Cart cart))
            {
                Place(prop, cart, _position, _rotation);
                _pending = Loose;
                yield break;
            }
            yield return null;
        }
        // This is cleared on every exit. A bag that was despawned or picked up meanwhile is left
        // alone.
        _pending = Loose;
        if (!IsSpawned || prop.isHeld || prop.isHeldByEnemy) yield break;

        // Neither the ship nor the cart ever showed up: let it settle where it spawned.
        Plugin.Log.LogWarning("Golf Cart: golf bag's spawn parent was unavailable; settling it at its spawn position.");
        prop.startFallingPosition = transform.localPosition;
        prop.FallToGround(false, false, default(Vector3));
    }

    /// Puts the bag on the cart's basket at the given local position and rotation, scaled to the
    /// cart, and marks it as already on the ground so it doesn't fall.
    internal static void Place(GrabbableObject prop, Cart cart, Vector3 position, Quaternion rotation)
    {
        Transform parent = cart.Vc.physicsRegion.physicsTransform;
        prop.transform.SetParent(parent, false);
        prop.transform.localPosition = position;
        prop.transform.localRotation = rotation;
        ScaleToCart(prop, parent);
        // The bag is marked as already landed at its basket spot, so the fall logic doesn't move
        // it.
        prop.startFallingPosition = prop.targetFloorPosition = position;
        prop.fallTime = 1f;
        prop.hasHitGround = prop.reachedFloorTarget = true;
        prop.isInElevator = prop.isInShipRoom = cart.Vc.magnetedToShip;
    }

    static void ScaleToCart(GrabbableObject prop, Transform parent)
    {
        Vector3 lossy = parent.lossyScale;
        // The inverse of the parent's world scale keeps the bag at world scale 1. For example, a
        // parent with lossy scale (2, 2, 0.5) gives a local scale of (0.5, 0.5, 2).
        prop.transform.localScale = new Vector3(1f / lossy.x, 1f / lossy.y, 1f / lossy.z);
    }

    /// A spawning bag that is headed for a basket, or already sits on a cart, doesn't fall.
    [HarmonyPatch(typeof(GrabbableObject), "FallToGround")]
    static class InitialFall
    {
        static bool Prefix(GrabbableObject __instance, bool justSpawned)
        {
            if (!justSpawned || !GolfBag.IsBag(__instance)) return true;
            // The fall is skipped only for a bag headed for a basket or already under a cart.
            if (__instance.GetComponent<BagPlacement>()._pending != Basket && __instance.GetComponentInParent<Cart>() == null) return true;
            __instance.originalScale = Vector3.one;
            __instance.targetFloorPosition = __instance.transform.localPosition;
            __instance.reachedFloorTarget = true;
            // Returning false skips the original FallToGround.
            return false;
        }
    }

    /// A bag placed in the basket is scaled to the cart and takes the cart's ship state.
    [HarmonyPatch(typeof(GrabbableObject), "OnPlaceObject")]
    static class BasketDrop
    {
        static void Postfix(GrabbableObject __instance)
        {
            if (!GolfBag.IsBag(__instance)) return;
            Cart cart = __instance.GetComponentInParent<Cart>();
            if (cart == null || __instance.transform.parent != cart.Vc.physicsRegion.physicsTransform) return;
            ScaleToCart(__instance, __instance.transform.parent);
            if (Cart.Local != null)
                Cart.Local.SetItemInElevator(cart.Vc.magnetedToShip, cart.Vc.magnetedToShip, __instance);
        }
    }
}
