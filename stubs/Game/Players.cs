// Stand-in for the game (not the real game): the four player slots and keeping them in step between peers.
using System;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace GameNetcodeStuff
{
    /// <summary>
    /// The game's player controller is a NetworkBehaviour, but this one is a plain MonoBehaviour,
    /// so other peers learn its position, death state and seat only through the named messages that
    /// PlayerSync sends.
    /// </summary>
    public class PlayerControllerB : MonoBehaviour
    {
        public ulong playerClientId;
        public bool isPlayerControlled, isPlayerDead, isInsideFactory, isTypingChat, inTerminalMenu, inSpecialInteractAnimation;
        public QuickMenuManager quickMenuManager;
        public Camera gameplayCamera;
        public Animator playerBodyAnimator;
        public Vector3 externalForces;
        public InteractTrigger currentTriggerInAnimationWith;
        public Transform serverItemHolder;
        public GrabbableObject currentlyHeldObjectServer;
        private float _nextSend;

        public void CancelSpecialTriggerAnimations()
        {
            InteractTrigger t = currentTriggerInAnimationWith;
            currentTriggerInAnimationWith = null;
            inSpecialInteractAnimation = false;
            if (t != null) t.onCancelAnimation.Invoke(this);
        }

        public void TeleportPlayer(Vector3 pos, bool withRotation = false, float rot = 0f, bool allowInteractTrigger = false, bool enableController = true)
        {
            transform.position = pos;
            if (withRotation) transform.rotation = Quaternion.Euler(0f, rot, 0f);
        }

        public void SetItemInElevator(bool droppedInShipRoom, bool droppedInElevator, GrabbableObject gObject)
        {
            gObject.isInShipRoom = droppedInShipRoom;
            gObject.isInElevator = droppedInElevator;
        }

        private void LateUpdate()
        {
            InteractTrigger t = currentTriggerInAnimationWith;
            if (t != null && t.lockPlayerPosition && t.playerPositionNode != null)
                transform.SetPositionAndRotation(t.playerPositionNode.position, t.playerPositionNode.rotation);
            if (StartOfRound.Instance == null || StartOfRound.Instance.localPlayerController != this || Time.time < _nextSend) return;
            _nextSend = Time.time + 0.1f;
            PlayerSync.SendPosition(this);
        }
    }
}

public class QuickMenuManager : MonoBehaviour { public bool isMenuOpen; }

internal static class PlayerSync
{
    private const string Slots = "game.slots", Pos = "game.playerpos";

    private static NetworkManager Nm => NetworkManager.Singleton;
    private static StartOfRound Round => StartOfRound.Instance;

    internal static void Register(NetworkManager nm)
    {
        nm.CustomMessagingManager.RegisterNamedMessageHandler(Pos, OnPosition);
        if (!nm.IsServer)
        {
            nm.CustomMessagingManager.RegisterNamedMessageHandler(Slots, OnSlots);
            return;
        }
        nm.OnClientConnectedCallback += id =>
        {
            int slot = id == 0 ? -1 : Array.FindIndex(Round.allPlayerScripts, p => !p.isPlayerControlled);
            if (slot < 0) return;
            Round.ClientPlayerList[id] = slot;
            Round.allPlayerScripts[slot].isPlayerControlled = true;
            SendSlots();
        };
        nm.OnClientDisconnectCallback += id =>
        {
            if (Round == null || !Round.ClientPlayerList.Remove(id, out int slot)) return;
            Free(Round.allPlayerScripts[slot]);
            SendSlots();
        };
    }

    private static void Free(PlayerControllerB p)
    {
        p.isPlayerControlled = p.inSpecialInteractAnimation = false;
        p.currentTriggerInAnimationWith = null;
    }

    private static void Send(string name, ulong to, Action<FastBufferWriter> write)
    {
        using var w = new FastBufferWriter(64, Allocator.Temp, 4096);
        write(w);
        Nm.CustomMessagingManager.SendNamedMessage(name, to, w, NetworkDelivery.ReliableSequenced);
    }

    private static void SendSlots()
    {
        foreach (ulong c in Round.ClientPlayerList.Keys)
            if (c != 0) Send(Slots, c, w =>
            {
                w.WriteValueSafe(Round.ClientPlayerList.Count);
                foreach (var kv in Round.ClientPlayerList) { w.WriteValueSafe(kv.Key); w.WriteValueSafe(kv.Value); }
            });
    }

    private static void OnSlots(ulong sender, FastBufferReader rd)
    {
        StartOfRound r = Round;
        rd.ReadValueSafe(out int n);
        r.ClientPlayerList.Clear();
        for (int i = 0; i < n; i++)
        {
            rd.ReadValueSafe(out ulong id);
            rd.ReadValueSafe(out int slot);
            r.ClientPlayerList[id] = slot;
        }
        for (int i = 0; i < r.allPlayerScripts.Length; i++)
            if (r.ClientPlayerList.ContainsValue(i)) r.allPlayerScripts[i].isPlayerControlled = true;
            else Free(r.allPlayerScripts[i]);
        if (r.localPlayerController == null && r.ClientPlayerList.TryGetValue(Nm.LocalClientId, out int me))
            r.localPlayerController = GameNetworkManager.Instance.localPlayerController = r.allPlayerScripts[me];
    }

    internal static void SendPosition(PlayerControllerB p)
    {
        if (!Nm.IsListening) return;
        Vector3 pos = p.transform.position;
        float yaw = p.transform.eulerAngles.y;
        string seat = p.currentTriggerInAnimationWith != null ? p.currentTriggerInAnimationWith.name : "";
        Action<FastBufferWriter> write = w =>
        {
            w.WriteValueSafe((int)p.playerClientId);
            w.WriteValueSafe(pos);
            w.WriteValueSafe(yaw);
            w.WriteValueSafe(p.isPlayerDead);
            w.WriteValueSafe(seat);
        };
        if (!Nm.IsServer) Send(Pos, 0, write);
        else foreach (var kv in Round.ClientPlayerList)
            if (kv.Key != 0 && kv.Value != (int)p.playerClientId) Send(Pos, kv.Key, write);
    }

    private static void OnPosition(ulong sender, FastBufferReader rd)
    {
        StartOfRound r = Round;
        rd.ReadValueSafe(out int slot);
        rd.ReadValueSafe(out Vector3 pos);
        rd.ReadValueSafe(out float yaw);
        rd.ReadValueSafe(out bool dead);
        rd.ReadValueSafe(out string seat);
        if (r == null || Nm.IsServer && !r.ClientPlayerList.TryGetValue(sender, out slot) || slot < 0 || slot > 3) return;
        PlayerControllerB p = r.allPlayerScripts[slot];
        if (p == r.localPlayerController) return;
        p.transform.SetPositionAndRotation(pos, Quaternion.Euler(0f, yaw, 0f));
        p.isPlayerDead = dead;
        InteractTrigger cur = p.currentTriggerInAnimationWith;
        if (seat == "") p.currentTriggerInAnimationWith = null;
        else if (cur == null || cur.name != seat) p.currentTriggerInAnimationWith = GameConsole.Nearest<InteractTrigger>(pos, 10f, t => t.name == seat);
        p.inSpecialInteractAnimation = p.currentTriggerInAnimationWith != null;
        if (Nm.IsServer) SendPosition(p);
    }
}
