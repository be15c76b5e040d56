/*
 * Harmony patches that turn the game's vehicle controller into a golf cart wherever Cart.Of finds
 * a Cart for that controller, and leave every other vehicle to the vanilla code. The cart gets its
 * own input mapping, wheel torque, steering limits, ship-magnet placement and a breakdown path
 * that skips the explosion. GetVehicleInput picks the pedals and gear each frame, and the Update
 * postfix turns them into wheel torque. DestroyCar's prefix, the landmine explosion prefix and
 * DestroyCar's finalizer share the static SuppressExplosion flag, in that order. The plugin's
 * Awake binds the config entries, applies every patch in the assembly and links setting changes to
 * the network broadcast and to headlight brightness.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace GolfCart;

/// <summary>
/// Each patch first asks Cart.Of whether the controller is a golf cart and returns early, or lets
/// vanilla run, when it is not.
/// </summary>
[HarmonyPatch(typeof(VehicleController))]
internal static class Patches
{
    /// <summary>
    /// By-reference accessors to private controller fields, resolved once when the class
    /// initializes, so patches can read and assign them like locals.
    /// </summary>
    private static readonly AccessTools.FieldRef<VehicleController, bool> GearBoost =
        AccessTools.FieldRefAccess<VehicleController, bool>("switchGearsBoostEnabled");
    private static readonly AccessTools.FieldRef<VehicleController, bool> KeyInHand =
        AccessTools.FieldRefAccess<VehicleController, bool>("keyIsInDriverHand");
    private static readonly AccessTools.FieldRef<VehicleController, float> MagnetRotationTime =
        AccessTools.FieldRefAccess<VehicleController, float>("magnetRotationTime");
    private static readonly AccessTools.FieldRef<VehicleController, Vector3> MagnetTargetPosition =
        AccessTools.FieldRefAccess<VehicleController, Vector3>("magnetTargetPosition");
    private static readonly AccessTools.FieldRef<VehicleController, Vector3> MagnetStartPosition =
        AccessTools.FieldRefAccess<VehicleController, Vector3>("magnetStartPosition");
    private static readonly AccessTools.FieldRef<VehicleController, Quaternion> MagnetTargetRotation =
        AccessTools.FieldRefAccess<VehicleController, Quaternion>("magnetTargetRotation");
    private static readonly AccessTools.FieldRef<VehicleController, Quaternion> MagnetStartRotation =
        AccessTools.FieldRefAccess<VehicleController, Quaternion>("magnetStartRotation");
    private static readonly AccessTools.FieldRef<VehicleController, Vector3> VelocityAtMagnetStart =
        AccessTools.FieldRefAccess<VehicleController, Vector3>("averageVelocityAtMagnetStart");

    /// <summary>Vanilla's explosion is dropped while the cart breaks down silently.</summary>
    internal static bool SuppressExplosion;

    /// <summary>
    /// The local player's client id as an int, the form the server RPCs below take.
    /// </summary>
    private static int LocalId => (int)Cart.Local.playerClientId;
    /// <summary>
    /// Builds a new array of the four wheel colliders in a fixed order; entries can be null, so
    /// every caller skips nulls.
    /// </summary>
    private static WheelCollider[] Wheels(VehicleController vc) =>
        new[] { vc.FrontLeftWheel, vc.FrontRightWheel, vc.BackLeftWheel, vc.BackRightWheel };

    [HarmonyPatch(nameof(VehicleController.Start))]
    [HarmonyPostfix]
    private static void Start(VehicleController __instance)
    {
        // A controller with no Cart is a normal vehicle and keeps the vanilla setup.
        Cart cart = Cart.Of(__instance);
        if (cart == null) return;
        // The centre of mass comes from the cart's own comLocal and replaces the controller's
        // default.
        __instance.mainRigidbody.centerOfMass = cart.comLocal;
        cart.RefreshSeats();
        // Only the server spawns the bag, and not for a cart restored from a save, so each new
        // cart gets exactly one bag.
        if (__instance.IsServer && !cart.RestoredFromSave)
        {
            // A fresh cart comes with a golf bag in its basket.
            GolfBag.Spawn(
                __instance.physicsRegion.physicsTransform.TransformPoint(cart.basketFloorLocal),
                cart.transform.rotation,
                cart);
        }
    }

    /// <summary>
    /// Runs after vanilla sets friction, so these stiffness values replace vanilla's on each cart
    /// wheel.
    /// </summary>
    [HarmonyPatch(nameof(VehicleController.SetWheelFriction))]
    [HarmonyPostfix]
    private static void SetWheelFriction(VehicleController __instance)
    {
        if (Cart.Of(__instance) == null) return;
        foreach (WheelCollider c in Wheels(__instance))
        {
            if (c == null) continue;
            // WheelFrictionCurve is a struct: it is copied out, changed and assigned back, or the
            // change would be lost. Sideways grip (3.5) is set higher than forward grip (2.5).
            WheelFrictionCurve f = c.forwardFriction; f.stiffness = 2.5f; c.forwardFriction = f;
            WheelFrictionCurve s = c.sidewaysFriction; s.stiffness = 3.5f; c.sidewaysFriction = s;
        }
    }

    [HarmonyPatch(nameof(VehicleController.TakeControlOfVehicle))]
    [HarmonyPostfix]
    private static void TakeControl(VehicleController __instance)
    {
        // Only the local driver of a cart acts here; passengers and other clients return at once.
        if (Cart.Of(__instance) == null || !__instance.localPlayerInControl || Cart.Local == null) return;
        // An unstarted cart starts when the driver takes the wheel.
        if (!__instance.ignitionStarted)
        {
            __instance.SetIgnition(true);
            // Clearing the key-in-hand flag skips the key animation, and the server RPC tells the
            // other clients that the ignition is on.
            KeyInHand(__instance) = false;
            __instance.StartIgnitionServerRpc(LocalId);
        }
        // Sit in the driver pose.
        Cart.Local.playerBodyAnimator.SetInteger("SA_CarAnim", 1);
        // Lights on when it's dark (indoors counts as dark too).
        if (Plugin.AutoLights.Value && IsDark() && __instance.headlightsContainer != null
            && !__instance.headlightsContainer.activeSelf)
            __instance.ToggleHeadlightsLocalClient();
    }

    /// <summary>
    /// True indoors whatever the time. Outside, true once the normalized day passes 0.62 or under
    /// eclipsed or foggy weather. False when there is no TimeOfDay instance.
    /// </summary>
    private static bool IsDark()
    {
        PlayerControllerB p = Cart.Local;
        if (p != null && p.isInsideFactory) return true;
        TimeOfDay tod = TimeOfDay.Instance;
        return tod != null && (tod.normalizedTimeOfDay > 0.62f || tod.currentLevelWeather == LevelWeatherType.Eclipsed
                               || tod.currentLevelWeather == LevelWeatherType.Foggy);
    }

    [HarmonyPatch(nameof(VehicleController.LoseControlOfVehicle))]
    [HarmonyPostfix]
    private static void LoseControl(VehicleController __instance)
    {
        if (Cart.Of(__instance) == null || Cart.Local == null) return;
        // Getting out releases a held horn and cuts the engine.
        if (__instance.honkingHorn) __instance.SetHonkingLocalClient(false);
        // A destroyed cart keeps its ignition state; otherwise leaving the seat turns the engine
        // off locally and on the server.
        if (__instance.ignitionStarted && !__instance.carDestroyed)
        {
            __instance.SetIgnition(false);
            __instance.RemoveKeyFromIgnitionServerRpc(LocalId);
        }
    }

    [HarmonyPatch(nameof(VehicleController.GetVehicleInput))]
    [HarmonyPostfix]
    private static void GetVehicleInput(VehicleController __instance)
    {
        Cart cart = Cart.Of(__instance);
        // Runs after vanilla reads input, so the pedal, gear and steering values set here replace
        // vanilla's.
        if (cart == null || !__instance.localPlayerInControl || cart.Rb == null) return;
        VehicleController vc = __instance;
        float steer = vc.moveInputVector.x;
        float fwd = vc.moveInputVector.y;
        // Forward speed along the body.
        float speed = Vector3.Dot(cart.Rb.velocity, vc.transform.forward);
        CarGearShift want = vc.gear;
        // The cart uses Park as its forward gear: UpdatePostfix drives forward only when the gear
        // is Park and the drive pedal is down.
        bool drive = false, brake = false;
        if (fwd > 0.1f)
        {
            cart.ReverseHold = 0f;
            // Forward input while rolling backward faster than 0.5 m/s brakes first; at lower
            // speeds it shifts to Park and drives.
            if (speed < -0.5f) brake = true;
            else { want = CarGearShift.Park; drive = true; }
        }
        else if (fwd < -0.1f)
        {
            // Back input brakes while moving forward; reverse engages after a quarter
            // second of steady input, or at once when already in reverse.
            if (speed > 0.5f)
            {
                brake = true;
                cart.ReverseHold = 0f;
            }
            else
            {
                // ReverseHold counts how long back input has been held at low speed. Forward
                // input, neutral input or braking from forward motion resets it, so only an
                // unbroken hold over 0.25 s shifts to reverse.
                cart.ReverseHold += Time.deltaTime;
                if (cart.ReverseHold > 0.25f || vc.gear == CarGearShift.Reverse)
                {
                    want = CarGearShift.Reverse;
                    drive = true;
                }
                else brake = true;
            }
        }
        else cart.ReverseHold = 0f;
        vc.drivePedalPressed = drive;
        vc.brakePedalPressed = brake;
        // Gear changes go to the server only when the wanted gear differs. This mapping never asks
        // for Drive, so no shift to Drive is sent from here.
        if (want != vc.gear && want != CarGearShift.Drive)
        {
            vc.gear = want;
            vc.ShiftToGearServerRpc((int)want, LocalId);
        }
        // The steering limit falls from 30 at rest to 14 at top speed. For example, with TopSpeed
        // 10 and speed 5, Lerp(30, 14, 0.5) = 22, so full right stick targets 22/15 ≈ 1.47.
        float maxSpeed = Mathf.Lerp(30f, 14f, Mathf.Clamp01(Mathf.Abs(speed) / Mathf.Max(1f, Settings.TopSpeed)));
        float target = steer * maxSpeed / 15f;
        // The steering value moves 3 units per second while the stick is held and returns to
        // centre at 5 per second.
        float rate = Mathf.Abs(steer) > 0.1f ? 3f : 5f;
        vc.steeringInput = Mathf.MoveTowards(vc.steeringInput, target, rate * Time.deltaTime);
    }

    /// <summary>
    /// The prefix and postfix on Update run around the vanilla body, so the boost is off before it
    /// runs and the torque is set after it.
    /// </summary>
    [HarmonyPatch(nameof(VehicleController.Update))]
    [HarmonyPrefix]
    private static void UpdatePrefix(VehicleController __instance)
    {
        // Force the gear-shift boost off before the base Update runs.
        if (Cart.Of(__instance) != null) GearBoost(__instance) = false;
    }

    [HarmonyPatch(nameof(VehicleController.Update))]
    [HarmonyPostfix]
    private static void UpdatePostfix(VehicleController __instance)
    {
        Cart cart = Cart.Of(__instance);
        if (cart == null || cart.Rb == null) return;
        VehicleController vc = __instance;
        // Only the owning client with the local driver, a running engine, an intact cart and no
        // ship magnet sets wheel torque; every other case keeps vanilla's values.
        if (!vc.IsOwner || !vc.localPlayerInControl || !vc.ignitionStarted || vc.carDestroyed
            || vc.magnetedToShip) return;
        float fwdSpeed = Vector3.Dot(cart.Rb.velocity, vc.transform.forward);
        // Brakes: 2000 holds the cart still, 250 lets it coast.
        float maxTorque = cart.Rb.mass * (Settings.TopSpeed / 2.5f) * 0.36f / 4f * 1.6f;
        // maxTorque is mass × TopSpeed/2.5 × 0.36/4 × 1.6. With TopSpeed 10 that is mass × 0.576.
        float motorTorque, brakeTorque;
        if (vc.drivePedalPressed && vc.gear == CarGearShift.Park)
        {
            // Full torque up to 70% of top speed, then a linear taper to zero at top speed. With
            // TopSpeed 10 at 8 m/s: (10−8)/3 ≈ 0.67.
            float taper = Mathf.Clamp01((Settings.TopSpeed - fwdSpeed) / (Settings.TopSpeed * 0.3f));
            // cart.Torque ramps towards its target by at most 1.5 × maxTorque per second, so it
            // takes about two thirds of a second to go from zero to full.
            cart.Torque = Mathf.MoveTowards(cart.Torque, maxTorque * taper, maxTorque * 1.5f * Time.deltaTime);
            motorTorque = cart.Torque;
            brakeTorque = 0f;
        }
        else if (vc.drivePedalPressed && vc.gear == CarGearShift.Reverse)
        {
            // Reverse gets 60 per cent of the forward torque, tapering towards the reverse top speed.
            float taper = Mathf.Clamp01((Settings.ReverseSpeed + fwdSpeed) / (Settings.ReverseSpeed * 0.3f));
            // fwdSpeed is negative when backing up. With ReverseSpeed 4 at −3.5 m/s the taper is
            // 0.5/1.2 ≈ 0.42, and it reaches zero at −4.
            cart.Torque = Mathf.MoveTowards(cart.Torque, -maxTorque * 0.6f * taper, maxTorque * 1.5f * Time.deltaTime);
            motorTorque = cart.Torque;
            brakeTorque = 0f;
        }
        else if (vc.brakePedalPressed)
        {
            // Braking and coasting zero the stored torque, so the next drive input ramps up from
            // rest.
            cart.Torque = 0f;
            motorTorque = 0f;
            brakeTorque = 2000f;
        }
        else
        {
            cart.Torque = 0f;
            motorTorque = 0f;
            // Under 0.4 m/s the coasting cart gets the full holding brake, so it does not creep.
            brakeTorque = Mathf.Abs(fwdSpeed) < 0.4f ? 2000f : 250f;
        }
        // The same motor and brake torque go to all four wheels, so the cart is four-wheel drive.
        foreach (WheelCollider c in Wheels(vc))
        {
            if (c == null) continue;
            c.motorTorque = motorTorque;
            c.brakeTorque = brakeTorque;
        }
    }

    /// <summary>
    /// A Harmony prefix that returns false skips the original, so vanilla's stress code never runs
    /// for a cart.
    /// </summary>
    [HarmonyPatch(nameof(VehicleController.SetInternalStress))]
    [HarmonyPrefix]
    private static bool SetInternalStress(VehicleController __instance)
    {
        // The cart takes no internal stress.
        return Cart.Of(__instance) == null;
    }

    [HarmonyPatch("DoTurboBoost")]
    [HarmonyPrefix]
    private static bool DoTurboBoost(VehicleController __instance)
    {
        // For a cart the turbo is refused: the local driver's special trigger animations are
        // cancelled and vanilla's boost is skipped.
        if (Cart.Of(__instance) == null) return true;
        if (__instance.localPlayerInControl && Cart.Local != null)
            Cart.Local.CancelSpecialTriggerAnimations();
        return false;
    }

    [HarmonyPatch("AddTurboBoost")]
    [HarmonyPrefix]
    private static bool AddTurboBoost(VehicleController __instance)
    {
        // Skipping vanilla here means no turbo is added to a cart; the tip explains why.
        if (Cart.Of(__instance) == null) return true;
        if (HUDManager.Instance != null)
            HUDManager.Instance.DisplayTip("Golf Cart", "The turbo doesn't fit the golf cart.");
        return false;
    }

    [HarmonyPatch(nameof(VehicleController.StartMagneting))]
    [HarmonyPrefix]
    private static bool StartMagneting(VehicleController __instance)
    {
        // If the cart-specific fit throws, the error is logged and vanilla's magnet code runs
        // instead.
        if (Cart.Of(__instance) == null) return true;
        try { Magnet(__instance); }
        catch (Exception e)
        {
            Plugin.Log.LogError($"Golf Cart: magnet fit failed, using vanilla's: {e}");
            return true;
        }
        // After a successful fit, vanilla is skipped. This also happens on non-owners, where
        // Magnet returns without doing anything.
        return false;
    }

    /// <summary>
    /// The Cruiser's magnet placement against the ship, with the margins adjusted for
    /// this cart's bounds box and wheel drop.
    /// </summary>
    private static void Magnet(VehicleController vc)
    {
        // Only the owner computes the placement; it reaches the others through MagnetCarServerRpc
        // at the end.
        if (!vc.IsOwner) return;
        StartOfRound sor = StartOfRound.Instance;
        Transform t = vc.transform;
        // The magnet timers, the ship's attachment state and the starting velocity are set before
        // the target is computed, and the body turns kinematic so physics stops moving it.
        vc.magnetTime = 0f;
        MagnetRotationTime(vc) = 0f;
        sor.isObjectAttachedToMagnet = true;
        sor.attachedVehicle = vc;
        vc.magnetedToShip = true;
        VelocityAtMagnetStart(vc) = vc.averageVelocity;
        vc.GetComponent<Rigidbody>().isKinematic = true;

        // Angle between the cart's horizontal heading and the direction facing the magnet point,
        // from 0 to 180 degrees.
        float angle = Vector3.Angle(Quaternion.Euler(0f, t.eulerAngles.y, 0f) * Vector3.forward, -sor.magnetPoint.forward);
        Vector3 euler = t.eulerAngles;
        if (angle < 47f || angle > 133f)
        {
            if (euler.y < 0f) euler.y -= 46f - angle;
            else euler.y += 46f - angle;
        }
        // Yaw and roll snap to the nearest multiple of 90 (130° → 90°), and pitch gets a random
        // tilt of up to 5 degrees either way.
        euler.y = Mathf.Round(euler.y / 90f) * 90f;
        euler.z = Mathf.Round(euler.z / 90f) * 90f;
        euler.x += UnityEngine.Random.Range(-5f, 5f);
        Quaternion target = Quaternion.Euler(euler);
        MagnetTargetRotation(vc) = target;
        MagnetStartRotation(vc) = t.rotation;

        // The cart is turned to the target rotation only while the bounds box is measured, and the
        // original rotation is restored before the start position is stored.
        Quaternion original = t.rotation;
        t.rotation = target;
        BoxCollider box = vc.boundsCollider;
        Vector3 point = box.ClosestPoint(sor.magnetPoint.position) - t.position;
        // The closest box point is moved half the box's vertical extent up or down when it sits
        // above the top or in the lower 40% of the box height.
        if (point.y >= box.bounds.extents.y) point.y -= box.bounds.extents.y / 2f;
        else if (point.y <= box.bounds.extents.y * 0.4f) point.y += box.bounds.extents.y / 2f;
        // Offsetting the magnet point by the contact vector gives the root position that would put
        // that contact point on the magnet.
        point = sor.magnetPoint.position - point;
        Vector3 scale = t.lossyScale;
        Vector3 localCenter = t.InverseTransformPoint(box.transform.TransformPoint(box.center));
        // The box size is turned into root-local units by the ratio of the box's scale to the
        // root's, so FrontZ can rescale it by the root scale alone.
        Vector3 localSize = Vector3.Scale(box.size, Div(box.transform.lossyScale, scale));
        // The Cruiser's own margins (2.5 up, 20.4 back), shifted by the difference between
        // the Cruiser's box and this cart's, and by the difference in drop below the root.
        float z = -20.4f + FrontZ(target, Registry.CruiserBoundsCenter, Registry.CruiserBoundsSize, scale)
                     - FrontZ(target, localCenter, localSize, scale);
        // The vertical margin moves by the difference between this cart's wheel drop and the
        // Cruiser's.
        float y = 2.5f - Registry.CruiserDrop + Drop(vc);
        // Clamping keeps the cart at least as far back and at least as high as the adjusted
        // Cruiser margins allow.
        point.z = Mathf.Min(z, point.z);
        point.y = Mathf.Max(y, point.y);
        // The target is stored in the elevator's local space, so it stays right while the ship
        // moves.
        MagnetTargetPosition(vc) = sor.elevatorTransform.InverseTransformPoint(point);
        t.rotation = original;
        MagnetStartPosition(vc) = t.position;
        // Items are collected before the RPC sends the final position and the rounded angles to
        // the other clients.
        vc.CollectItemsInTruck();
        vc.MagnetCarServerRpc(MagnetTargetPosition(vc), euler, LocalId);
    }

    /// <summary>Vector3 component-wise division.</summary>
    private static Vector3 Div(Vector3 a, Vector3 b) => new(a.x / b.x, a.y / b.y, a.z / b.z);

    /// <summary>
    /// Farthest z reach of a rotated box: its centre's z plus each half size projected on z.
    /// </summary>
    private static float FrontZ(Quaternion q, Vector3 centreRoot, Vector3 sizeRoot, Vector3 ls)
    {
        // The centre and half size are scaled into world units and then rotated. With no rotation
        // the result is just c.z + half.z.
        Vector3 c = Vector3.Scale(centreRoot, ls);
        Vector3 half = Vector3.Scale(sizeRoot, ls) * 0.5f;
        return (q * c).z
             + Mathf.Abs((q * Vector3.right).z) * half.x
             + Mathf.Abs((q * Vector3.up).z) * half.y
             + Mathf.Abs((q * Vector3.forward).z) * half.z;
    }

    /// <summary>
    /// How far the bottoms of the wheels sit below the cart's root, in metres.
    /// </summary>
    internal static float Drop(VehicleController vc)
    {
        // Each wheel's bottom in root space is its local height times the root's y scale, minus
        // the suspension rest offset and the radius, both scaled by the wheel's y scale.
        Transform t = vc.transform;
        // The lowest bottom is negative below the root, and its negation is the drop.
        float lowest = float.MaxValue;
        foreach (WheelCollider w in Wheels(vc))
        {
            if (w == null) continue;
            float yScale = Mathf.Abs(w.transform.lossyScale.y);
            lowest = Mathf.Min(lowest, t.InverseTransformPoint(w.transform.position).y * t.lossyScale.y
                                        - w.suspensionDistance * w.suspensionSpring.targetPosition * yScale
                                        - w.radius * yScale);
        }
        // Fallback when no wheel is set.
        return lowest == float.MaxValue ? 0.55f : -lowest;
    }

    [HarmonyPatch(nameof(VehicleController.DestroyCar))]
    [HarmonyPrefix]
    private static void DestroyCarPrefix(VehicleController __instance)
    {
        // Only a live cart with Explode off takes the breakdown path; with Explode on, vanilla
        // destroys it as it would the Cruiser.
        Cart cart = Cart.Of(__instance);
        if (cart == null || __instance.carDestroyed || Settings.Explode) return;
        // Let go of the controls and leave the cart.
        SuppressExplosion = true;
        PlayerControllerB local = Cart.Local;
        if (local == null) return;
        // Any local rider (driver, passenger or rear seat, LocalRear ≥ 0) is released from the
        // cart.
        if (__instance.localPlayerInControl || __instance.localPlayerInPassengerSeat || cart.LocalRear >= 0)
        {
            local.CancelSpecialTriggerAnimations();
            if (__instance.localPlayerInControl) __instance.LoseControlOfVehicle();
            if (__instance.localPlayerInPassengerSeat) __instance.OnPassengerExit();
            // Both flags are cleared directly after the exit calls, so the local player counts as
            // out of the cart whatever those calls leave set.
            __instance.localPlayerInControl = false;
            __instance.localPlayerInPassengerSeat = false;
            __instance.SetVehicleCollisionForPlayer(true, local);
            // The rider is pushed 4 units away from the cart's centre plus 2 units up, clear of
            // the wreck.
            local.externalForces += (local.transform.position - __instance.transform.position).normalized * 4f
                                  + Vector3.up * 2f;
        }
    }

    // Finalizer rather than Postfix: the flag has to clear even if DestroyCar throws,
    // or normal Cruisers afterwards would skip vanilla's explosion.
    [HarmonyPatch(nameof(VehicleController.DestroyCar))]
    [HarmonyFinalizer]
    private static void DestroyCarFinalizer(VehicleController __instance)
    {
        // Runs only after a breakdown set the flag; otherwise a normal DestroyCar has nothing to
        // undo.
        if (!SuppressExplosion) return;
        SuppressExplosion = false;
        Cart cart = Cart.Of(__instance);
        // Seats are refreshed so the seat state reflects the riders being put off.
        if (cart != null) cart.RefreshSeats();
        // The tip shows to a rear rider or to anyone within 12 metres of the cart.
        if (HUDManager.Instance != null && cart != null
            && (cart.LocalRear >= 0
                || Cart.Local != null && Vector3.Distance(Cart.Local.transform.position, __instance.transform.position) < 12f))
            HUDManager.Instance.DisplayTip("Golf Cart", "The cart broke down.");
    }
}

/// <summary>
/// Patches on other game types that register the cart and bag, list the cart for sale, silence the
/// breakdown explosion and limit the basket.
/// </summary>
[HarmonyPatch]
internal static class OtherPatches
{
    // The network manager and its prefabs exist from here on; BuildPrefab's log names this moment.
    [HarmonyPatch(typeof(GameNetworkManager), nameof(GameNetworkManager.Start))]
    [HarmonyPostfix]
    private static void BuildPrefabs()
    {
        // The cart prefab is built before the golf bag.
        Registry.BuildPrefab();
        GolfBag.Build();
    }

    // Before the round's Start, which loads the ship's saved items by their place in the list.
    [HarmonyPatch(typeof(StartOfRound), "Awake")]
    [HarmonyPostfix]
    private static void RegisterBag(StartOfRound __instance) => GolfBag.RegisterItem(__instance);

    // The Price setting applies when the terminal loads; the cart is listed once.
    [HarmonyPatch(typeof(Terminal), "Start")]
    [HarmonyPostfix]
    private static void ListCart(Terminal __instance)
    {
        // Skips the listing when the prefab failed to build or a vehicle with the same display
        // name is already listed, so reloading the terminal adds no duplicate.
        if (Registry.Prefab == null || __instance.buyableVehicles.Any(v => v.vehicleDisplayName == Registry.DisplayName)) return;
        // The array is rebuilt with the cart appended at the end, and its price is read from the
        // config at this moment.
        __instance.buyableVehicles = __instance.buyableVehicles.Append(new BuyableVehicle
            { vehicleDisplayName = Registry.DisplayName, vehiclePrefab = Registry.Prefab, creditsWorth = Plugin.Price.Value }).ToArray();
    }

    [HarmonyPatch(typeof(Landmine), nameof(Landmine.SpawnExplosion))]
    [HarmonyPrefix]
    private static bool SpawnExplosion()
    {
        // The explosion inside vanilla's DestroyCar is skipped while the cart breaks down.
        return !Patches.SuppressExplosion;
    }

    // Basket capacity: dropping an item onto a full cart is refused.
    [HarmonyPatch(typeof(GrabbableObject), nameof(GrabbableObject.GetPhysicsRegionOfDroppedObject))]
    [HarmonyPostfix]
    private static void DropRegion(GrabbableObject __instance, ref NetworkObject __result, ref Vector3 hitPoint) =>
        Cap(__instance, ref __result, ref hitPoint);

    [HarmonyPatch(typeof(GrabbableObject), nameof(GrabbableObject.GetPhysicsRegionOfDroppedObjectSynced))]
    [HarmonyPostfix]
    private static void DropRegionSynced(GrabbableObject __instance, ref NetworkObject __result, ref Vector3 hitPoint) =>
        Cap(__instance, ref __result, ref hitPoint);

    /// <summary>
    /// Both drop-region patches funnel here, after vanilla has chosen the region the dropped item
    /// lands in.
    /// </summary>
    private static void Cap(GrabbableObject item, ref NetworkObject result, ref Vector3 hitPoint)
    {
        // Nothing changes unless the region is a cart whose basket has no room for this item.
        if (result == null || !result.TryGetComponent<Cart>(out Cart cart) || cart.HasRoomFor(item)) return;
        // The item is not placed in the cart.
        result = null;
        hitPoint = Vector3.zero;
        // Only the player who held the item sees the tip, and only when that is the local player.
        if (HUDManager.Instance != null && item.playerHeldBy != null && item.playerHeldBy == Cart.Local)
            HUDManager.Instance.DisplayTip("Golf Cart",
                $"Basket full ({Settings.BasketCapacity}/{Settings.BasketCapacity}).");
    }
}

/// <summary>
/// Both dependencies are soft: BepInEx loads this plugin after them when present, and without them
/// when absent.
/// </summary>
[BepInPlugin("zenlebex.lethalcompany.golfcart", "GolfCart", "0.2.0")]
[BepInDependency("com.rune580.LethalCompanyInputUtils", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("zenlebex.lethalcompany.modmenu", BepInDependency.DependencyFlags.SoftDependency)]
public class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Static entries set in Awake, so patches and other classes can read settings without a plugin
    /// instance.
    /// </summary>
    internal static ManualLogSource Log = null!;

    internal static ConfigEntry<int> Price = null!;
    internal static ConfigEntry<float> TopSpeed = null!;
    internal static ConfigEntry<float> ReverseSpeed = null!;
    internal static ConfigEntry<int> BasketCapacity = null!;
    internal static ConfigEntry<bool> SelfRighting = null!;
    internal static ConfigEntry<bool> ExplodeAtZeroHp = null!;
    internal static ConfigEntry<bool> HornLures = null!;
    internal static ConfigEntry<bool> Dazzle = null!;
    internal static ConfigEntry<bool> TowHitch = null!;
    internal static ConfigEntry<float> LureRange = null!;
    internal static ConfigEntry<float> DazzleSeconds = null!;
    internal static ConfigEntry<float> DazzleRange = null!;
    internal static ConfigEntry<float> DazzleCooldown = null!;
    internal static ConfigEntry<float> TowLength = null!;
    internal static ConfigEntry<float> HeadlightBrightness = null!;
    internal static ConfigEntry<string> HornKey = null!;
    internal static ConfigEntry<string> LightsKey = null!;
    internal static ConfigEntry<bool> AutoLights = null!;
    internal static bool InputUtilsLoaded;

    /// <summary>
    /// One Harmony instance with a fixed id; PatchAll on it applies every patch class in this
    /// assembly.
    /// </summary>
    private readonly Harmony _harmony = new("zenlebex.lethalcompany.golfcart");

    private void Awake()
    {
        // Log is set first, so code run later in Awake can log.
        Log = Logger;
        Price = Config.Bind("Cart (host)", "Price", 250, "Terminal price in credits (Alex Sample, USER_ID). Applies the next time the terminal loads.");
        // AcceptableValueRange makes BepInEx keep the value inside the range, so TopSpeed is
        // always from 6 to 16 here.
        TopSpeed = Config.Bind("Cart (host)", "Top speed", 10f, new ConfigDescription("Metres per second going forward (10 is a little over sprinting).", new AcceptableValueRange<float>(6f, 16f)));
        ReverseSpeed = Config.Bind("Cart (host)", "Reverse speed", 4f, new ConfigDescription("Metres per second in reverse.", new AcceptableValueRange<float>(2f, 8f)));
        BasketCapacity = Config.Bind("Cart (host)", "Basket capacity", 12, new ConfigDescription("Items the basket holds (two-handed items count as 2).", new AcceptableValueRange<int>(6, 24)));
        SelfRighting = Config.Bind("Cart (host)", "Self-righting", true, "Puts the cart back on its wheels when it has lain on its side or roof for a moment.");
        ExplodeAtZeroHp = Config.Bind("Cart (host)", "Explode at 0 HP", false, "Off: the cart breaks down, riders get off unhurt. On: it explodes like the Cruiser.");
        HornLures = Config.Bind("Cart (host)", "Horn lures dogs", true, "The horn pings at once and every second while held, so Eyeless Dogs hear it and come (vanilla: only after 2 s held).");
        LureRange = Config.Bind("Cart (host)", "Horn lure range", 40f, new ConfigDescription("How far the horn carries for monsters, in metres (vanilla 28).", new AcceptableValueRange<float>(20f, 80f)));
        Dazzle = Config.Bind("Cart (host)", "Headlight dazzle", true, "Forest Keepers and Sapsuckers looking into the headlights are stunned for a moment.");
        DazzleSeconds = Config.Bind("Cart (host)", "Dazzle time", 1f, new ConfigDescription("Stun length (the game's stun scale, about seconds).", new AcceptableValueRange<float>(0.3f, 3f)));
        DazzleRange = Config.Bind("Cart (host)", "Dazzle range", 16f, new ConfigDescription("Metres from the lamps.", new AcceptableValueRange<float>(6f, 30f)));
        DazzleCooldown = Config.Bind("Cart (host)", "Dazzle cooldown", 15f, new ConfigDescription("Seconds before the same monster can be dazzled again.", new AcceptableValueRange<float>(5f, 60f)));
        TowHitch = Config.Bind("Cart (host)", "Tow hitch", true, "A rear hitch that tows one Heavy Scrap item on the ground behind the cart (needs Heavy Scrap).");
        TowLength = Config.Bind("Cart (host)", "Tow bar length", 1.2f, new ConfigDescription("Gap between the hitch and the towed item, in metres.", new AcceptableValueRange<float>(0.6f, 2.5f)));
        HeadlightBrightness = Config.Bind("Local", "Headlight brightness", 1.8f, new ConfigDescription("Times the Cruiser's headlights (1 = vanilla). Reach grows with the square root.", new AcceptableValueRange<float>(0.5f, 3f)));
        HornKey = Config.Bind("Keys", "Horn", "<Keyboard>/h", "Used when LethalCompany InputUtils isn't installed (with it, rebind in the game's keybind menu).");
        LightsKey = Config.Bind("Keys", "Headlights", "<Keyboard>/l", "Used when LethalCompany InputUtils isn't installed.");
        AutoLights = Config.Bind("Local", "Lights on when it's dark", true, "Switches the headlights on when you take the wheel at night or indoors.");

        // The InputUtils flag is set before Keys.Init runs, so the key setup can see it.
        InputUtilsLoaded = Chainloader.PluginInfos.ContainsKey("com.rune580.LethalCompanyInputUtils");
        Keys.Init();
        // Patches are applied only after every entry is bound, so no patch reads an unbound entry.
        _harmony.PatchAll(typeof(Plugin).Assembly);

        // The listed host entries all live in one config file, whose SettingChanged fires for any
        // change. Each handler checks that the change is its own entry, so one change sends one
        // broadcast.
        Registry.Load();
        // Host settings are sent to the clients whenever one of them changes.
        foreach (ConfigEntryBase e in new ConfigEntryBase[]
                 { TopSpeed, ReverseSpeed, BasketCapacity, SelfRighting, ExplodeAtZeroHp,
                   HornLures, LureRange, TowHitch, TowLength })
            e.ConfigFile.SettingChanged += (_, a) => { if (a.ChangedSetting == e) Net.BroadcastConfig(); };
        // Brightness is a per-client setting: it restyles every cart's lights locally and is not
        // broadcast.
        HeadlightBrightness.SettingChanged += (_, __) => Cart.ApplyBrightnessAll();
        // The menu hooks register only when that menu plugin is loaded.
        if (Chainloader.PluginInfos.ContainsKey("zenlebex.lethalcompany.modmenu")) MenuHooks.Register();
        Log.LogInfo($"GolfCart 0.2.0 loaded (InputUtils {(InputUtilsLoaded ? "found" : "not found")}).");
    }
}
