// Stand-in for Netcode for GameObjects in a one-machine session: the local client is 0, a spawned
// object has an owner, and an RPC runs at once on this machine.
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkManager
    {
        public const ulong ServerClientId = 0;
        public static ulong LocalClientId => ServerClientId;
    }

    public class NetworkObject : MonoBehaviour
    {
        public bool AlwaysReplicateAsRoot;
        public bool SynchronizeTransform = true;
        public bool ActiveSceneSynchronization;
        public bool SceneMigrationSynchronization = true;
        public bool SpawnWithObservers = true;
        public bool DontDestroyWithOwner;
        public bool AutoObjectParentSync = true;
        public ulong OwnerClientId { get; private set; }
        public bool IsSpawned { get; private set; }

        public void Spawn() => IsSpawned = true;
        public void ChangeOwnership(ulong newOwnerClientId) => OwnerClientId = newOwnerClientId;
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponent<NetworkObject>();
        public bool IsOwner => NetworkObject != null && NetworkObject.OwnerClientId == NetworkManager.LocalClientId;

        public virtual void OnDestroy() { }
    }
}
