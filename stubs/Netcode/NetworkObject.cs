// Stand-in (a small working replacement) for Unity Netcode for GameObjects: networked objects and behaviours.
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkObject : MonoBehaviour
    {
        [SerializeField] private uint GlobalObjectIdHash;
        public bool AutoObjectParentSync = true;

        internal uint Hash => GlobalObjectIdHash;
        public ulong NetworkObjectId { get; internal set; }
        public ulong OwnerClientId { get; internal set; }
        public bool IsSpawned { get; internal set; }
        public NetworkManager NetworkManager => NetworkManager.Singleton;
        public bool IsOwner => NetworkManager != null && OwnerClientId == NetworkManager.LocalClientId;

        /// <summary>
        /// The destroyWithScene argument is ignored here, while Netcode keeps it to decide whether
        /// the object goes when its scene unloads.
        /// </summary>
        public void Spawn(bool destroyWithScene = false) => Manager().Spawn(this);

        private NetworkManager Manager()
        {
            NetworkManager m = NetworkManager;
            if (m == null || !m.IsServer) throw new System.InvalidOperationException("Netcode: only the host spawns and despawns objects");
            return m;
        }

        internal NetworkBehaviour[] Behaviours => System.Array.FindAll(GetComponentsInChildren<NetworkBehaviour>(true), b => b.NetworkObject == this);

        private void OnDestroy()
        {
            if (IsSpawned && NetworkManager != null) NetworkManager.Despawn(this, false, true);
        }
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        public NetworkManager NetworkManager => NetworkManager.Singleton;

        public NetworkObject NetworkObject
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parent)
                {
                    NetworkObject o = t.GetComponent<NetworkObject>();
                    if (o != null) return o;
                }
                return null;
            }
        }

        public bool IsServer => NetworkManager != null && NetworkManager.IsServer;
        public bool IsOwner { get { NetworkObject o = NetworkObject; return o != null && o.IsOwner; } }
        public bool IsSpawned { get { NetworkObject o = NetworkObject; return o != null && o.IsSpawned; } }
        public ulong NetworkObjectId { get { NetworkObject o = NetworkObject; return o != null ? o.NetworkObjectId : 0; } }

        public virtual void OnNetworkSpawn() { }
        public virtual void OnNetworkDespawn() { }
        protected virtual void OnSynchronize<T>(ref BufferSerializer<T> serializer) where T : IReaderWriter { }

        internal void Synchronize<T>(ref BufferSerializer<T> serializer) where T : IReaderWriter => OnSynchronize(ref serializer);
    }
}
