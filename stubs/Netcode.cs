// Stand-in for Unity Netcode for GameObjects (Unity.Netcode), not its code: one process is the host and every client,
// so an RPC is a plain call that simply runs, as it does on a host.
using System;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager Singleton;
        public ulong LocalClientId;
        public bool IsServer = true;

        private void Awake() => Singleton = this;
    }

    public class NetworkObject : MonoBehaviour
    {
        public ulong OwnerClientId;
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponent<NetworkObject>();
        public bool IsOwner => NetworkObject.OwnerClientId == NetworkManager.Singleton.LocalClientId;
        public bool IsServer => NetworkManager.Singleton.IsServer;
    }

    public struct NetworkObjectReference
    {
        private NetworkObject networkObject;

        public static implicit operator NetworkObjectReference(GameObject gameObject) => new NetworkObjectReference { networkObject = gameObject.GetComponent<NetworkObject>() };

        public bool TryGet(out NetworkObject networkObject)
        {
            networkObject = this.networkObject;
            return networkObject;
        }
    }

    public class ServerRpcAttribute : Attribute
    {
        public bool RequireOwnership = true;
    }

    public class ClientRpcAttribute : Attribute
    {
    }
}
