// Stand-in for Unity's Netcode for GameObjects: one peer's NetworkManager, started as host or as a
// client through its transport, with no traffic. The start spawns players and reports a host that
// went away.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    public enum LogLevel { Developer, Normal, Error, Nothing }

    public enum NetworkVariableReadPermission { Everyone, Owner }

    public enum NetworkVariableWritePermission { Server, Owner }

    public class NetworkConfig
    {
        public NetworkTransport NetworkTransport;
    }

    public abstract class NetworkTransport : MonoBehaviour
    {
        /// <summary>False when the transport cannot reach its target.</summary>
        public abstract bool StartClient();
    }

    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager Singleton { get; private set; }

        public LogLevel LogLevel = LogLevel.Normal;
        public NetworkConfig NetworkConfig = new NetworkConfig();
        public bool IsListening { get; private set; }
        public bool IsHost { get; private set; }
        public ulong LocalClientId { get; private set; }

        public event Action OnServerStarted;
        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;

        ulong lastClientId;

        private void Awake() => Singleton = this;

        public bool StartHost()
        {
            if (IsListening) return false;
            IsListening = IsHost = true;
            LocalClientId = 0;
            OnServerStarted?.Invoke();
            OnClientConnectedCallback?.Invoke(LocalClientId);
            return true;
        }

        public bool StartClient()
        {
            if (IsListening || !NetworkConfig.NetworkTransport.StartClient()) return false;
            IsListening = true;
            LocalClientId = ++lastClientId;
            OnClientConnectedCallback?.Invoke(LocalClientId);
            return true;
        }

        public void Shutdown(bool discardMessageQueue = false) => IsListening = IsHost = false;

        /// <summary>For the start: on a client, the host (client id 0) went away.</summary>
        public void HostDisconnected() => OnClientDisconnectCallback?.Invoke(0);
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        public ulong OwnerClientId { get; private set; }
        public bool IsOwner => OwnerClientId == NetworkManager.Singleton.LocalClientId;

        public virtual void OnNetworkSpawn() { }

        /// <summary>For the start: Netcode spawns this object for its owner.</summary>
        public void Spawn(ulong ownerClientId)
        {
            OwnerClientId = ownerClientId;
            OnNetworkSpawn();
        }
    }

    public class NetworkVariable<T>
    {
        T value;
        public Action<T, T> OnValueChanged;

        public NetworkVariable(T value = default, NetworkVariableReadPermission readPerm = NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission writePerm = NetworkVariableWritePermission.Server) => this.value = value;

        public T Value
        {
            get => value;
            set
            {
                T previous = this.value;
                if (EqualityComparer<T>.Default.Equals(previous, value)) return;
                this.value = value;
                OnValueChanged?.Invoke(previous, value);
            }
        }
    }
}

namespace Unity.Netcode.Transports.UTP
{
    // SteamManager.cs imports this namespace and uses nothing of it.
    internal class UnityTransport { }
}
