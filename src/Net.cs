/*
 * Keeps golf cart state in step between host and clients over Netcode named messages, with the
 * host holding the copy that counts. Clients send requests to the server id 0, the host's handlers
 * pass them to Cart methods, and the Broadcast methods push the resulting state out to clients. A
 * joining client's Hello makes the host answer with its config, then the seats and hitch of each
 * spawned cart. Each payload is written by one method and read by its paired handler, so field
 * order must match on both sides. Register needs a live NetworkManager, and Unregister clears the
 * flag so the next round registers again.
 */
using System;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace GolfCart
{
    // Multiplayer, host-authoritative.
    //
    //   client -> host : Hello  a new joiner asks for the full state   MsgHello
    //   host -> all    : Cfg   the host's cart settings                 MsgConfig  (on connect, and on a change)
    //   client -> host : Seat / Unseat                                  MsgSeatReq
    //   host -> all    : Seats which player sits where                  MsgSeats   (on a change, and to a new joiner)
    //   client -> host : Hitch  the item to tow                         MsgHitchReq
    //   host -> all    : Hitch  what the cart tows                      MsgHitch   (on a change, and to a new joiner)
    //   host -> all    : Dazzle  the headlights stunned a mob           MsgDazzle
    //
    // A packet carries the cart as its NetworkObjectId.
    internal static class Net
    {
        private const string MsgHello = "zenlebex.golfcart.hello";
        private const string MsgConfig = "zenlebex.golfcart.cfg";
        private const string MsgSeatReq = "zenlebex.golfcart.seatreq";
        private const string MsgSeats = "zenlebex.golfcart.seats";
        private const string MsgHitchReq = "zenlebex.golfcart.hitchreq";
        private const string MsgHitch = "zenlebex.golfcart.hitch";
        private const string MsgDazzle = "zenlebex.golfcart.dazzle";

        /// <summary>
        /// Holds all seven names so Unregister can drop every handler without knowing whether this
        /// peer registered the host set or the client set.
        /// </summary>
        private static readonly string[] AllNames = new string[]
        {
            MsgHello, MsgConfig, MsgSeatReq, MsgSeats, MsgHitchReq, MsgHitch, MsgDazzle
        };

        /// <summary>
        /// Keeps Register from adding handlers twice while the same round is running.
        /// </summary>
        private static bool _registered;

        public static bool IsHost
        {
            // False while no NetworkManager exists, so every host-only path quietly does nothing
            // before networking starts.
            get { return NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer; }
        }

        public static void Register()
        {
            NetworkManager manager = NetworkManager.Singleton;
            // Returns without setting the flag, so a later call can still register once the
            // manager and its messaging are ready.
            if (_registered || manager == null || manager.CustomMessagingManager == null)
                return;

            CustomMessagingManager messaging = manager.CustomMessagingManager;
            if (manager.IsServer)
            {
                // A Hello carries no payload; the host answers only the sender, not everyone.
                messaging.RegisterNamedMessageHandler(MsgHello, (sender, reader) => SendFull(sender));
                messaging.RegisterNamedMessageHandler(MsgSeatReq, OnSeatRequest);
                messaging.RegisterNamedMessageHandler(MsgHitchReq, OnHitchRequest);
                // Loads Settings from config before any client can send Hello, so the first
                // SendFull carries real values.
                Settings.FromConfig();
            }
            else
            {
                messaging.RegisterNamedMessageHandler(MsgConfig, OnConfig);
                messaging.RegisterNamedMessageHandler(MsgSeats, OnSeats);
                messaging.RegisterNamedMessageHandler(MsgHitch, OnHitch);
                messaging.RegisterNamedMessageHandler(MsgDazzle, OnDazzle);
                // Sent after the client handlers are registered, so the config, seats and hitch
                // replies it triggers have somewhere to land.
                Send(MsgHello, 0ul, null);
            }
            _registered = true;
        }

        public static void Unregister()
        {
            CustomMessagingManager messaging = NetworkManager.Singleton != null
                ? NetworkManager.Singleton.CustomMessagingManager
                : null;
            if (messaging != null)
            {
                foreach (string name in AllNames)
                {
                    try
                    {
                        // Each peer registered only half of the names, so unregistering the rest
                        // may throw; that is swallowed so the loop reaches every name.
                        messaging.UnregisterNamedMessageHandler(name);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            _registered = false;
        }

        /* ---------------- settings ---------------- */

        internal static void BroadcastConfig()
        {
            if (!IsHost)
                return;
            // Reloads from config first, so clients get the values as they stand now rather than
            // those cached at Register.
            Settings.FromConfig();
            Send(MsgConfig, null, WriteConfig);
        }

        private static void WriteConfig(FastBufferWriter w)
        {
            // The order of these nine writes is the wire format read back by OnConfig.
            w.WriteValueSafe(Settings.TopSpeed);
            w.WriteValueSafe(Settings.ReverseSpeed);
            w.WriteValueSafe(Settings.BasketCapacity);
            w.WriteValueSafe(Settings.SelfRighting);
            w.WriteValueSafe(Settings.Explode);
            w.WriteValueSafe(Settings.HornLures);
            w.WriteValueSafe(Settings.LureRange);
            w.WriteValueSafe(Settings.Tow);
            w.WriteValueSafe(Settings.TowLength);
        }

        private static void OnConfig(ulong sender, FastBufferReader r)
        {
            // Reads straight into the static Settings fields, replacing the client's own values
            // with the host's.
            r.ReadValueSafe(out Settings.TopSpeed);
            r.ReadValueSafe(out Settings.ReverseSpeed);
            r.ReadValueSafe(out Settings.BasketCapacity);
            r.ReadValueSafe(out Settings.SelfRighting);
            r.ReadValueSafe(out Settings.Explode);
            // A host on an older build sends only the first five values.
            if (r.TryBeginRead(10))
            {
                // TryBeginRead asks whether 10 more bytes remain; if not, these four settings keep
                // the client's local values.
                r.ReadValueSafe(out Settings.HornLures);
                r.ReadValueSafe(out Settings.LureRange);
                r.ReadValueSafe(out Settings.Tow);
                r.ReadValueSafe(out Settings.TowLength);
            }
            // Only the first five values are logged, even when the lure and tow values arrived.
            Plugin.Log.LogInfo(string.Format(
                "Golf Cart: host settings: top {0} m/s, reverse {1}, basket {2}, self-righting {3}, explode {4}.",
                Settings.TopSpeed, Settings.ReverseSpeed, Settings.BasketCapacity, Settings.SelfRighting, Settings.Explode));
        }

        private static void SendFull(ulong client)
        {
            // Config goes first, and ReliableSequenced delivery keeps it ahead of the cart
            // messages that follow.
            Send(MsgConfig, client, WriteConfig);
            foreach (Cart c in Cart.All)
            {
                // Skips destroyed or unspawned carts, because their NetworkObjectId would mean
                // nothing to the client.
                if (c == null || c.Vc == null || !c.Vc.IsSpawned)
                    continue;
                Send(MsgSeats, client, w => WriteSeats(w, c));
                // A HitchedId of 0 means nothing is towed, so no hitch message is sent; a join
                // sync uses fall false and a zero floor.
                if (c.HitchedId != 0ul)
                    Send(MsgHitch, client, w => WriteHitch(w, c, false, Vector3.zero));
            }
        }

        /* ---------------- seats ---------------- */

        internal static void RequestSeat(Cart c, int seat, bool sit)
        {
            // Does nothing without a spawned cart or a local player, since there is then no seat
            // owner to name.
            if (c == null || c.Vc == null || !c.Vc.IsSpawned || Cart.Local == null)
                return;
            if (IsHost)
            {
                // The host applies its own request directly instead of messaging itself.
                c.HostSeat(Cart.Local.playerClientId, seat, sit);
                return;
            }
            // The id is read now, so the writer lambda only writes plain values.
            ulong id = c.Vc.NetworkObjectId;
            Send(MsgSeatReq, 0ul, w =>
            {
                w.WriteValueSafe(id);
                w.WriteValueSafe(seat);
                w.WriteValueSafe(sit);
            });
        }

        private static void OnSeatRequest(ulong sender, FastBufferReader r)
        {
            r.ReadValueSafe(out ulong id);
            r.ReadValueSafe(out int seat);
            r.ReadValueSafe(out bool sit);
            // Requests naming an unknown or non-cart object are dropped.
            Cart cart = Find(id);
            if (cart == null)
                return;
            StartOfRound round = StartOfRound.Instance;
            int player;
            // The sender's client id is mapped to its player index through ClientPlayerList;
            // senders not in that list are ignored.
            if (round == null || !round.ClientPlayerList.TryGetValue(sender, out player))
                return;
            cart.HostSeat((ulong)player, seat, sit);
        }

        internal static void BroadcastSeats(Cart c)
        {
            if (!IsHost || c == null || c.Vc == null || !c.Vc.IsSpawned)
                return;
            Send(MsgSeats, null, w => WriteSeats(w, c));
        }

        private static void WriteSeats(FastBufferWriter w, Cart c)
        {
            // The cart id is followed by rear seats 0 and 1; OnSeats reads them back in this order
            // as two ulongs.
            ulong id = c.Vc.NetworkObjectId;
            w.WriteValueSafe(id);
            w.WriteValueSafe(c.RearSeat[0]);
            w.WriteValueSafe(c.RearSeat[1]);
        }

        private static void OnSeats(ulong sender, FastBufferReader r)
        {
            r.ReadValueSafe(out ulong id);
            r.ReadValueSafe(out ulong left);
            r.ReadValueSafe(out ulong right);
            Cart cart = Find(id);
            // Seat updates for carts not spawned on this client are dropped.
            if (cart != null)
                cart.ApplySeats(left, right);
        }

        /* ---------------- hitch ---------------- */

        internal static void RequestHitch(Cart c, ulong item)
        {
            if (c == null || c.Vc == null || !c.Vc.IsSpawned || Cart.Local == null)
                return;
            if (IsHost)
            {
                // As with seats, the host calls HostHitch itself, passing its player id as an int.
                c.HostHitch((int)Cart.Local.playerClientId, item);
                return;
            }
            ulong id = c.Vc.NetworkObjectId;
            Send(MsgHitchReq, 0ul, w =>
            {
                w.WriteValueSafe(id);
                w.WriteValueSafe(item);
            });
        }

        private static void OnHitchRequest(ulong sender, FastBufferReader r)
        {
            r.ReadValueSafe(out ulong id);
            r.ReadValueSafe(out ulong item);
            Cart cart = Find(id);
            StartOfRound round = StartOfRound.Instance;
            int player;
            // Same mapping as the seat request: an unknown cart or an unmapped sender ends the
            // request.
            if (cart == null || round == null || !round.ClientPlayerList.TryGetValue(sender, out player))
                return;
            cart.HostHitch(player, item);
        }

        internal static void BroadcastHitch(Cart c, bool fall, Vector3 floor)
        {
            if (!IsHost || c == null || c.Vc == null || !c.Vc.IsSpawned)
                return;
            Send(MsgHitch, null, w => WriteHitch(w, c, fall, floor));
        }

        private static void WriteHitch(FastBufferWriter w, Cart c, bool fall, Vector3 floor)
        {
            // Writes cart id, towed item id, the fall flag and the floor point, the order OnHitch
            // reads them.
            ulong id = c.Vc.NetworkObjectId;
            w.WriteValueSafe(id);
            w.WriteValueSafe(c.HitchedId);
            w.WriteValueSafe(fall);
            w.WriteValueSafe(floor);
        }

        private static void OnHitch(ulong sender, FastBufferReader r)
        {
            r.ReadValueSafe(out ulong id);
            r.ReadValueSafe(out ulong item);
            r.ReadValueSafe(out bool fall);
            r.ReadValueSafe(out Vector3 floor);
            Cart cart = Find(id);
            if (cart != null)
                cart.ApplyHitch(item, fall, floor);
        }

        /* ---------------- dazzle ---------------- */

        internal static void BroadcastDazzle(EnemyAI ai, float secs)
        {
            // The mob must have a NetworkObject, since clients find it by its NetworkObjectId.
            if (!IsHost || ai == null || ai.NetworkObject == null)
                return;
            ulong id = ai.NetworkObjectId;
            Send(MsgDazzle, null, w =>
            {
                w.WriteValueSafe(id);
                w.WriteValueSafe(secs);
            });
        }

        private static void OnDazzle(ulong sender, FastBufferReader r)
        {
            r.ReadValueSafe(out ulong id);
            r.ReadValueSafe(out float secs);
            NetworkManager manager = NetworkManager.Singleton;
            NetworkObject obj;
            // A mob that is no longer spawned on this client is skipped; GetComponent can still
            // return null if the object has no EnemyAI.
            if (manager != null && manager.SpawnManager.SpawnedObjects.TryGetValue(id, out obj) && obj != null)
                Cart.ApplyDazzle(obj.GetComponent<EnemyAI>(), secs);
        }

        /* ---------------- plumbing ---------------- */

        private static Cart Find(ulong id)
        {
            NetworkManager manager = NetworkManager.Singleton;
            NetworkObject obj;
            // Returns null both for ids not spawned here and for spawned objects with no Cart
            // component.
            if (manager == null || !manager.SpawnManager.SpawnedObjects.TryGetValue(id, out obj))
                return null;
            return obj.GetComponent<Cart>();
        }

        // With no target the message goes to every connected client but the host.
        private static void Send(string name, ulong? to, Action<FastBufferWriter> write)
        {
            NetworkManager manager = NetworkManager.Singleton;
            if (manager == null || manager.CustomMessagingManager == null)
                return;

            // The buffer starts at 64 bytes and may grow to 4096; a payload larger than that fails
            // in the write call, and finally still disposes the writer.
            FastBufferWriter writer = new FastBufferWriter(64, Allocator.Temp, 4096);
            try
            {
                if (write != null)
                    write(writer);

                if (to.HasValue)
                {
                    // Clients target 0, the server's id, and every message uses reliable, in-order
                    // delivery.
                    manager.CustomMessagingManager.SendNamedMessage(name, to.Value, writer, NetworkDelivery.ReliableSequenced);
                    return;
                }

                foreach (ulong client in manager.ConnectedClientsIds)
                {
                    // Client id 0 is the host itself, so broadcasts never loop back to the sender.
                    if (client != 0ul)
                        manager.CustomMessagingManager.SendNamedMessage(name, client, writer, NetworkDelivery.ReliableSequenced);
                }
            }
            finally
            {
                // The Temp-allocated buffer is released on every path, including an early return
                // or a throwing writer.
                writer.Dispose();
            }
        }
    }

    /// <summary>Registers the message handlers when a round's StartOfRound comes up and drops them
    /// when it goes away.</summary>
    [HarmonyPatch]
    internal static class NetPatches
    {
        /// <summary>
        /// Postfix, so handlers are registered only after the game's own Start has run.
        /// </summary>
        [HarmonyPatch(typeof(StartOfRound), "Start")]
        [HarmonyPostfix]
        private static void StartOfRoundStart()
        {
            Net.Register();
        }

        /// <summary>
        /// Prefix, so handlers are removed before the round object is torn down.
        /// </summary>
        [HarmonyPatch(typeof(StartOfRound), "OnDestroy")]
        [HarmonyPrefix]
        private static void StartOfRoundDestroy()
        {
            Net.Unregister();
        }
    }
}
