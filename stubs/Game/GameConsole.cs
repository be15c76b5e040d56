// Stand-in for the game (not the real game): the player's console, a line of standard input per action, and `show`.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering.HighDefinition;
using Obj = UnityEngine.Object;

public static class GameConsole
{
    private static readonly Dictionary<string, Func<string[], string>> Commands = new(StringComparer.OrdinalIgnoreCase);
    internal static int HoldFrames;
    internal static bool Quit;

    public static void Register(string name, Func<string[], string> handler) => Commands[name] = handler;

    internal static T Nearest<T>(Vector3 from, float range, Func<T, bool> match) where T : Component =>
        Obj.FindObjectsOfType<T>().Where(c => match(c) && Vector3.Distance(c.transform.position, from) <= range)
            .OrderBy(c => Vector3.Distance(c.transform.position, from)).FirstOrDefault();

    internal static void Handle(string line)
    {
        string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (w.Length == 0 || w[0].StartsWith("#")) return;
        string reply;
        try { reply = Commands.TryGetValue(w[0], out var handler) ? handler(w[1..]) : Run(w, w[0].ToLowerInvariant()); }
        catch (Exception e)
        {
            Console.Error.WriteLine(e);
            reply = "?? " + e.Message;
        }
        if (reply != null) Console.WriteLine(reply);
    }

    private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
    private static string F(float f) => f.ToString("F2", CultureInfo.InvariantCulture);
    private static string B(bool b) => b ? "true" : "false";
    private static Vector3 V(string[] w, int i) => new(F(w[i]), F(w[i + 1]), F(w[i + 2]));
    private static string Slot(PlayerControllerB p) => p != null ? p.playerClientId.ToString() : "-";
    private static string Seat(PlayerControllerB p) => p.currentTriggerInAnimationWith != null ? p.currentTriggerInAnimationWith.name : "-";

    private static string Run(string[] w, string cmd)
    {
        string rest = string.Join(" ", w.Skip(1));
        StartOfRound round = StartOfRound.Instance;
        PlayerControllerB me = round.localPlayerController;
        Terminal term = Obj.FindObjectOfType<Terminal>();
        VehicleController[] cars = Obj.FindObjectsOfType<VehicleController>();
        VehicleController car = Nearest<VehicleController>(me.transform.position, float.MaxValue, _ => true);
        VehicleController driven = cars.FirstOrDefault(v => v.localPlayerInControl);
        if (car == null && cmd is "cart" or "speed" or "damage" or "magnet") return "?? no vehicle";
        if (!NetworkManager.Singleton.IsServer && cmd is "buy" or "spawn" or "damage" or "save") return "?? host only";
        switch (cmd)
        {
            case "key":
                if (w.Length > 2) InputSystem.SetKey(w[1], w[2] == "down");
                else { InputSystem.SetKey(w[1], true); InputSystem.SetKey(w[1], false); }
                return $"KEY {w[1]} {(w.Length > 2 ? w[2] : "press")}";
            case "use":
                InteractTrigger t = Nearest<InteractTrigger>(me.transform.position, 30f, x => x.name == rest);
                if (t == null) return $"?? no {rest} within 30 m";
                if (!t.interactable) return $"USE {rest} refused: {t.disabledHoverTip}";
                return t.TryInteract(me) ? $"USE {rest}" : $"USE {rest} refused: busy";
            case "leave":
                me.CancelSpecialTriggerAnimations();
                return "LEFT";
            case "stick":
                if (driven == null) return "?? not driving";
                driven.moveInputVector = new Vector2(F(w[1]), F(w[2]));
                return $"STICK {driven.moveInputVector}";
            case "buy": return term.BuyVehicle(rest);
            case "credits":
                term.groupCredits = int.Parse(w[1]);
                return $"CREDITS {term.groupCredits}";
            case "spawn": return Spawn(w, round);
            case "grab": return Grab(me);
            case "drop": return Drop(me, round);
            case "go":
                me.currentTriggerInAnimationWith = null;
                me.inSpecialInteractAnimation = false;
                me.TeleportPlayer(V(w, 1), w.Length > 4, w.Length > 4 ? F(w[4]) : 0f);
                return $"AT {me.transform.position}";
            case "cart":
                car.transform.SetPositionAndRotation(V(w, 1), Quaternion.Euler(0f, F(w[4]), w.Length > 5 ? F(w[5]) : 0f));
                car.mainRigidbody.velocity = car.mainRigidbody.angularVelocity = Vector3.zero;
                car.syncedPosition = car.transform.position;
                return $"CART #{car.NetworkObjectId} at {car.transform.position}";
            case "speed":
                car.mainRigidbody.velocity = car.transform.forward * F(w[1]);
                return $"SPEED #{car.NetworkObjectId} {w[1]}";
            case "damage":
                car.DealPermanentDamage(int.Parse(w[1]));
                return $"DAMAGE #{car.NetworkObjectId} hp {car.carHP}";
            case "time":
                TimeOfDay.Instance.normalizedTimeOfDay = F(w[1]);
                return $"TIME {w[1]}";
            case "weather":
                TimeOfDay.Instance.currentLevelWeather = Enum.Parse<LevelWeatherType>(w[1], true);
                return $"WEATHER {TimeOfDay.Instance.currentLevelWeather}";
            case "inside":
                me.isInsideFactory = w[1] == "on";
                return $"INSIDE {w[1]}";
            case "land":
            case "orbit":
                round.inShipPhase = cmd == "orbit";
                return $"PHASE {(cmd == "orbit" ? "orbit" : "landed")}";
            case "magnet":
                car.StartMagneting();
                return $"MAGNET #{car.NetworkObjectId}";
            case "save":
                GameNetworkManager.Instance.SaveGame();
                return null;
            case "wait":
                HoldFrames = (int)Math.Round(F(w[1]) * 60f);
                return null;
            case "show": return Show(round, term, cars);
            case "quit":
                Quit = true;
                return null;
        }
        return $"?? unknown command {w[0]}";
    }

    private static string Spawn(string[] w, StartOfRound r)
    {
        float yaw = w.Length > 5 ? F(w[5]) : 0f;
        if (w[1].Equals("Wall", StringComparison.OrdinalIgnoreCase))
        {
            Game.Box("Wall", null, V(w, 2), new Vector3(4f, 4f, 0.5f), 11, yaw);
            return "SPAWNED Wall #-";
        }
        GameObject prefab = NetworkManager.Singleton.NetworkConfig.Prefabs.Prefabs.Select(p => p.Prefab)
            .FirstOrDefault(p => p != null && p.name.Equals(w[1], StringComparison.OrdinalIgnoreCase));
        if (prefab == null) return $"?? no prefab {w[1]}";
        NetworkObject no = Obj.Instantiate(prefab, V(w, 2), Quaternion.Euler(0f, yaw, 0f)).GetComponent<NetworkObject>();
        if (no.TryGetComponent(out GrabbableObject g) && r.shipBounds.bounds.Contains(g.transform.position))
        {
            g.transform.SetParent(r.elevatorTransform, true);
            g.isInShipRoom = g.isInElevator = true;
        }
        no.Spawn();
        return $"SPAWNED {prefab.name} #{no.NetworkObjectId}";
    }

    /// <summary>
    /// Picks up the nearest unheld item within 3 m by setting the holding fields directly. In the
    /// game a pickup goes through the player's grab server and client calls and adds the item's
    /// weight to the player's carry weight, which this leaves unchanged.
    /// </summary>
    private static string Grab(PlayerControllerB me)
    {
        if (me.currentlyHeldObjectServer != null) return "?? holding " + me.currentlyHeldObjectServer.itemProperties.itemName;
        GrabbableObject g = Nearest<GrabbableObject>(me.transform.position, 3f, o => !o.isHeld);
        if (g == null) return "?? nothing to grab within 3 m";
        g.transform.SetParent(null, true);
        g.parentObject = me.serverItemHolder;
        g.isHeld = true;
        g.playerHeldBy = me;
        g.hasHitGround = g.reachedFloorTarget = false;
        me.currentlyHeldObjectServer = g;
        return $"GRABBED {g.itemProperties.itemName} #{g.NetworkObjectId}";
    }

    /// <summary>
    /// Puts the held item down by setting fields directly rather than through the game's discard
    /// calls, so the player's carry weight is not lowered here as it is when an item is dropped in
    /// the game.
    /// </summary>
    private static string Drop(PlayerControllerB me, StartOfRound round)
    {
        GrabbableObject g = me.currentlyHeldObjectServer;
        if (g == null) return "?? holding nothing";
        NetworkObject region = g.GetPhysicsRegionOfDroppedObject(me, out Vector3 hit);
        g.parentObject = null;
        g.isHeld = false;
        g.playerHeldBy = null;
        me.currentlyHeldObjectServer = null;
        Item it = g.itemProperties;
        g.transform.rotation = Quaternion.Euler(it.restingRotation.x, me.transform.eulerAngles.y, it.restingRotation.z);
        if (region != null)
        {
            g.transform.SetParent(region.GetComponentInChildren<PlayerPhysicsRegion>().physicsTransform, true);
            g.transform.position = hit + Vector3.up * it.verticalOffset;
            g.targetFloorPosition = g.transform.localPosition;
            g.hasHitGround = g.reachedFloorTarget = true;
            bool ship = region.TryGetComponent(out VehicleController vc) && vc.magnetedToShip;
            me.SetItemInElevator(ship, ship, g);
            g.OnPlaceObject();
            return $"DROPPED {it.itemName} into {region.name}";
        }
        g.transform.SetParent(null, true);
        g.transform.position = GrabbableObject.DropStart(me);
        g.FallToGround();
        bool inShip = round.shipBounds.bounds.Contains(g.transform.position);
        if (inShip)
        {
            g.transform.SetParent(round.elevatorTransform, true);
            g.targetFloorPosition = g.transform.localPosition;
        }
        me.SetItemInElevator(inShip, inShip, g);
        return $"DROPPED {it.itemName} on the floor";
    }

    private static string Show(StartOfRound round, Terminal term, VehicleController[] cars)
    {
        TimeOfDay tod = TimeOfDay.Instance;
        var o = new StringBuilder($"CREDITS {term.groupCredits}  PHASE {(round.inShipPhase ? "orbit" : "landed")}  TIME {F(tod.normalizedTimeOfDay)}  WEATHER {tod.currentLevelWeather}");
        PlayerControllerB[] players = round.allPlayerScripts.Where(p => p.isPlayerControlled).ToArray();
        foreach (PlayerControllerB p in players)
            o.Append($"\nPLAYER {p.playerClientId} pos {p.transform.position} yaw {F(p.transform.eulerAngles.y)} dead {B(p.isPlayerDead)} inside {B(p.isInsideFactory)} seat {Seat(p)}");
        foreach (VehicleController v in cars)
        {
            Transform t = v.transform;
            Rigidbody rb = v.mainRigidbody;
            WheelCollider fl = v.FrontLeftWheel;
            GameObject hl = v.headlightsContainer;
            Light l = hl != null ? hl.GetComponentsInChildren<Light>(true).FirstOrDefault() : null;
            HDAdditionalLightData hd = l != null ? l.GetComponent<HDAdditionalLightData>() : null;
            o.Append($"\nVEHICLE #{v.NetworkObjectId} {v.name} pos {t.position} yaw {F(t.eulerAngles.y)} tilt {F(Vector3.Angle(t.up, Vector3.up))} hp {v.carHP}")
             .Append($" gear {v.gear} drive {B(v.drivePedalPressed)} brake {B(v.brakePedalPressed)} motor {F(fl.motorTorque)} brakeTorque {F(fl.brakeTorque)}")
             .Append($" steer {F(v.steeringInput)} speed {F(Vector3.Dot(rb.velocity, t.forward))} force {rb.force} kinematic {B(rb.isKinematic)}")
             .Append($" ignition {B(v.ignitionStarted)} horn {B(v.honkingHorn)} lights {(hl != null && hl.activeSelf ? "on" : "off")}")
             .Append($" lamp {(l == null ? "-" : hd != null ? F(hd.intensity) + "/" + F(hd.range) : F(l.intensity) + "/" + F(l.range))}")
             .Append($" stress {F(v.internalStress)} magnet {B(v.magnetedToShip)} destroyed {B(v.carDestroyed)} driver {Slot(v.currentDriver)}")
             .Append($" grip {F(fl.forwardFriction.stiffness)}/{F(fl.sidewaysFriction.stiffness)}");
            foreach (InteractTrigger it in v.GetComponentsInChildren<InteractTrigger>())
            {
                string sits = string.Join(",", players.Where(p => p.currentTriggerInAnimationWith == it).Select(p => p.playerClientId));
                o.Append($"\n  TRIGGER {it.name} {(it.interactable ? "open" : "closed")} \"{(it.interactable ? it.hoverTip : it.disabledHoverTip)}\" sits {(sits == "" ? "-" : sits)}");
            }
        }
        foreach (GrabbableObject g in Obj.FindObjectsOfType<GrabbableObject>())
            o.Append($"\nITEM #{g.NetworkObjectId} {g.itemProperties.itemName} pos {g.transform.position} parent {(g.transform.parent != null ? g.transform.parent.name : "-")}")
             .Append($" held {(g.isHeld ? Slot(g.playerHeldBy) : "-")} inShip {B(g.isInShipRoom)} yaw {F(g.transform.eulerAngles.y)}");
        foreach (EnemyAI e in Obj.FindObjectsOfType<EnemyAI>())
            o.Append($"\nENEMY #{e.NetworkObjectId} {e.enemyType.enemyName} pos {e.transform.position} stun {F(e.stunNormalizedTimer)}");
        return o.Append("\nEND").ToString();
    }
}
